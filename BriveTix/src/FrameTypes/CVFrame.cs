/*
 * Wraps one control-voltage reading, a float set once at construction, as a frame.
 */
using System;

namespace BriveTix.FrameTypes
{   
        public class CVFrame : GenericFrame
        {
            DateTime _syncTime;

            public float ControlVoltage;

            public CVFrame(float CV)
            {
                ControlVoltage = CV;
            }
        }
}
