using BriveTix.FrameTypes;
using BriveTix.GraphicsObjects;
using BriveTix.Monitoring;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace HectorTests
{
    /// <summary>
    /// Frames, pictures and graphics objects as module authors use them.
    /// </summary>
    public class FrameTests
    {
        /// <summary>
        /// Serializes to bytes and reads them back as the same frame type.
        /// </summary>
        static T RoundTrip<T>(T frame) where T : GenericFrame
        {
            return (T)GenericFrame.BinaryDeserialize(frame.BinarySerialize(), typeof(T));
        }

        /// <summary>
        /// Red ramps with x, green ramps with y and blue stays at 90, so a pixel in the wrong place
        /// shows. For width 10, x = 5 gives red 127. Alpha is always 255.
        /// </summary>
        static Bitmap Picture(int width, int height, bool alpha = false)
        {
            var picture = new Bitmap(width, height, alpha ? PixelFormat.Format32bppArgb : PixelFormat.Format24bppRgb);
            for (int x = 0; x < width; x++)
                for (int y = 0; y < height; y++)
                    picture.SetPixel(x, y, Color.FromArgb(255, x * 255 / width, y * 255 / height, 90));
            return picture;
        }

        /// <summary>
        /// Each of red, green and blue may differ by up to tolerance. Alpha is not compared.
        /// </summary>
        static void AssertSame(Bitmap expected, Bitmap actual, int tolerance)
        {
            Assert.Equal(expected.Size, actual.Size);
            for (int x = 0; x < expected.Width; x++)
                for (int y = 0; y < expected.Height; y++)
                {
                    Color e = expected.GetPixel(x, y), a = actual.GetPixel(x, y);
                    Assert.True(Math.Abs(e.R - a.R) <= tolerance && Math.Abs(e.G - a.G) <= tolerance && Math.Abs(e.B - a.B) <= tolerance, x + "," + y + ": " + e + " " + a);
                }
        }

        [Fact]
        public void EveryFrameTypeRoundTrips()
        {
            Assert.Equal(7, RoundTrip(new SyncFrame { FrameCount = 7 }).FrameCount);
            Assert.Equal(0.5f, RoundTrip(new CVFrame(0.5f)).ControlVoltage);
            var control = RoundTrip(new ControllerFrame(ControllerFrame.CommandType.NoteOff, 1, 2, 3, 4, 127));
            // Normal comes back as a double, so the object comparison needs 127.0, not 127.
            Assert.Equal(new object[] { ControllerFrame.CommandType.NoteOff, 1, 2, 3, 4, 127.0 }, new object[] { control.Command, control.DeviceID, control.ChannelID, control.ControlID, control.ControlValue, control.Normal });
            var video = RoundTrip(new VideoFrame(6, 4, true));
            // 6 × 4 pixels × 4 bytes with alpha gives a data length of 96.
            Assert.Equal(new object[] { 6, 4, true, 96u }, new object[] { video.Width, video.Height, video.ContainsAlpha, video.DataLength });
            var audio = RoundTrip(new AudioFrame(48000, 16, 2, 10));
            // 10 samples × 2 channels × 2 bytes at 16 bits gives 40.
            Assert.Equal(new object[] { 48000, 16, 2, 10, 40u }, new object[] { audio.SampleRate, audio.BitRate, audio.Channels, audio.NumSamples, audio.DataLength });
            // For audio the data pointer and the audio pointer are the same.
            Assert.Equal(audio.DataPtr, audio.AudioPtr);
            var compressed = RoundTrip(new CompressedDataFrame(new byte[] { 1, 2 }, typeof(VideoFrame)));
            Assert.Equal(typeof(VideoFrame), compressed.FrameType);
            Assert.Equal(new byte[] { 1, 2 }, compressed.FrameData);
            var graphics = new GraphicsFrame(3f, 4f);
            graphics.Children.Add(new GraphicsFrame(1, 2));
            // Children travel with the parent.
            graphics = RoundTrip(graphics);
            Assert.Equal(4f, graphics.Properties.Y);
            Assert.Equal(2f, graphics.Children.Single().Properties.Y);
            Assert.Empty(RoundTrip(new GraphicsObjectFrame()).Objects);
            var objects = new GraphicsObjectFrame();
            var group = new GraphicsGroup();
            group.Children.Add(new GraphicsText("child") { Properties = new GraphicsObjectProperties(5, 6, 1, 1, 1) });
            objects.Objects.Add(new GraphicsText("News"));
            objects.Objects.Add(group);
            objects = RoundTrip(objects);
            Assert.Equal("News", ((GraphicsText)objects.Objects[0]).Text);
            Assert.Equal(5f, ((GraphicsGroup)objects.Objects[1]).Children.Single().Properties.X);

            var metadata = new MetadataFrame();
            metadata.Data["title"] = "News";
            metadata.Data["take"] = 3;
            metadata.Data["clip"] = null;
            // One "key = value" line per entry, each ending in CRLF, in the order set, with null
            // written as "null".
            Assert.Equal("title = News\r\ntake = 3\r\nclip = null\r\n", RoundTrip(metadata).ToString());
            Assert.Equal("", new MetadataFrame().ToString());
        }

        [Theory]
        [InlineData(10, false)]
        [InlineData(16, true)]
        public void VideoFramesHoldPicturesAndCompress(int width, bool alpha)
        {
            using (var picture = Picture(width, 8, alpha))
            {
                // With alpha the frame is filled from the locked 32-bit pixels. Without it, the
                // frame is made from the picture.
                var frame = alpha ? new VideoFrame(width, 8, true) : new VideoFrame(picture);
                if (alpha)
                {
                    var bits = picture.LockBits(new Rectangle(0, 0, width, 8), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                    frame.CopyFrom(bits.Scan0);
                    picture.UnlockBits(bits);
                }
                AssertSame(picture, frame.GetBitmap(), 0);
                // Asking for the frame's own size also gives the exact picture.
                AssertSame(picture, frame.GetBitmap(width, 8), 0);
                var small = frame.GetBitmap(width / 2, 4);
                Assert.Equal(new Size(width / 2, 4), small.Size);

                CompressedDataFrame compressed = null;
                // Errors are rethrown so that a failed compression fails the test.
                frame.Compress(c => compressed = c, e => throw e);
                Assert.True(compressed.DataLength > 0);
                VideoFrame decompressed = null;
                compressed.Decompress(f => decompressed = (VideoFrame)f, e => throw e);
                Assert.Equal(alpha, decompressed.ContainsAlpha);
                // Compression is lossy, so each channel may be off by up to 40.
                AssertSame(picture, decompressed.GetBitmap(), 40);
                if (alpha)
                {
                    // A frame too small for the decoded pixels is left unwritten.
                    var tooSmall = new VideoFrame(width, 8) { ContainsAlpha = true };
                    bool written = false;
                    tooSmall.Decompress(compressed.DataPtr, (int)compressed.DataLength, f => written = true, e => throw e);
                    // The callback is never called.
                    Assert.False(written);
                }
            }
        }

        [Fact]
        public void AudioIsDrawnAsAWaveform()
        {
            var mono = new AudioFrame(48000, 16, 1, 4);
            // Four 16-bit samples: the lowest, zero, the highest, zero.
            Marshal.Copy(new short[] { short.MinValue, 0, short.MaxValue, 0 }, 0, mono.AudioPtr, 4);
            var bitmap = mono.GetBitmap(4, 10);
            // The lowest sample is drawn at the top row, zero at the middle and the highest at the
            // bottom.
            Assert.Equal(Color.Green.ToArgb(), bitmap.GetPixel(0, 0).ToArgb());
            Assert.Equal(Color.Green.ToArgb(), bitmap.GetPixel(1, 5).ToArgb());
            Assert.Equal(Color.Green.ToArgb(), bitmap.GetPixel(2, 9).ToArgb());

            var stereo = new AudioFrame(48000, 16, 2, 2);
            // Left and right are interleaved, so two samples of two channels are four shorts.
            Marshal.Copy(new short[] { short.MinValue, short.MaxValue, short.MaxValue, short.MinValue }, 0, stereo.AudioPtr, 4);
            bitmap = stereo.GetBitmap(2, 10);
            Assert.Equal(Color.Green.ToArgb(), bitmap.GetPixel(0, 0).ToArgb());
            // Column 0 holds one channel at each extreme, so it is drawn at both the top and the
            // bottom.
            Assert.Equal(Color.Green.ToArgb(), bitmap.GetPixel(0, 9).ToArgb());
            Assert.Equal(Color.Green.ToArgb(), bitmap.GetPixel(1, 5).ToArgb());
        }

        [Fact]
        public void GraphicsObjectsDrawIntoFrames()
        {
            var text = new GraphicsText("Hello");
            text.Text = "Hello world";
            Assert.True(text.Output.BackgroundImage.ContainsAlpha);
            Assert.True(text.Output.BackgroundImage.Width > 20);
            text.Text = "";
            // Empty text still gives a picture one pixel wide.
            Assert.Equal(1, text.Output.BackgroundImage.Width);

            // A fresh temporary file, so runs do not clash.
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
            using (var picture = Picture(7, 5))
            {
                picture.Save(file, ImageFormat.Png);
                var image = new GraphicsImage(file);
                image.Draw();
                AssertSame(picture, image.Output.BackgroundImage.GetBitmap(), 0);

                var web = new HttpListener();
                // A local listener on its own port, apart from the store port 18080.
                web.Prefixes.Add("http://127.0.0.1:18081/");
                web.Start();
                // Answers exactly one request with the saved picture, then ends.
                var served = new Thread(() =>
                {
                    var context = web.GetContext();
                    var bytes = File.ReadAllBytes(file);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                });
                served.Start();
                image.Path = "http://127.0.0.1:18081/picture.png";
                // Join returns only once that one request has been answered, so the bitmap below
                // is the served one.
                served.Join();
                web.Stop();
                AssertSame(picture, image.Output.BackgroundImage.GetBitmap(), 0);
            }

            var group = new GraphicsGroup();
            group.Children.Add(text);
            group.Children.Add(new GraphicsImage(file));
            group.Draw();
            Assert.Equal(2, group.Output.Children.Count);

            var video = new GraphicsVideo();
            video.videoFrame = new VideoFrame(4, 4);
            Assert.True(video.Output.BackgroundImage.Pinned);

            var moved = new GraphicsVideo();
            moved.Properties.X = 100;
            // true animates the change. Halfway through, X is 50 on the way from 0 to 100.
            video.Update(moved, true);
            video.Render(0.5);
            Assert.Equal(50f, video.Output.Properties.X);
            video.Render(1);
            Assert.Equal(100f, video.Properties.X);
            // false applies the new properties at once, without rendering.
            text.Update(new GraphicsText("Other") { Properties = new GraphicsObjectProperties(5, 6, 1, 1, 0.5f) }, false);
            Assert.Equal(0.5f, text.Properties.Opacity);
        }

        [Fact]
        public void MonitorHandsOnTheLatestFrame()
        {
            var monitor = new VideoFrameMonitor(8, 6);
            // A 16 × 12 frame comes out at the monitor's 8 × 6.
            monitor.DisplayFrame(new VideoFrame(16, 12));
            Assert.Equal(new Size(8, 6), monitor.VideoFrames().First().Size);
            using (var picture = Picture(3, 3))
            {
                // A picture handed in directly keeps its own 3 × 3 size.
                monitor.DisplayFrame(picture);
            }
            Assert.Equal(new Size(3, 3), monitor.VideoFrames().First().Size);
        }
    }
}
