/*
 * An option stores its value as the text Value plus a typed RawValue. "float" options parse to a
 * float, "list" options keep the selected index into Data as text, and other types keep the text
 * itself. SetValue and the Highlight setter report changes through the parent device's
 * OptionUpdated. IODevice.SetOption passes an IOOptionValueChangingEvent to OnValueChanging, where
 * setting CancelChange vetoes the change. IOOptionSeparator is a "separator" option with an empty
 * value.
 */
using BriveTix.FrameTypes;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;

namespace BriveTix.IO {
    public class IOOptionValueChangingEvent {
        public bool CancelChange;
        public IOOption Option;
        public string NewValue;
        public bool isAnimationStarting;

    }

    public class IOOptionSeparator : IOOption {
        public IOOptionSeparator(IODevice parentDevice) : base("separator", "", parentDevice, "separator") {

        }
    }

    public class IOOption {
        public string guid;
        public string DataType;

        public List<string> Data;

        public object RawValue;
        public string Value;
        public string PreferredControl;

        public string Description;

        bool _highlight;
        public bool HandlesAnimation;

        public ControllerFrame ControlInfo;

        [JsonIgnore]
        IODevice _parentDevice;

        /// <summary>
        /// Notifies OptionUpdated only when the flag changes.
        /// </summary>
        public bool Highlight {
            get { return _highlight; }
            set {
                if (_highlight != value) {
                    _highlight = value;
                    _parentDevice.OptionUpdated(this);
                }
            }
        }
        [JsonConverter(typeof(StringEnumConverter))]
        public IOOptionVisibility Visibility = IOOptionVisibility.Visible;

        [JsonIgnore]
        public Action<IOOption> OnValueChanged;

        [JsonIgnore]
        public Action<IOOptionValueChangingEvent> OnValueChanging;

        public IOOption(string dataType, string value, IODevice parent, string preferredControl = "") {
            guid = Guid.NewGuid().ToString();
            Data = new List<string>();
            PreferredControl = preferredControl;
            DataType = dataType;
            Value = value;

            switch (DataType) {
                case "float":
                    float rawValue;
                    // A value that does not parse leaves RawValue null.
                    if (float.TryParse(value, out rawValue)) {
                        RawValue = rawValue;
                    }
                    break;
                
                default:
                    RawValue = value;
                    break;
            }


            _parentDevice = parent;
        }

        public void SetValue(string value, bool dontUpdateClients = false) {
            
            // Maps item text to its index in Data: with Data ["Low", "High"], SetValue("High")
            // stores "1". Unknown text leaves Value unchanged, a repeated item resolves to its
            // last index, and RawValue is not touched.
            if(DataType == "list") {
                for(int i = 0; i< Data.Count; i++) {
                    if(Data[i] == value) {
                        Value = i.ToString();
                    }
                }
            } else {

                if (DataType == "float") {
                    float rawValue;
                    if (float.TryParse(value, out rawValue)) {
                        RawValue = rawValue;
                    }
                } else {
                    RawValue = value;
                }
                Value = value;
            }
            // dontUpdateClients only suppresses OptionUpdated; the value is still stored.
            if (!dontUpdateClients) {
                _parentDevice.OptionUpdated(this);
            }
        }

        public string GetValue() {
            switch (DataType) {
                case "list":
                    int index;
                    // Reverses SetValue, so "1" returns "High"; a non-number or out-of-range index
                    // returns an empty string.
                    if(int.TryParse(Value, out index)) {
                        if(index >= 0 && Data.Count > index) {
                            return Data[index];
                        }
                    }
                    break;
                default:
                    return Value;
            }

            return "";
        }
        

    }
}
