using BriveTix.FrameTypes;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;

namespace BriveTix.Monitoring {
    /// <summary>
    /// Hands the latest frame to a consumer thread; frames that arrive faster than they are read
    /// overwrite each other, so only the newest is seen.
    /// </summary>
    public class VideoFrameMonitor {

        AutoResetEvent frameReady;
        int _width, _height;

        Image CurrentFrame;
        bool running;

        public VideoFrameMonitor(int width, int height) {
            _width = width;
            _height = height;
            running = true;
            frameReady = new AutoResetEvent(false);
        }

        public void DisplayFrame(VideoFrame vFrame) {
            CurrentFrame = vFrame.GetBitmap(_width, _height);
            frameReady.Set();
        }

        /// <summary>
        /// Clones the image so the caller may dispose its own copy; a null image is ignored and
        /// does not wake the reader.
        /// </summary>
        public void DisplayFrame(Image img) {

            if (img != null) {
                CurrentFrame = (Image)img.Clone();
                frameReady.Set();
            }
        }

        /// <summary>
        /// Blocks until a frame arrives, then yields it; the loop never exits because running is
        /// never cleared.
        /// </summary>
        public IEnumerable<Image> VideoFrames() {
            
            while (running) {
                frameReady.WaitOne();

                frameReady.Reset();
                
                yield return CurrentFrame;
            }
        }
    }
}
