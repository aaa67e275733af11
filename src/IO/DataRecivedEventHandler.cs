using System;

namespace ObbeNia.IO
{
    /// <summary>
    /// Handles a serial port's notice that data has arrived.
    /// </summary>
    public delegate void DataRecivedEventHandler(object sender, EventArgs e);
}
