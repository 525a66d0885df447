/*
 * Shows externally supplied video frames: assigning videoFrame pins the new frame, unpins the one
 * it replaces and makes it the background of the Output built in the constructor. Draw only
 * refreshes Output's properties.
 */
using BriveTix.FrameTypes;
using System;
using Newtonsoft.Json;

namespace BriveTix.GraphicsObjects
{
    public class GraphicsVideo : GraphicsObject
    {
        VideoFrame _vFrame;

        public int VideoIndex;

        [JsonIgnore]
        public VideoFrame videoFrame
        {
            get { return _vFrame; }
            set
            {
                // A null assignment is ignored, keeping the current frame pinned and shown.
                if(value != null)
                {
                    if(this._vFrame != null)
                    {
                        this._vFrame.Pinned = false;
                    }

                    _vFrame = value;
                    _vFrame.Pinned = true;

                    Output.BackgroundImage = _vFrame;

                    Output.Properties = Properties.Clone();
                }
            }
        }

        public GraphicsVideo()
        {
            Type = "video";
            Output = new GraphicsFrame(Properties.X, Properties.Y);
        }

        public override void Draw()
        {
            Output.Properties = Properties.Clone();
        }
	}
}
