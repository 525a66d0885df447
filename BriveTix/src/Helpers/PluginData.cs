using BriveTix.IO;
using System.Collections.Generic;
using System.Drawing;

namespace BriveTix.Helpers
{
    /// <summary>
    /// The plugin catalogue entry that IODevice.GetPluginData fills and PageBuilder reads.
    /// </summary>
    public class PluginData
    {
        public string guid;
        public string name;
        public string fullname;
        public int version_major;
        public int version_minor;
        public int version_revision;
        public string short_description;
        public string long_description;
        /// <summary>
        /// Both maps are two-level: an outer key maps to an inner map of string pairs.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> options_json;
        public Dictionary<string, Dictionary<string, string>> connections_json;
        public List<string> tags;
        public string package_url;
        /// <summary>
        /// Amounts are decimal, so they are not rounded as binary floats.
        /// </summary>
        public Dictionary<string, decimal> Cost;
        public IODevice.LicenseType License;
        public float RequiresHectorVersion;
        public Dictionary<string, string> Changes;
        public Dictionary<string, string> CompatibleWith;
        public Dictionary<string, string> TestedWith;
        /// <summary>
        /// A GDI+ image rather than plain data. A copy of this entry shares the same Bitmap.
        /// </summary>
        public Bitmap Preview;
    }
}
