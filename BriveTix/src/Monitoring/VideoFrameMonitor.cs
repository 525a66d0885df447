using BriveTix.FrameTypes;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;

namespace BriveTix.Monitoring {
    /// <summary>
    /// Hands the latest frame to a consumer thread; frames that arrive faster than they are read
    /// overwrite each other, so only the newest is seen and the overwritten ones are disposed.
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
            Image unread = Interlocked.Exchange(ref CurrentFrame, vFrame.GetBitmap(_width, _height));
            frameReady.Set();
            if (unread != null) {
                unread.Dispose();
            }
        }

        /// <summary>
        /// Clones the image so the caller may dispose its own copy; a null image is ignored and
        /// does not wake the reader.
        /// </summary>
        public void DisplayFrame(Image img) {

            if (img != null) {
                Image unread = Interlocked.Exchange(ref CurrentFrame, (Image)img.Clone());
                frameReady.Set();
                if (unread != null) {
                    unread.Dispose();
                }
            }
        }

        /// <summary>
        /// Blocks until a frame arrives, then yields it to the caller, who then owns it; the loop
        /// never exits because running is never cleared.
        /// </summary>
        public IEnumerable<Image> VideoFrames() {
            
            while (running) {
                frameReady.WaitOne();

                frameReady.Reset();
                
                Image frame = Interlocked.Exchange(ref CurrentFrame, null);
                if (frame != null) {
                    yield return frame;
                }
            }
        }
    }
}
