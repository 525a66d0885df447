/*
 * A preset is a named snapshot of option values keyed by option name. Apply writes it to a device
 * in one of two ways: at once, or, for animated styles, in stages. The animated path starts the
 * options flagged HandlesAnimation, interpolates float options on a PrecisionTimer with the chosen
 * easing curve, and finally sets every stored value exactly.
 */
using GCP;
using System;
using System.Collections.Generic;
using System.Threading;

namespace BriveTix.IO {
    public class IOPreset {

        public enum AnimationType {
            None = 0,
            Linear = 1,
            EaseIn = 2,
            EaseOut = 3,
            EaseInOut=4
        }

        public string PresetName;
        public Guid guid;
        public Dictionary<string, string> values;

        Helpers.PrecisionTimer _actionTimer;

        public IOPreset() {

        }

        public IOPreset(string Name) {
            this.guid = Guid.NewGuid();
            this.PresetName = Name;
            values = new Dictionary<string, string>();
        }

        public IOPreset(string Name, IODevice fromDevice) {
            this.guid = Guid.NewGuid();
            this.PresetName = Name;
            values = new Dictionary<string, string>();
            // Captures GetValue, so list options are stored as item text, which SetValue maps back
            // to an index when the preset is applied.
            foreach (var value in fromDevice.Options) {
                values.Add(value.Key, value.Value.GetValue());
             }
        }

        public void Apply(IODevice device, AnimationType animate, double Duration) {
            device.CurrentPresetName = PresetName;
            // Each value is written by SetValue and then by SetOption, which also runs the change
            // hooks; stored keys without a matching option are skipped.
            Action finalPos = () => {
                Console.WriteLine("EndAction");
                //Set everything to the final position, ensuring none of them will be animating
                foreach (var value in values) {
                    if (device.Options.ContainsKey(value.Key)) {
                        device.Options[value.Key].SetValue(value.Value);
                        device.SetOption(value.Key, value.Value);
                    }
                }                
            };


            Action actionStart = () => {
                Console.WriteLine("StartAction");
                //Tell the device to start moving to the new presets state

                foreach (var value in values) {
                    // Only options that animate themselves get their target here, with
                    // isAnimationStarting true because this runs only in animated mode.
                    if (device.Options.ContainsKey(value.Key) && device.Options[value.Key].HandlesAnimation) {
                        device.Options[value.Key].SetValue(value.Value);

                        device.SetOption(value.Key, value.Value, animate!=AnimationType.None);
                    }
                }
            };

            //Fast mode
            switch (animate) {
                case AnimationType.None:
                    finalPos();
                    return;
                default:
                    break;
            }

            //Animation mode

            actionStart();
            var startTime = DateTime.Now;

            var startPos = new Dictionary<string, double>();
            var endPos = new Dictionary<string, double>();

            // Runs after actionStart, so options flagged HandlesAnimation already report their
            // target and get equal start and end; only the other float options visibly move. Pairs
            // that do not parse as numbers are left to finalPos.
            foreach (var value in values) {
                if (device.Options.ContainsKey(value.Key) && device.Options[value.Key].DataType == "float") {

                    double startValue;
                    double endValue;
                    if (double.TryParse(device.Options[value.Key].GetValue(), out startValue) && double.TryParse(value.Value, out endValue)) {

                        startPos.Add(value.Key, startValue);
                        endPos.Add(value.Key, endValue);
                    }

                }
            }

            double PiOver2 = Math.PI / 2.0;

            // A still running animation of this preset is stopped; each timer's handler stops
            // only its own timer.
            if (_actionTimer != null) {
                _actionTimer.Stop();
            }
            var actionTimer = new Helpers.PrecisionTimer();
            _actionTimer = actionTimer;
            _actionTimer.Interval = 3;

            // Measured before the first tick and updated at the end of each tick, so every tick
            // uses the elapsed time from the previous one.
            var tSpan = DateTime.Now - startTime;

            var lastSend = DateTime.Now;
            _actionTimer.Elapsed += (sender, e) =>
               {
                   // With a Duration of 0 or less, the first tick goes straight to finalPos.
                   if (tSpan.TotalSeconds < Duration) {

                       var percent = tSpan.TotalSeconds / Duration;
                       double curDelta = 0;


                       // Easing maps progress p to a factor. At p = 0.5, Linear gives 0.5, EaseIn
                       // (1 - cos(pπ/2))² gives about 0.086, EaseOut cos((1 - p)π/2)² gives 0.5,
                       // and EaseInOut (1 - (cos(pπ) + 1)/2)² gives 0.25. Results are cut to float
                       // precision.
                       switch (animate) {
                           case AnimationType.EaseIn:
                               curDelta = (Single)Math.Pow(1.0 - Math.Cos(percent * PiOver2), 2.0);
                               break;

                           case AnimationType.EaseOut:
                               curDelta = (Single)Math.Pow(Math.Cos((1.0 - percent) * PiOver2), 2.0);
                               break;

                           case AnimationType.EaseInOut:
                               curDelta = (Single)Math.Pow(1.0 - (Math.Cos(percent * Math.PI) + 1.0) / 2.0, 2.0);
                               break;

                           default:
                               curDelta = (Single)percent;
                               break;
                       }

                       device.TransitionRender(curDelta);

                       //Move all the values towards their final position
                       bool sendToClients = (DateTime.Now - lastSend).TotalMilliseconds >= 200;
                       foreach (var value in startPos) {

                           // Every style uses start + (end - start) × factor, so moving from 0 to
                           // 10 with Linear at 30% gives 3.
                           double totalDelta = (endPos[value.Key] - value.Value);
                           double curPos = 0;

                           switch (animate) {
                               case AnimationType.EaseIn:
                                   curPos = (totalDelta * curDelta) + value.Value;
                                   break;

                               case AnimationType.EaseOut:
                                   curPos = (totalDelta * curDelta) + value.Value;
                                   break;

                               case AnimationType.EaseInOut:
                                   curPos = totalDelta * (Single)curDelta + value.Value;
                                   break;

                               default:
                                   curPos = totalDelta * (Single)curDelta + value.Value;
                                   break;
                           }

                           // Clients are told at most about every 200 ms; other ticks pass
                           // dontSendToClients, so only the stored value changes.
                           if (sendToClients) {
                               device.SetOption(value.Key, (float)curPos, false, false);
                               Thread.Sleep(1);
                           } else {
                               device.SetOption(value.Key, (float)curPos, false, true);
                           }
                       }
                       if (sendToClients) {
                           lastSend = DateTime.Now;
                       }

                       tSpan = DateTime.Now - startTime;
                   } else {
                       // Sets the exact targets, since the last interpolated tick stops short of
                       // them, then stops and disposes the timer this handler was attached to.
                       finalPos();
                       actionTimer.Stop();
                       actionTimer.Dispose();
                   }
               };

            _actionTimer.Start();
        }
    }
}
