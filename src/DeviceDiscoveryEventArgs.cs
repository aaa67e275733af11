/*
 * Passes device discovery details as mutable public fields; Name and Address start as empty
 * strings and ServiceGuid as an empty list.
 */
using System;
using System.Collections.Generic;

namespace ObbeNia
{
    public sealed class DeviceDiscoveryEventArgs : EventArgs
    {
        public string Name = string.Empty;
        public string Address = string.Empty;
        public bool IsPaired;
        public List<string> ServiceGuid = new List<string>();
        public sbyte RSSI;
        public bool CanConnect;
        public int TLSPSKMode;
    }
}
