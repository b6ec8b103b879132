// Stand-in setting: the USB devices attached to this machine, for the WMI and USB audio driver stand-ins.
// USBAUDIO_STUB_DEVICES is a ';'-separated list of INSTANCEID=FIRMWARE, for example
// USB\VID_29C2&PID_0003\A450001=0541 (firmware: 4 hex digits).
using System;
using System.Collections.Generic;

public static class StubDevices
{
    public const string Setting = "USBAUDIO_STUB_DEVICES";

    /// <summary>Instance ID and firmware of each attached device, in the setting's order.</summary>
    public static List<KeyValuePair<string, string>> Read()
    {
        var list = new List<KeyValuePair<string, string>>();
        foreach (string entry in (Environment.GetEnvironmentVariable(Setting) ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = entry.LastIndexOf('=');
            list.Add(new KeyValuePair<string, string>(entry.Substring(0, eq), entry.Substring(eq + 1)));
        }
        return list;
    }
}
