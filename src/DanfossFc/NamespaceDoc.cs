namespace ObbeNia.DanfossFc
{
    /// <summary>
    /// NamespaceDoc is used only for documentation purposes.
    /// </summary>
    class NamespaceDoc
    {
    }
}
