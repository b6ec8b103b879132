/*
 * Keeps a bindable list of connected audio devices in step with the USB devices Windows reports.
 * DeviceNotification owns an invisible native window registered for device-interface notifications
 * and raises DeviceChanged for each WM_DEVICECHANGE. Devices reacts to arrivals and removals by
 * starting a timer whose tick calls Refresh. Refresh lists USB PnP entities through WMI. It
 * creates, opens and adds an object for each new supported vendor/product pair, using the type
 * named in the product table, and cleans up and removes entries that are no longer present.
 * BeginUpdate and EndUpdate bracket work during which timer ticks skip the refresh but stay armed.
 */
using System;
using PELNENIX.DGT.Interfaces;
using System.Management;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Globalization;

namespace PELNENIX.DGT.Control {
	public class DeviceNotification {
		public const int DBT_DEVICEARRIVAL = 0x8000;
		public const int DBT_DEVICEREMOVECOMPLETE = 0x8004;

		public const int DBT_DEVTYP_DEVICEINTERFACE = 0x00000005;

		[System.Runtime.InteropServices.DllImport("user32.dll", CharSet = CharSet.Auto)]
		static extern IntPtr RegisterDeviceNotification(IntPtr hRecipient, IntPtr NotificationFilter, int Flags);

		/// <summary>
		/// Managed mirror of the native filter structure. With Unicode marshaling the size is three
		/// 4-byte ints (12), plus 16 GUID bytes, plus 128 two-byte chars (256), giving 284 bytes;
		/// that is the value Marshal.SizeOf returns for dbcc_size.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct DEV_BROADCAST_DEVICEINTERFACE {
			public int dbcc_size;
			public int dbcc_devicetype;
			public int dbcc_reserved;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16, ArraySubType = UnmanagedType.U1)]
			public byte[] dbcc_classguid;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
			public char[] dbcc_name;
		}

		public delegate void DeviceChangedEventHandler(object sender, ref Message m);
		public event DeviceChangedEventHandler DeviceChanged;
		DeviceNotificationWindow deviceNotificationWindow;

		private class DeviceNotificationWindow : NativeWindow {
			const int WM_DEVICECHANGE = 0x0219;

			DeviceNotification deviceNotification;

			public DeviceNotificationWindow(DeviceNotification deviceNotification) {
				this.deviceNotification = deviceNotification;
			}

			protected override void WndProc(ref Message m) {
				base.WndProc(ref m);

				switch (m.Msg) {
				case WM_DEVICECHANGE:
					// The event is raised without a null check, so a handler must be attached
					// before this window dispatches its first WM_DEVICECHANGE; the event code is
					// left in m.WParam for the handler to filter.
					deviceNotification.DeviceChanged(deviceNotification, ref m);
					break;
				}
			}
		}

		public DeviceNotification() {
			deviceNotificationWindow = new DeviceNotificationWindow(this);
			// A default CreateParams carries no visible style bits and the window is never shown;
			// only its handle is needed, as the notification recipient passed to Register.
			deviceNotificationWindow.CreateHandle(new CreateParams() { Caption = "" });
		}
		
		public void Register(IntPtr notificationFilter) {
			RegisterDeviceNotification(deviceNotificationWindow.Handle, notificationFilter, 0);
		}
	}

	public class Devices : BindingList<Device> {
		const uint SupportedVendor = 0x29c2;
		/// <summary>
		/// Values are assembly-qualified names ("Type, Assembly") resolved with Type.GetType.
		/// Product IDs 0x0009 and 0x0015 name the same type, so Enumerate instantiates that type
		/// twice.
		/// </summary>
		Dictionary<uint, string> SupportedProducts = new Dictionary<uint, string>() {
			{ 0x0001, "PELNENIX.DGT.Interfaces.DGT650, DGT650" },
			{ 0x0003, "PELNENIX.DGT.Interfaces.DGT450, DGT450" },
			{ 0x0009, "PELNENIX.DGT.Interfaces.DGT260, DGT260" },
			{ 0x0011, "PELNENIX.DGT.Interfaces.Stream4x5, Stream4x5" },
			{ 0x0015, "PELNENIX.DGT.Interfaces.DGT260, DGT260" },
		};
		/// <summary>
		/// Reset at the start of each Refresh and incremented once per device that fails to load,
		/// so IsRefreshError reflects only the latest pass.
		/// </summary>
		int refreshErrorCount;
		Dictionary<string, string> StrDict;
		bool Reload;
		IExceptionHandler ExceptionHandler;
		bool IsRefreshing;
		
		public Devices(Dictionary<string, string> strDict, bool reload, IExceptionHandler handler) {
			StrDict = strDict;
			Reload = reload;
			ExceptionHandler = handler;
			deviceNotification = new DeviceNotification();
			
			DeviceNotification.DEV_BROADCAST_DEVICEINTERFACE dbi = new DeviceNotification.DEV_BROADCAST_DEVICEINTERFACE();
			int bufferSize = Marshal.SizeOf(dbi);
			dbi.dbcc_size = bufferSize;
			dbi.dbcc_devicetype = DeviceNotification.DBT_DEVTYP_DEVICEINTERFACE;
			dbi.dbcc_reserved = 0;
			// The filter limits notifications to the device-interface class of this GUID.
			// ToByteArray yields bytes in the order of the native GUID layout that the struct
			// field expects.
			dbi.dbcc_classguid = new Guid("{A5DCBF10-6530-11D2-901F-00C04FB951ED}").ToByteArray();
			IntPtr devBroadcastDeviceInterfaceBuffer = Marshal.AllocHGlobal(bufferSize);
			Marshal.StructureToPtr(dbi, devBroadcastDeviceInterfaceBuffer, true);
			deviceNotification.Register(devBroadcastDeviceInterfaceBuffer);
			// RegisterDeviceNotification copies the filter, so the buffer is freed at once.
			Marshal.FreeHGlobal(devBroadcastDeviceInterfaceBuffer);

			deviceNotification.DeviceChanged += new DeviceNotification.DeviceChangedEventHandler(deviceNotification_DeviceChanged);

			refreshTimer = new Timer();
			refreshTimer.Tick += new EventHandler(RefreshTimer_Tick);
		}

		private bool IsUpdating { get; set; }

		/// <summary>
		/// Setting IsUpdating makes later ticks return early while the timer stays armed. If a tick
		/// currently has IsRefreshing set, the caller sleeps 500 ms once; it does not wait in a
		/// loop for the refresh to finish.
		/// </summary>
		public void BeginUpdate() {
			IsUpdating = true;

			if (IsRefreshing) {
				System.Threading.Thread.Sleep(500);
			}
		}

		public void EndUpdate() {
			IsUpdating = false;
		}
		
		/// <summary>
		/// Example: "USB\VID_1234&amp;PID_0015\X" gives IndexOf 4, so the hex digits "1234" are
		/// parsed and 0x1234 is returned. It returns 0 when the marker is absent or the four
		/// characters are not hex, and Substring throws if fewer than four characters follow the
		/// marker.
		/// </summary>
		public static uint GetVendorID(string deviceID) {
			uint result = 0;

			int pos = deviceID.IndexOf("VID_");
			if (pos >= 0) {
				UInt32.TryParse(deviceID.Substring(pos + 4, 4), System.Globalization.NumberStyles.HexNumber, null, out result);
			}

			return result;
		}
		
		public static uint GetProductID(string deviceID) {
			uint result = 0;
			
			int pos = deviceID.IndexOf("PID_");
			if (pos >= 0) {
				UInt32.TryParse(deviceID.Substring(pos + 4, 4), System.Globalization.NumberStyles.HexNumber, null, out result);
			}

			return result;
		}

		public void LoadSettingsFromDevices() {
			foreach (Device d in this) {
				try {
					d.LoadSettingsFromDevice();
				} catch (Exception ex) {
					ExceptionHandler.Log(string.Format("LoadSettingsFromDevices failed: {0}\n   == Stack trace ==\n{1}\n", ex.Message, ex.StackTrace));
				}
			}
		}

		public void Refresh(bool deviceToStorage = false) {
			refreshErrorCount = 0;
			List<Device> added = new List<Device>();
			List<Device> confirmed = new List<Device>();
			
			List<string> usbDevices  = new List<string>();

// USB devices
			ManagementObjectSearcher mos = new ManagementObjectSearcher("Select deviceID From Win32_PnPEntity");
			ManagementObjectCollection moc = mos.Get();
			foreach (ManagementObject mo in moc) {
				string deviceID = (string)mo.GetPropertyValue("DeviceID");
				if (deviceID.StartsWith(@"USB\")) {
					usbDevices.Add(deviceID);
				}
			}

			foreach (var usbID in usbDevices) {
				// Matching is by exact instance ID, so a device whose ID string changes is handled
				// as one removal plus one new device.
				if (ContainsInstanceID(usbID)) {
// (1) Already known devices (audio is opened)
					confirmed.Add(GetDevice(usbID));
				} else {
// (2) Startup/Reload process
					uint vid = GetVendorID(usbID);
					if (vid == SupportedVendor) {
						uint pid = GetProductID(usbID);
						if (SupportedProducts.ContainsKey(pid)) {
							try {
								Type classType = Type.GetType(SupportedProducts[pid]);
								if (classType == null) {
									throw new TypeLoadException("Error loading device library - please install drivers first.");
								}
//Windows Audio
								Enumerate(deviceToStorage);
								Device d = (Device)Activator.CreateInstance(classType, usbID, StrDict, ExceptionHandler);
								d.Open(Reload, deviceToStorage);
								d.CheckLibraryVersion();

								// The device is listed only after Open and CheckLibraryVersion
								// succeed. One that fails either step stays out of the list and is
								// tried again on the next Refresh.
								this.Add(d);
								added.Add(d);
							} catch (Exception ex) {
								if (ExceptionHandler != null) {
									ExceptionHandler.Log("Refresh(): " + ex.ToString() + "\n");

									if (ex is System.TypeLoadException typeLoadException) {
										ExceptionHandler.Log("Msg: " + typeLoadException.Message + "\n");
										ExceptionHandler.Log("Link: " + typeLoadException.HelpLink + "\n");
										ExceptionHandler.Log("Source： " + typeLoadException.Source + "\n");
										ExceptionHandler.Log("Trace: " + typeLoadException.StackTrace + "\n");
									}
								}
								refreshErrorCount++;
							}
						}
					}
				}
			}

			moc.Dispose();

			List<Device> removed = new List<Device>();
			foreach (Device d in this) {
				if (!added.Contains(d) && !confirmed.Contains(d)) {
					removed.Add(d);
				}
			}
			if (removed.Count != 0) {
//Windows Audio
				Enumerate(deviceToStorage);
			}
			foreach (Device d in removed) {
				d.Cleanup();
				this.Remove(d);
			}
		}
		
		public bool IsRefreshError {
			get {
				return refreshErrorCount > 0;
			}
		}

		private bool ContainsInstanceID(string instanceID) {
			foreach (Device d in this) {
				if (d.InstanceID == instanceID) {
					return true;
				}
			}

			return false;
		}
		
		private Device GetDevice(string instanceID) {
			foreach (Device d in this) {
				if (d.InstanceID == instanceID) {
					return d;
				}
			}

			return null;
		}

		/// <summary>
		/// Remembers which open device was active and marks each open device as updating before
		/// closing it. Each resolvable supported type then runs its own Enumerate on a temporary
		/// instance built with the two-argument constructor; unresolvable types are skipped here
		/// without logging. Finally the closed devices are reopened. A device whose reopen throws
		/// is left closed and still inside its update bracket.
		/// </summary>
		private void Enumerate(bool deviceToStorage) {
			List<Device> closedDevices = new List<Device>();
			Device activeDevice = null;

			foreach (Device d in this) {
				if (d.IsOpened()) {
					if (d.IsActive) {
						activeDevice = d;
					}
					d.BeginUpdate();
					d.Close();
					closedDevices.Add(d);
				}
			}

			foreach (KeyValuePair<uint, string> p in SupportedProducts) {
				Type classType = Type.GetType(p.Value);
				if (classType != null) {
					Device instance = (Device)Activator.CreateInstance(classType, StrDict, ExceptionHandler);
					instance.Enumerate(StrDict);
				}
			}

			foreach (Device d in closedDevices) {
				try {
					d.Open(Reload, deviceToStorage);
					d.EndUpdate();

					if (d == activeDevice) {
						d.IsActive = true;
					}
				}
				catch {
				}
			}
		}

		/// <summary>
		/// Both arrival and removal start the timer with a 1 ms interval, so Refresh runs from a
		/// later tick rather than inside WndProc; other event codes are ignored. Notifications that
		/// arrive before the tick are handled by that same single refresh.
		/// </summary>
		private void deviceNotification_DeviceChanged(object sender, ref Message m) {
			switch ((int)m.WParam) {
			case DeviceNotification.DBT_DEVICEARRIVAL:
				refreshTimer.Interval = 1;
				refreshTimer.Start();
				break;
			
			case DeviceNotification.DBT_DEVICEREMOVECOMPLETE:
				refreshTimer.Interval = 1;
				refreshTimer.Start();
				break;
			}
		}

		/// <summary>
		/// While IsUpdating is set, the tick returns with the timer still enabled, so it fires
		/// again every interval until EndUpdate. Only then is the timer stopped and one Refresh
		/// run.
		/// </summary>
		private void RefreshTimer_Tick(object sender, EventArgs e) {
			IsRefreshing = true;
			
			if (IsUpdating) {
				IsRefreshing = false;
				return;
			}
			refreshTimer.Enabled = false;
			Refresh(false);
			IsRefreshing = false;
		}

		DeviceNotification deviceNotification;
		Timer refreshTimer;
	}
}
