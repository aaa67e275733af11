using System;

namespace ObbeNia.LeProt
{
    /// <summary>
    /// Flags byte of a parameter definition. The four access flags sit in the upper nibble, which a
    /// device with access levels uses for its access level row instead.
    /// </summary>
    [Flags]
    public enum DfFlags : byte
    {
        /// <summary>
        /// The value never changes, so it is read once.
        /// </summary>
        Const = 0x01,
        ReadOnly = 0x10,
        Hidden = 0x20,
        FactorySetup = 0x40,
        ParameterSetup = 0x80
    }
}
