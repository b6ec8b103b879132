/*
 * Defines the shared data types and the abstract Device base that the device list drives. Plain
 * classes carry meter readings, LED effect settings, performance counters and USB statistics, and
 * enums name channels, meter points, mixer modes, device types, ducker properties and effect
 * properties, several with alias names. Device keeps identity parsed from the PnP instance ID,
 * per-device registry keys for stored and last-used settings, and firmware version parsing. Its
 * NotifySettingsChanged raises PropertyChanged, then saves to and reloads from the device unless
 * an update bracket is open; inside a bracket, BufferSize changes are deferred until EndUpdate.
 */
using System;
using Microsoft.Win32;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Remoting.Messaging;
using Thread = System.Threading.Thread;

namespace PELNENIX.DGT.Interfaces {
	public class MeterData {
		/// <summary>
		/// Several names share one value, as in the other enums here. A switch can use only one
		/// name per value as a case label, and ToString on a shared value returns one of its names
		/// without a defined choice.
		/// </summary>
		public enum ChannelType {
			APPLICATION = 0,
			DEVICE = 1,
			VIRTUAL = 2,
			App = APPLICATION,
			FxInputs = APPLICATION,
			Inputs = DEVICE,
			Outputs = VIRTUAL,
			OutputRouting = VIRTUAL
		}

		public enum MeterType {
			PEAK = 0,
			RMS = 1,
			Mono = PEAK,
			Db = RMS
		}

		public enum MeterPos {
			INPUT = 0,
			PREFADER = 1,
			OUTPUT = 2,
			FX1 = 3,
			FX2 = 4,
			FX3 = 5,
			PreInput = INPUT,
			InputLevel = INPUT,
			PostOutput = OUTPUT,
			OutputLevel = OUTPUT,
			UserDefined1 = FX1,
			FxReturns = FX1,
			UserDefined2 = FX2,
			FxSends = FX2,
			UserDefined3 = FX3,
			MixControl = FX3
		}

		public ChannelType channelType;
		public UInt32 channelIndex;
		public MeterType meterType;
		public MeterPos meterPos;
		public Double val;

		public UInt32 pcount;
		public UInt32 pcountLast;
		public UInt32 errcnt;

		/// <summary>
		/// The defaults select the input peak meter of application channel 0, with every counter at
		/// zero.
		/// </summary>
		public MeterData() {
			channelType = ChannelType.APPLICATION;
			channelIndex = 0;
			meterType = MeterType.PEAK;
			meterPos = MeterPos.INPUT;
			val = 0;

			pcount = 0;
			pcountLast = 0;
			errcnt = 0;
		}
	}

	/// <summary>
	/// Base of the per-effect LED classes; SetLedSettings accepts any of them through this type,
	/// and effect tells which one is meant.
	/// </summary>
	public class LedSettings {
		public enum Effect {
			INPUT_MONITOR = 0,
			OUTPUT_MONITOR = 1,
			INPUT_COLOR_CHANGE = 2,
			OUTPUT_COLOR_CHANGE = 3,
			CANDLE = 4,
			GUNSHOT = 5,
			CLIPPING = 6,
			COLOR_PICKER = 7,
			ANIMATION = 8,
			OVERLAY = 9
		}

		public Effect effect;
		public int gain;
	}

	public class LedColorChange : LedSettings {
		public int effect_index;
		public double threshold;
	}

	public class LedColorPicker : LedSettings {
		public int red;
		public int green;
		public int blue;
		public int white;
		public int yellow;
	}

	public class LedCandle : LedSettings {
		public int red;
		public int green;
		public int blue;
		public int white;
		public int yellow;
		public int speed;
		public double threshold;
	}

	public class LedGunshot : LedSettings {
		public double threshold;
	}

	public class LedAnimation : LedSettings {
		public int index;
		public int speed;
	}

	public class PerfCounters {
		public UInt32 inCount;
		public UInt32 inMin;
		public UInt32 inMax;
		public UInt64 inSum;
		public UInt32 outCount;
		public UInt32 outMin;
		public UInt32 outMax;
		public UInt64 outSum;
		public UInt32 propCount;
		public UInt32 propMin;
		public UInt32 propMax;
		public UInt64 propSum;
	}

	public class UsbAudioIsoStreamStatistics {
		public UInt32 inUse;
		public UInt32 errRestartInitiated;
		public UInt32 errInvalidPacketSize;
		public UInt32 errIsoBufferFailed;
		public UInt32 errIsoPacketFailed;
	}

	public class UsbAudioDeviceStatistics {
		public UInt32 infUsbVendorId;
		public UInt32 infUsbProductId;
		public UInt32 infUsbRevisionId;
		public string infSerialNumberString;
		public UsbAudioIsoStreamStatistics audioStreamIn;
		public UsbAudioIsoStreamStatistics audioStreamOut;
		public UsbAudioIsoStreamStatistics feedbackStreamIn;
		public UInt32 errAsioOutTooLate;
		public UInt32 errNoBufferFromKS;
	}

	/// <summary>
	/// A channel range in the shape taken by the five-argument SetDucker and returned by
	/// GetDuckerChannel: channel type, first index and count.
	/// </summary>
	public class ChannelArray {
		public MeterData.ChannelType ch;
		public int idx;
		public int cnt;
	}

	public interface IExceptionHandler {
		void HandleException(Exception ex);
		void Log(string msg);
		void Info(string msg);
	}

	/// <summary>
	/// Mixer modes with aliases; for example Mono, LINEIN and RMM_HardwareStereo all equal
	/// STEREO_LINE (3).
	/// </summary>
	public enum EnumMixerMode {
		XY = 0,
		CARDIOID = 1,
		CARDIOID_LINE = 2,
		STEREO_LINE = 3,
		Mode2x2 = 4,
		SINGING = CARDIOID,
		QUAROVO = CARDIOID_LINE,
		RMM_HardwareStereo = STEREO_LINE,
		XyStereo = XY,
		REAR = XY,
		Cardioid = CARDIOID,
		CardioidLine = CARDIOID_LINE,
		CARDIOID_PLUS_LINEIN = CARDIOID_LINE,
		Mono = STEREO_LINE,
		LINEIN = STEREO_LINE
	}

	public enum EnumDeviceType {
		DGT260 = 0,
		DGT450 = 1,
		DGT650 = 2,
		STREAM4x5 = 3,
		DGT400 = DGT450,
		Stream4x5 = STREAM4x5,
		DGT1 = DGT260,
		DGT2 = DGT450,
		DGT3 = DGT650,
		DGT4 = STREAM4x5,
		Mobile = DGT260,
		OneX = DGT260,
		Desktop = DGT650
	}

	public enum DuckerProp {
		Reserved = 0,
		Enabled = 1,
		DelayInterval = 2,
		AttackInterval = 3,
		HoldInterval = 4,
		ReleaseInterval = 5,
		Threshold = 6,
		Depth = 7,
		LowPassCutoffFreq = 8,
		CurrentGain = 9,
		KeyChannel = 10,
		InputChannel = 11,
		InstanceCount = 12,
		KeySignalIsVirtPlayback = 13,
		DetectorOutputIsVirtRecord = 14
	}

	/// <summary>
	/// Effect property IDs. The FX_ and FX_PROP_ members are aliases of the named members above
	/// them; for example FX_PROP_COMPRESSOR_GAIN equals CompressorMakeUpGain (10).
	/// </summary>
	public enum FxProp {
		Enabled = 0,
		Linked = 1,
		CompressorEnabled = 2,
		CompressorBypass = 3,
		CompressorAutoMakeUp = 4,
		CompressorCharacter = 5,
		CompressorAttack = 6,
		CompressorRelease = 7,
		CompressorThreshold = 8,
		CompressorCompression = 9,
		CompressorMakeUpGain = 10,
		CompressorMeter = 11,
		EqualizerEnabled = 12,
		EqualizerBypass = 13,
		EqualizerCharacter = 14,
		EqualizerLowCutEnabled = 15,
		EqualizerLowCut = 16,
		EqualizerBand1Enabled = 17,
		EqualizerBand1Shelf = 18,
		EqualizerBand1Freq = 19,
		EqualizerBand1Gain = 20,
		EqualizerBand1Q = 21,
		EqualizerBand2Enabled = 22,
		EqualizerBand2Freq = 23,
		EqualizerBand2Gain = 24,
		EqualizerBand2Q = 25,
		EqualizerBand3Enabled = 26,
		EqualizerBand3Freq = 27,
		EqualizerBand3Gain = 28,
		EqualizerBand3Q = 29,
		EqualizerBand4Enabled = 30,
		EqualizerBand4Shelf = 31,
		EqualizerBand4Freq = 32,
		EqualizerBand4Gain = 33,
		EqualizerBand4Q = 34,
		ReverbEnabled = 35,
		ReverbBypass = 36,
		ReverbMode = 37,
		ReverbMix = 38,
		ReverbPreDelay = 39,
		ReverbTime = 40,
		ReverbDamp = 41,
		ReverbModulation = 42,
		ReverbWidth = 43,
		ReverbLowCut = 44,
		ReverbPresence = 45,
		FX_ENABLED = Enabled,
		FX_COMPRESSOR_ENABLED = CompressorEnabled,
		FX_COMPRESSOR_BYPASS = CompressorBypass,
		FX_EQUALIZER_ENABLED = EqualizerEnabled,
		FX_EQUALIZER_BYPASS = EqualizerBypass,
		FX_REVERB_ENABLED = ReverbEnabled,
		FX_REVERB_BYPASS = ReverbBypass,
		FX_PROP_COMPRESSOR_ENABLE = CompressorEnabled,
		FX_PROP_COMPRESSOR_BYPASS = CompressorBypass,
		FX_PROP_COMPRESSOR_AUTO_MAKEUP = CompressorAutoMakeUp,
		FX_PROP_COMPRESSOR_CHARACTER = CompressorCharacter,
		FX_PROP_COMPRESSOR_ATTACK = CompressorAttack,
		FX_PROP_COMPRESSOR_RELEASE = CompressorRelease,
		FX_PROP_COMPRESSOR_THRESHOLD = CompressorThreshold,
		FX_PROP_COMPRESSOR_COMPRESSION = CompressorCompression,
		FX_PROP_COMPRESSOR_GAIN = CompressorMakeUpGain
	}

	/// <summary>
	/// Receives the HighpassUi and AttenuationUi values that NotifyPropertyChanged pushes after
	/// raising the event.
	/// </summary>
	public interface IForm {
		void SetHighpass(int highpass);
		void SetAttenuation(int attenuation);
	}

	public abstract class Device : INotifyPropertyChanged {

		public abstract void Enumerate(Dictionary<string, string> strDict);

		/// <summary>
		/// Constructor for a connected device. InstanceID is the PnP ID, and ProductID is parsed
		/// from it (0 when it has no "PID_" marker).
		/// </summary>
		public Device(string instanceID, Dictionary<string, string> strDict, IExceptionHandler handler) {
			InstanceID = instanceID;
			StringDict = strDict;
			ExceptionHandler = handler;
			IsActive = false;
			CableBoxChanged = false;
			ProductID = DGT.Control.Devices.GetProductID(instanceID);
		}

		/// <summary>
		/// Constructor for enumeration-only instances. InstanceID stays null and ProductID stays 0,
		/// so reading PID or VID on such an instance throws NullReferenceException inside the ID
		/// parsing.
		/// </summary>
		public Device(Dictionary<string, string> strDict, IExceptionHandler handler) {
			StringDict = strDict;
			ExceptionHandler = handler;
			IsActive = false;
			CableBoxChanged = false;
		}

		/// <summary>
		/// Runs on the finalizer thread for every instance, including enumeration-only ones, and
		/// may follow an explicit Cleanup from the device list, so Cleanup overrides must tolerate
		/// both cases.
		/// </summary>
		~Device() {
			Cleanup();
		}

		public bool Enabled {
			get; set;
		}

		public string InstanceID {
			get; protected set;
		}

		public UInt32 ProductID {
			get; protected set;
		}

		public Dictionary<string, string> StringDict {
			get; protected set;
		}

		protected IExceptionHandler ExceptionHandler {
			get; set;
		}

		public string LibraryVersion {
			get; protected set;
		}

		protected string FirmwareVersion {
			get; set;
		}

		public string Description {
			get; protected set;
		}

		public string SerialNumber {
			get; protected set;
		}

		/// <summary>
		/// Re-parsed from InstanceID on each read and formatted as four uppercase hex digits; for
		/// example, product 0x15 gives "0015".
		/// </summary>
		public string PID {
			get {
				return string.Format("{0:X4}", DGT.Control.Devices.GetProductID(InstanceID));
			}
		}

		public string VID {
			get {
				return string.Format("{0:X4}", DGT.Control.Devices.GetVendorID(InstanceID));
			}
		}

		public abstract void CheckLibraryVersion();

		/// <summary>
		/// While this is true, NotifySettingsChanged skips the device save and reload, and records
		/// BufferSize changes so that EndUpdate can apply them.
		/// </summary>
		public bool IsUpdating {
			get;
			private set;
		}

		public void BeginUpdate() {
			IsUpdating = true;
		}

		/// <summary>
		/// The flag is cleared before the deferred BufferSize is assigned, so that assignment no
		/// longer counts as happening inside the bracket.
		/// </summary>
		public void EndUpdate() {
			IsUpdating = false;
			if (bufferSizeDelayed) {
				bufferSizeDelayed = false;
				BufferSize = buffersizeNew;
			}
		}

		public bool IsActive {
			get;
			set;
		}

		public IForm Form {
			set {
				_form = value;
			}
		}

		public abstract string FW_URL_BASE { get; }

		public abstract string FW_URL1 { get; }

		public abstract string FW_URL2 { get; }
		
		public abstract string SUPPORT_URL { get; }

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Does nothing unless IsActive is set. The form callbacks sit inside the subscriber check,
		/// so with no PropertyChanged subscribers the form is not updated either.
		/// </summary>
		protected void NotifyPropertyChanged(String info) {
			if (!IsActive)
				return;

			if (PropertyChanged != null) {
				PropertyChanged(this, new PropertyChangedEventArgs(info));

				if (info == "HighpassUi" && _form != null) {
					_form.SetHighpass(this.HighpassUi);
				}
				if (info == "AttenuationUi" && _form != null) {
					_form.SetAttenuation(this.AttenuationUi);
				}
			}
		}

		/// <summary>
		/// First raises the change. Inside an update bracket it then only defers BufferSize;
		/// otherwise it saves to the device and, in finally, always reloads from it, so the object
		/// mirrors device state even after a failed save.
		/// </summary>
		public void NotifySettingsChanged(string property) {
			if (!IsActive)
				return;

			NotifyPropertyChanged(property);

			if (IsUpdating) {
				// Only the value read at the first deferral is stored. Later BufferSize
				// notifications in the same bracket keep the flag set but leave buffersizeNew
				// unchanged.
				if (property == "BufferSize") {
					if (!bufferSizeDelayed) {
						buffersizeNew = BufferSize;
					}
					bufferSizeDelayed = true;
				}
				return;
			}

			try {
				SaveSettingsToDevice();
			} catch (Exception ex) {
				// The first failure records the tick and is swallowed, and later failures are
				// swallowed until more than devTicksMax (1000 ms) has passed since then. Example:
				// first failure at tick 5000; one at 5600 is swallowed; one at 6200 (1200 elapsed)
				// goes to HandleException, or is rethrown when there is no handler. The reload
				// below shares the same state.
				if (!devError) {
					devError = true;
					devErrorTicks = System.Environment.TickCount;
				} else if (System.Environment.TickCount - devErrorTicks > devTicksMax) {
					if (ExceptionHandler != null)
						ExceptionHandler.HandleException(ex);
					else
						throw ex;
				}
			} finally {
				try {
					LoadSettingsFromDevice();
				} catch (Exception ex) {
					if (!devError) {
						devError = true;
						devErrorTicks = System.Environment.TickCount;
					} else if (System.Environment.TickCount - devErrorTicks > devTicksMax) {
						if (ExceptionHandler != null)
							ExceptionHandler.HandleException(ex);
						else
							throw ex;
					}
				}
			}
		}

		public abstract void LoadSettingsFromStorage(bool store);
		public abstract void SaveSettingsToStorage(bool store);
		public abstract void LoadSettingsFromDevice();
		public abstract void SaveSettingsToDevice();

		public abstract string GetSettingsProperty(string name);

		public abstract void ReadVolumes();

		public abstract UInt32 SampleRate { get; set; }
		public abstract UInt32 BufferSize { get; set; }
		public abstract Int32 HighpassUi { get; set; }
		public abstract Int32 AttenuationUi { get; set; }
		public abstract EnumMixerMode MixerModeUi { get; set; }
		public abstract Double MonitorNormal { get; set; }

		/// <summary>
		/// Lazily opened writable HKCU subkey named from Description and SerialNumber, ending in a
		/// "store" leaf and created when missing. The key is cached, so the path keeps the values
		/// those properties had at first access.
		/// </summary>
		protected Microsoft.Win32.RegistryKey SettingsStorageStore {
			get {
				if (_SettingsStorage == null) {
					string path = string.Format(@"SOFTWARE\Pelnenix GmbH\quarovo\Devices\{0}#{1}\store", Description, SerialNumber);
					_SettingsStorage = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(path, true);
					if (_SettingsStorage == null) {
						_SettingsStorage = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(path);
					}
				}
				
				return _SettingsStorage;
			}
		}

		/// <summary>
		/// Same as SettingsStorageStore but with a "last" leaf; the store flag of the UI settings
		/// methods chooses between the two keys.
		/// </summary>
		protected Microsoft.Win32.RegistryKey SettingsStorageLast {
			get {
				if (_SettingsStorageLast == null) {
					string path = string.Format(@"SOFTWARE\Pelnenix GmbH\quarovo\Devices\{0}#{1}\last", Description, SerialNumber);
					_SettingsStorageLast = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(path, true);
					if (_SettingsStorageLast == null) {
						_SettingsStorageLast = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(path);
					}
				}
				
				return _SettingsStorageLast;
			}
		}

		/// <summary>
		/// Application root key shared by all devices rather than per device; it is opened or
		/// created once per instance.
		/// </summary>
		protected Microsoft.Win32.RegistryKey SettingsStorageGlobal {
			get {
				if (_SettingsStorageGlobal == null) {
					string path = @"SOFTWARE\Pelnenix GmbH\quarovo";
					_SettingsStorageGlobal = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(path, true);
					if (_SettingsStorageGlobal == null) {
						_SettingsStorageGlobal = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(path);
					}
				}
				
				return _SettingsStorageGlobal;
			}
		}

		/// <summary>
		/// SaveUISettings needs isLinkedDict to be non-null, and a default-constructed value has it
		/// null; LoadUISettings always fills it.
		/// </summary>
		public struct UISettings  {
			public Dictionary<int, bool> isLinkedDict;
		}

		/// <summary>
		/// Reads UILinked0 through UILinked3. A missing value defaults to -1 and leaves that index
		/// out, 0 maps to false and any positive value to true. Example: only UILinked2 = 1 present
		/// gives { 2: true }.
		/// </summary>
		public UISettings LoadUISettings(bool store) {
			Microsoft.Win32.RegistryKey key;

			if (store)
				key = SettingsStorageStore;
			else
				key = SettingsStorageLast;
			
			UISettings settings = new UISettings();
			settings.isLinkedDict = new Dictionary<int, bool>();
			const int idsMax = 4;
			for (int idx = 0; idx < idsMax; idx++) {
				const string Linked = "UILinked{0}";
				string s = string.Format(Linked, idx);
				int value = Convert.ToInt32(key.GetValue(s, -1));
				if (value >= 0) {
					settings.isLinkedDict[idx] = value > 0;
				}
			}

			return settings;
		}

		/// <summary>
		/// Writes every entry as a DWORD, true as 1 and false as 0. Keys outside 0 to 3 are written
		/// but never read back by LoadUISettings.
		/// </summary>
		public void SaveUISettings(bool store, UISettings settings) {
			Microsoft.Win32.RegistryKey key;

			if (store)
				key = SettingsStorageStore;
			else
				key = SettingsStorageLast;

			foreach (var entry in settings.isLinkedDict) {
				const string Linked = "UILinked{0}";
				string s = string.Format(Linked, entry.Key);
				key.SetValue(s, entry.Value, RegistryValueKind.DWord);
			}
		}

		/// <summary>
		/// FirmwareVersion holds four hex digits: two for major, then one each for minor and
		/// revision. For example, "1A3F" gives "26.3.15". Any other length yields "0.0.0", and
		/// non-hex digits make Parse throw FormatException.
		/// </summary>
		public string GetFirmwareVersion() {
			if (FirmwareVersion.Length != 4) {
				return "0.0.0";
			}
			
			uint major = UInt32.Parse(FirmwareVersion.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
			uint minor = UInt32.Parse(FirmwareVersion.Substring(2, 1), System.Globalization.NumberStyles.HexNumber);
			uint revision = UInt32.Parse(FirmwareVersion.Substring(3, 1), System.Globalization.NumberStyles.HexNumber);

			return string.Format("{0}.{1}.{2}", major, minor, revision);
		}

		/// <summary>
		/// True only when the given version is strictly greater, comparing major, then minor, then
		/// revision. Example: device "0123" (1.2.3) against 1.3.0 gives true, and against 1.2.3
		/// gives false. A FirmwareVersion that is not four characters long always gives false.
		/// </summary>
		public bool IsFirmwareNewer(uint major, uint minor, uint revision) {
			if (FirmwareVersion.Length == 4) {
				uint deviceMajor = UInt32.Parse(FirmwareVersion.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
				uint deviceMinor = UInt32.Parse(FirmwareVersion.Substring(2, 1), System.Globalization.NumberStyles.HexNumber);
				uint deviceRevision = UInt32.Parse(FirmwareVersion.Substring(3, 1), System.Globalization.NumberStyles.HexNumber);

				if (major > deviceMajor)
					return true;
				if (major == deviceMajor) {
					if (minor > deviceMinor)
						return true;
					if (minor == deviceMinor) {
						if (revision > deviceRevision)
							return true;
					}
				}
			}
			return false;
		}

		public abstract void UpdateMeter(MeterData data);
		
		public short[] InputVolumeRMS { get; protected set; }
		public short[] OutputVolumeRMS { get; protected set; }
		public short[] InputVolumePeak { get; protected set; }
		public short[] OutputVolumePeak { get; protected set; }

		public bool InputClipping1 { get; protected set; }
		public bool InputClipping2 { get; protected set; }

		public bool CableBoxChanged { get; protected set; }

		public abstract void SetOutAttenuation(MeterData.ChannelType channelType, int channelIndex, double value);
		public abstract double GetOutAttenuation(MeterData.ChannelType channelType, int channelIndex);

		public abstract void SetMixerWeight(MeterData.ChannelType inType, int inIndex, MeterData.ChannelType outType, int outIndex, double value);
		public abstract double GetMixerWeight(MeterData.ChannelType inType, int inIndex, MeterData.ChannelType outType, int outIndex);

		public abstract void SetDucker(int instance, DuckerProp prop, Boolean value);
		public abstract void SetDucker(int instance, DuckerProp prop, Double value);
		public abstract void SetDucker(int instance, DuckerProp prop, MeterData.ChannelType ch, int idx, int cnt);
		public abstract Boolean GetDuckerBool(int instance, DuckerProp prop);
		public abstract Double GetDuckerDouble(int instance, DuckerProp prop);
		public abstract ChannelArray GetDuckerChannel(int instance, DuckerProp prop);

		public abstract void SetFx(int instance, FxProp prop, Boolean value);
		public abstract double SetFx(int instance, FxProp prop, Double value);
		public abstract Boolean GetFxBool(int instance, FxProp prop);
		public abstract Double GetFxDouble(int instance, FxProp prop);

		public abstract int SetLedSettings(LedSettings settings);
		public abstract PerfCounters GetPerfCounters();
		public abstract UsbAudioDeviceStatistics GetUsbAudioDeviceStatistics(bool reset);
		public abstract void SetStreamingMode(bool alwaysOn);

		public abstract void Cleanup();

		public abstract void Open(bool reload, bool deviceToStorage = false);
		public abstract void Close();
		public abstract bool IsOpened();

		public abstract bool HasLeds();

		public abstract EnumDeviceType DeviceType { get; }

		protected void Log(string message) {
		}

		public abstract void DownloadFirmware(byte [] buf);

		public abstract  bool IsDeviceError();

		/* Local */
		
		protected IForm _form;

		/// <summary>
		/// Grace-period state for device save and load failures in NotifySettingsChanged;
		/// devErrorTicks holds an Environment.TickCount value in milliseconds.
		/// </summary>
		bool devError = false;
		int devErrorTicks = 0;
		const int devTicksMax = 1000;
	
		/// <summary>
		/// A pending BufferSize captured inside an update bracket and applied by EndUpdate.
		/// </summary>
		bool bufferSizeDelayed = false;
		UInt32 buffersizeNew = 0U;
		
		private Microsoft.Win32.RegistryKey _SettingsStorage;
		private Microsoft.Win32.RegistryKey _SettingsStorageLast;
		private Microsoft.Win32.RegistryKey _SettingsStorageGlobal;
	}

	public class DeviceInterfaceException : System.Exception {
		/// <summary>
		/// The message is used as a composite format with status as argument {0}; for example
		/// ("Open failed: {0}", "busy") gives "Open failed: busy". Literal braces in message must
		/// be doubled.
		/// </summary>
		public DeviceInterfaceException(string message, string status)
			: base(String.Format(message, status)) {
		}

		public DeviceInterfaceException(string message)
			: base(message) {
		}
	}

}
