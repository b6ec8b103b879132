/*
 * Reads and writes files under the user's application data folder, with one subfolder per
 * EnumDeviceType name. Every method builds its path through GetPath, which creates the folder on
 * demand, so no setup call is needed first. Save writes T as XML, and Load reads it back with any
 * failure turned into null. CreateOrLoad returns raw text after seeding a missing file.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace quarovo
{
    /// <summary>
    /// Data files kept per device type in {SpecialFolder.ApplicationData}\Pelnenix\quarovo\{type}.
    /// </summary>
    static class XmlHelper
    {
        public enum EnumDeviceType
        {
            DGT260,
            DGT450,
            DGT650,
            STREAM4x5
        }

        private static string GetPath(EnumDeviceType type, string fileName)
        {
            // type.ToString() gives the enum member name, for example STREAM4x5, as the folder
            // name.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Pelnenix", "quarovo", type.ToString());
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, fileName);
        }

        public static void DeleteFile(EnumDeviceType type, string fileName)
        {
            File.Delete(GetPath(type, fileName));
        }

        /// <summary>
        /// Returns the file's text; a missing file is first written with defaultContent.
        /// </summary>
        public static string CreateOrLoad(EnumDeviceType type, string fileName, string defaultContent)
        {
            string path = GetPath(type, fileName);
            if (!File.Exists(path))
            {
                // An existing file is never overwritten here, so defaultContent only matters on
                // first use.
                File.WriteAllText(path, defaultContent);
            }
            return File.ReadAllText(path);
        }

        public static void Save<T>(EnumDeviceType type, string fileName, T data)
        {
            // File.Create truncates an existing file before writing, so its whole content is
            // replaced.
            using (FileStream f = File.Create(GetPath(type, fileName)))
            {
                new XmlSerializer(typeof(T)).Serialize(f, data);
            }
        }

        /// <summary>
        /// A missing or unreadable file gives null.
        /// </summary>
        public static T Load<T>(EnumDeviceType type, string fileName) where T : class
        {
            try
            {
                using (FileStream f = File.OpenRead(GetPath(type, fileName)))
                {
                    return (T)new XmlSerializer(typeof(T)).Deserialize(f);
                }
            }
            catch (Exception)
            {
                // Every exception type lands here, so a missing file, an access error and
                // malformed XML all give null alike.
                return null;
            }
        }
    }
}
