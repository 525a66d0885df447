/*
 * Plain data record for one desk control: its linked option, owning device guid, option name,
 * position and spacer flag.
 */
using BriveTix.IO;

namespace BriveTix.UI {
    public class Control {
        public string Name;
        public string DataType;

        public string PreferredControl;

        public IOOption LinkedOption;

        public int X, Y;

        public bool isSpacer;

        public string DeviceGuid;
        public string OptionName;


    }
}
