namespace Ixnemex.Common.Communication
{
    /// <summary>
    /// How urgently a value is to be read, given to a ValueInfo when it is made.
    /// </summary>
    public enum ValuePriority
    {
        Normal
    }
}
