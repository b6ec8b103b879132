using System;
using System.Collections.Generic;
using System.Text;

namespace quarovo
{
	/// <summary>
	/// Parses the update server's answers and the firmware file (README, "Update server and
	/// firmware file"). The answers are "key=value" lines; the firmware file is such lines, an
	/// empty line, then the payload.
	/// </summary>
	public static class Utilities
	{
		public struct firmwareId
		{
			/// <summary>
			/// null when the answer is not valid
			/// </summary>
			public string id;
			public uint majorInt;
			public uint minorInt;
			public uint revisionInt;
		}

		public struct firmwareData
		{
			/// <summary>
			/// null when the file is not valid
			/// </summary>
			public byte[] bin;
			public string vid;
			public string pid;
			public uint majorInt;
			public uint minorInt;
			public uint revisionInt;
		}

		/// <summary>
		/// The query answer: "uid=..." and "version=M.m.r".
		/// </summary>
		public static firmwareId GetFirmwareId(string text)
		{
			firmwareId ret = new firmwareId();
			Dictionary<string, string> values;
			string uid;
			if (GetValues(text.Split('\n'), out values) && values.TryGetValue("uid", out uid) && uid.Length > 0 &&
				GetVersion(values, out ret.majorInt, out ret.minorInt, out ret.revisionInt))
			{
				ret.id = uid;
			}
			return ret;
		}

		/// <summary>
		/// The download answer: "url=..." absolute, or starting with "/" on baseUrl's server. ""
		/// when not valid.
		/// </summary>
		public static string GetFirmwareUrl(string baseUrl, string text)
		{
			Dictionary<string, string> values;
			string url;
			if (GetValues(text.Split('\n'), out values) && values.TryGetValue("url", out url))
			{
				if (url.StartsWith("http://") || url.StartsWith("https://"))
				{
					return url;
				}
				if (url.StartsWith("/"))
				{
					return baseUrl + url;
				}
			}
			return "";
		}

		/// <summary>
		/// The firmware file: "vid=XXXX", "pid=XXXX" and "version=M.m.r" lines, an empty line, then
		/// the payload for the device (at least one byte).
		/// </summary>
		public static firmwareData GetFirmware(byte[] file)
		{
			firmwareData ret = new firmwareData();
			List<string> lines = new List<string>();
			Dictionary<string, string> values;
			int pos = 0;
			int end;
			while ((end = Array.IndexOf(file, (byte)'\n', pos)) >= 0)
			{
				string line = Encoding.ASCII.GetString(file, pos, end - pos).TrimEnd('\r');
				pos = end + 1;
				if (line.Length == 0)
				{
					if (pos < file.Length && GetValues(lines.ToArray(), out values) &&
						values.TryGetValue("vid", out ret.vid) && values.TryGetValue("pid", out ret.pid) &&
						GetVersion(values, out ret.majorInt, out ret.minorInt, out ret.revisionInt))
					{
						ret.bin = new byte[file.Length - pos];
						Array.Copy(file, pos, ret.bin, 0, ret.bin.Length);
					}
					break;
				}
				lines.Add(line);
			}
			return ret;
		}

		/// <summary>
		/// "M.m.r", as Device.GetFirmwareVersion gives it.
		/// </summary>
		public static string GetFirmwareVersion(firmwareData data)
		{
			return string.Format("{0}.{1}.{2}", data.majorInt, data.minorInt, data.revisionInt);
		}

		/// <summary>
		/// False when a non-empty line has no "=".
		/// </summary>
		private static bool GetValues(string[] lines, out Dictionary<string, string> values)
		{
			values = new Dictionary<string, string>();
			foreach (string l in lines)
			{
				string line = l.Trim();
				if (line.Length == 0)
				{
					continue;
				}
				int i = line.IndexOf('=');
				if (i < 0)
				{
					return false;
				}
				values[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
			}
			return true;
		}

		private static bool GetVersion(Dictionary<string, string> values, out uint major, out uint minor, out uint revision)
		{
			string version;
			string[] parts = values.TryGetValue("version", out version) ? version.Split('.') : new string[0];
			major = minor = revision = 0;
			return parts.Length == 3 && uint.TryParse(parts[0], out major) && uint.TryParse(parts[1], out minor) && uint.TryParse(parts[2], out revision);
		}
	}
}
