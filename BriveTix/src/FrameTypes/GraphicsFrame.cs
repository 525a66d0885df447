using BriveTix.GraphicsObjects;
using GCP;
using System.Collections.Generic;
using System;

namespace BriveTix.FrameTypes
{
    /// <summary>
    /// Every constructor sets Properties and Children, so neither is null after construction.
    /// BackgroundImage stays null until it is assigned.
    /// </summary>
    public class GraphicsFrame : GenericFrame, IDisposable
    {
        public GraphicsObjectProperties Properties;

        public List<GraphicsFrame> Children;

        public VideoFrame BackgroundImage;

        public GraphicsFrame()
        {
            Properties = new GraphicsObjectProperties(0, 0, 1, 1, 1);
            Children = new List<GraphicsFrame>();
        }

        public GraphicsFrame(float x, float y)
        {
            Properties = new GraphicsObjectProperties(x, y, 1, 1, 1);
            Children = new List<GraphicsFrame>();
        }

        public GraphicsFrame(int x, int y)
        {
            Properties = new GraphicsObjectProperties(x, y, 1, 1, 1);
            Children = new List<GraphicsFrame>();
        }

        public bool disposedValue = false;
        protected virtual void Dispose(bool disposing)
        {
            // Runs once, so later calls, including the finalizer's, do nothing. It only clears the
            // background's Pinned flag and disposes neither BackgroundImage nor Children.
            if (!disposedValue)
            {
                if (BackgroundImage != null)
                {
                    this.BackgroundImage.Pinned = false;
                }
                disposedValue = true;
            }
        }
        public override void Dispose()
        {
            Dispose(true);
        }
        ~GraphicsFrame()
        {
            Dispose(false);
        }
    }
}
