/*
 * Loads a table of ducker timings (delay, attack and release in ms) keyed by an attenuation value
 * and answers lookups for any value. Initialize reads an XML file and its XSD through
 * XmlHelper.CreateOrLoad, with embedded resources as defaults. It then validates the XML, checks
 * its version and copies the entries into two parallel arrays sorted by value. If the first
 * attempt throws, the constructor asks XmlHelper to delete both files and loads again. GetTick
 * finds the neighbouring entries by binary search and interpolates linearly between them, clipping
 * values outside the table to its first or last entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Globalization;
using quarovo;

namespace quarovo
{
    /// <summary>
    /// Ducker response using XML file.
    /// </summary>
    class DuckerResponse
    {
        /// <summary>
        /// One table entry; GetTick may also return a new instance interpolated between two
        /// entries.
        /// </summary>
        public class Tick
        {
            /// <summary>
            /// DOWN
            /// </summary>
            public double delayMs;
            /// <summary>
            /// ATTACK
            /// </summary>
            public double attackMs;
            /// <summary>
            /// RELEASE
            /// </summary>
            public double releaseMs;

            public Tick(double delayMs, double attackMs, double releaseMs)
            {
                this.delayMs = delayMs;
                this.attackMs = attackMs;
                this.releaseMs = releaseMs;
            }
        };

        /// <summary>
        /// File names passed to XmlHelper along with the device type.
        /// </summary>
        private const string XmlName = "duckerResponse.xml";
        private const string XsdName = "duckerResponse.xsd";

        /// <summary>
        /// Only files whose root carries exactly this version attribute are accepted.
        /// </summary>
        private const string VERSION = "1.0";

        /// <summary>
        /// XML data.
        /// </summary>
        private string DataXml;
        /// <summary>
        /// XSD data.
        /// </summary>
        private string DataXsd;

        /// <summary>
        /// Logger.
        /// </summary>
        private Logger Logger;

        /// <summary>
        /// Key sorted by attenuation.
        /// </summary>
        private double[] Keys;
        /// <summary>
        /// Indexed by Keys.
        /// </summary>
        private Tick[] Ticks;

        /// <summary>
        /// Number format info. Use "." as decimal separator always.
        /// </summary>
        private System.Globalization.NumberFormatInfo formatInfo;

        /// <summary>
        /// Constructor
        /// </summary>
        public DuckerResponse(XmlHelper.EnumDeviceType type)
        {
            // Any failure in the first load (invalid schema, failed validation, wrong version,
            // unparsable number) leads to a second load with the files deleted; an exception from
            // that one reaches the caller.
            try
            {
                Initialize(type, false);
            }
            catch
            {
                Initialize(type, true);
            }
        }

        /// <summary>
        /// Common routines of Constructor.
        /// </summary>
        private void Initialize(XmlHelper.EnumDeviceType type, bool delete)
        {
            Logger = Logger.GetInstance();

            formatInfo = new NumberFormatInfo();
            formatInfo.NumberDecimalSeparator = ".";

            if (delete)
            {
                XmlHelper.DeleteFile(type, XmlName);
                XmlHelper.DeleteFile(type, XsdName);
                Logger.Info("New ducker response will be installed.\n");
            }

            DataXml = XmlHelper.CreateOrLoad(type, XmlName, quarovo.Properties.Resources.duckerResponse);
            DataXsd = XmlHelper.CreateOrLoad(type, XsdName, quarovo.Properties.Resources.duckerResponseXsd);

            // Validation
            XmlReaderSettings settings = new XmlReaderSettings();
            // Schema errors go to the same handler, so a broken XSD throws here.
            XmlSchema schema = XmlSchema.Read(new StringReader(DataXsd), ValidationEventHandler);
            settings.ValidationType = ValidationType.Schema;
            settings.Schemas.Add(schema);
            settings.ValidationEventHandler += ValidationEventHandler;

            // Reading to the end serves only validation; the handler throws on the first error,
            // while warnings pass.
            XmlReader reader = XmlReader.Create(new StringReader(DataXml), settings);
            while (reader.Read());

            // Load
            XmlDocument doc = new XmlDocument();
            doc.Load(new StringReader(DataXml));
            // The root is taken as the second top-level node, so the file must have exactly one
            // node, such as the XML declaration, before it.
            XmlNode duckerResponse = doc.ChildNodes[1];

            string version = duckerResponse.Attributes["version"].InnerText;
            if (version != VERSION)
            {
                Logger.Err(string.Format("Invalid version of {0} ({1} expected, {2} found).\n", XmlName, VERSION, version));
                throw new Exception();
            }

            // Pair all info with SortedDictionary and sort
            SortedDictionary<double, Tick> sorted = new SortedDictionary<double, Tick>();
            // Each child element needs a value attribute and three child elements in the order
            // delay, attack, release; a number that fails to parse throws out of Initialize,
            // unlike a duplicate.
            for(int i = 0; i < duckerResponse.ChildNodes.Count; i++)
            {
                double value = Convert.ToDouble(duckerResponse.ChildNodes[i].Attributes["value"].InnerText, formatInfo);
                double delayMs = Convert.ToDouble(duckerResponse.ChildNodes[i].ChildNodes[0].InnerText, formatInfo);
                double attackMs = Convert.ToDouble(duckerResponse.ChildNodes[i].ChildNodes[1].InnerText, formatInfo);
                double releaseMs = Convert.ToDouble(duckerResponse.ChildNodes[i].ChildNodes[2].InnerText, formatInfo);
                try
                {
                    // SortedDictionary.Add throws ArgumentException on a repeated value; the first
                    // entry is kept and the later one logged and skipped.
                    sorted.Add(value, new Tick(delayMs, attackMs, releaseMs));
                }
                catch (ArgumentException)
                {
                    Logger.Err(String.Format(formatInfo, "Tick for value {0} is not unique. Check file {1}.\n", value, XmlName));
                }
            }

            // Set to arrays
            Keys = new double[sorted.Count];
            // Enumeration is in ascending key order, so Keys is sorted and Ticks[i] belongs to
            // Keys[i], which BinarySearch and Interpolate rely on.
            Ticks = new Tick[sorted.Count];
            int j = 0;
            foreach (KeyValuePair< double, Tick> p in sorted)
            {
                Keys[j] = p.Key;
                Ticks[j] = p.Value;
                j++;
            }
        }

        /// <summary>
        /// Get the response corresponding to attenuation value.
        /// </summary>
        public Tick GetTick(double value)
        {
            int index;
            Tick ret = null;
            var ticksCount = Ticks.Length;
            try
            {
                // Example with Keys {0, 10, 20}: value 15 gives index 2 and interpolation between
                // entries 1 and 2; value 0 gives index 0 and entry 0 unchanged.
                index = BinarySearch(Keys, value);

                if (index == 0)
                {
                    ret = Ticks[0];
                }
                else
                {
                    // For an exact match above index 0 the interpolation fraction is 1 and the
                    // result equals Ticks[index].
                    ret = Interpolate(Ticks[index - 1], Ticks[index], Keys[index - 1], Keys[index], value);
                }
            }
            catch (ArgumentOutOfRangeException)
            {
                // Clip
                int clippedIndex = 0;
                // BinarySearch throws when value is below Keys[0] or above the last key; the
                // result is the nearest end entry, e.g. 25 with Keys {0, 10, 20} gives the tick
                // for 20.
                if (value > Keys[ticksCount - 1])
                {
                    clippedIndex = ticksCount - 1;
                }
                ret = Ticks[clippedIndex];
                Logger.Err(String.Format(formatInfo, "Ducker response for {0} clipped to {1}.\n", value, Keys[clippedIndex]));
            }

            return ret;
        }

        private Tick Interpolate(Tick t0, Tick t1, double v0, double v1, double value)
        {
            // Same fraction for each field; keys are distinct, so v1 - v0 is never zero. E.g.
            // delays 100 at 10 and 200 at 20 give 150 at 15.
            double delayMs = t0.delayMs + (t1.delayMs - t0.delayMs) * (value - v0) / (v1 - v0);
            double attackMs = t0.attackMs + (t1.attackMs - t0.attackMs) * (value - v0) / (v1 - v0);
            double releaseMs = t0.releaseMs + (t1.releaseMs - t0.releaseMs) * (value - v0) / (v1 - v0);
            return new Tick(delayMs, attackMs, releaseMs);
        }

        private static int BinarySearch(double[] keys, double value)
        {
            if (keys == null)
            {
                throw new ArgumentNullException();
            }
            if (keys.Length == 0)
            {
                throw new ArgumentOutOfRangeException();
            }

            int left = 0;
            // right starts one past the end; the loop keeps keys[left] below value and keys[right]
            // above it, or right at the end.
            int right = keys.Length;

            if (keys[0] == value)
            {
                return left;
            }
            if (keys[0] > value)
            {
                throw new ArgumentOutOfRangeException();
            }
            // Stops when the bounds are adjacent, so right is the first key above value; right
            // still at the end means value exceeds every key.
            while (right - left > 1)
            {
                int mid = (right + left) / 2;
                if (keys[mid] == value)
                {
                    return mid;
                }
                else if (keys[mid] < value)
                {
                    left = mid;
                }
                else
                {
                    right = mid;
                }
            }

            if (right >= keys.Length || keys[right] < value)
            {
                throw new ArgumentOutOfRangeException();
            }

            return right;
        }

        private static void ValidationEventHandler(object sender, ValidationEventArgs args)
        {
            // Warnings are ignored; errors are logged and rethrown, which aborts the load and
            // reaches the constructor's retry.
            if (args.Severity == XmlSeverityType.Error)
            {
                quarovo.Logger.GetInstance().Err(args.Message + "\n");
                throw args.Exception;
            }
        }
    }
}
