namespace ObbeNia.LeProt
{
    /// <summary>
    /// Outcome of a LeProt operation, carried by LeProtResult.
    /// </summary>
    public enum LeProtResultStatus
    {
        Ok,
        Failed,
        Cancelled
    }
}
