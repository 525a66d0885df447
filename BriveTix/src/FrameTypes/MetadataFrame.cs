/*
 * Frame holding named metadata values in a string-keyed dictionary, with a readable text dump.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace BriveTix.FrameTypes
{
    public class MetadataFrame: GenericFrame
    {
        public MetadataFrame()
        {
            Data = new Dictionary<string, object>();
        }

        public Dictionary<string, object> Data;

        /// <summary>
        /// Writes one "key = value" line per entry, each ended by CRLF. Null values print as
        /// "null", and an empty dictionary yields an empty string.
        /// </summary>
        public override string ToString()
        {
            string outString = "";

            foreach (KeyValuePair<string,object> kvp in Data)
            {
                if (kvp.Value != null)
                {
                    outString += kvp.Key + " = " + kvp.Value.ToString() + "\r\n";
                }
                else
                {
                    outString += kvp.Key + " = null\r\n";
                }
            }

            return outString;
        }
    }
}
