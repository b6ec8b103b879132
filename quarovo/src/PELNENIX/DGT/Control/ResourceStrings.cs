/*
 * Copies a resource dictionary's entries once into a shared static string map, read through Dict
 * or the indexer.
 */
using System.Collections;
using System.Collections.Generic;

namespace PELNENIX.DGT.Control
{
    // class will be available from XAML use
    public partial class ResourceStrings : System.Windows.ResourceDictionary
    {
        private static Dictionary<string, string> strDict;

        public static Dictionary<string, string> Dict
        {
            get { return strDict; }
        }

        public string this[string key]
        {
            // A missing key throws KeyNotFoundException.
            get { return strDict[key]; }
        }

        public ResourceStrings()
        {
            InitializeComponent();
        }

        static ResourceStrings()
        {
            // A throwaway instance supplies the entries to enumerate.
            ResourceStrings _res = new ResourceStrings();
            strDict = new Dictionary<string, string>();

            foreach (DictionaryEntry _entry in _res)
            {
                // Non-string keys or values make the cast throw, failing type initialization.
                strDict[(string)_entry.Key] = (string)_entry.Value;
            }
        }
    }
}
