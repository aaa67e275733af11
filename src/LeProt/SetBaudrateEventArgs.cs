/*
 * Event data holding a baud rate that is fixed when the event data is constructed.
 */
using System;

namespace ObbeNia.LeProt
{
    public class SetBaudrateEventArgs : EventArgs
    {
        public int BaudRate { get; }

        public SetBaudrateEventArgs(int newBaudrate)
        {
            BaudRate = newBaudrate;
        }
    }
}
