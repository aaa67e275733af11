namespace ObbeNia.LeProt
{
    /// <summary>
    /// Handles a request from the master to switch the local line speed.
    /// </summary>
    public delegate void SetBaudrateEventHandler(object sender, SetBaudrateEventArgs e);
}
