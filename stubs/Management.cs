// Stand-in for WMI (System.Management), which Mono does not implement: the PnP entity query Devices makes,
// answered from the USBAUDIO_STUB_DEVICES setting (see StubDevices). Built into PELNENIX.DGT off Windows only.
using System;
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        readonly string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        /// <summary>One object per attached device for "... From Win32_PnPEntity"; nothing for another class.</summary>
        public ManagementObjectCollection Get()
        {
            var result = new List<ManagementObject>();
            if (query.EndsWith("From Win32_PnPEntity", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var device in StubDevices.Read())
                {
                    result.Add(new ManagementObject(device.Key));
                }
            }
            return new ManagementObjectCollection(result);
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }

        public void Dispose()
        {
            objects.Clear();
        }
    }

    public class ManagementObject
    {
        readonly string deviceID;

        internal ManagementObject(string deviceID)
        {
            this.deviceID = deviceID;
        }

        public object GetPropertyValue(string propertyName)
        {
            return propertyName == "DeviceID" ? deviceID : null;
        }
    }
}
