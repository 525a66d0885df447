using BriveTix.FrameTypes;
using BriveTix.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace HectorTests
{
    /// <summary>
    /// Frames of record-enabled connections are recorded and played back into them.
    /// </summary>
    public class TransportTests
    {
        static VideoFrame Frame(byte shade)
        {
            var frame = new VideoFrame(32, 16);
            var pixels = Enumerable.Repeat(shade, (int)frame.DataLength).ToArray();
            Marshal.Copy(pixels, 0, frame.DataPtr, pixels.Length);
            return frame;
        }

        static byte Shade(GenericFrame frame)
        {
            var pixels = new byte[((VideoFrame)frame).DataLength];
            Marshal.Copy(frame.DataPtr, pixels, 0, pixels.Length);
            // The average is rounded because compressed recording may change single bytes.
            return (byte)Math.Round(pixels.Average(p => p));
        }

        [Theory]
        [InlineData("true")]
        [InlineData("false")]
        public void RecordedFramesArePlayedBackIntoTheirConnection(string compress)
        {
            using (var client = new Client(Servers.A.CommandPort))
            {
                var device = client.Call("addDeviceToRack", "SampleModule.SampleDevice");
                var server = client.Call("getServerDevices").First(d => (string)d["Name"] == "A");
                client.Call("setOption", server.Guid(), "Compress while recording", compress);
                var input = IOConnection.AllConnections[device.Connection("In").Guid()];
                var arrived = new List<GenericFrame>();
                // The original handler is kept so the recorded frames still reach the output.
                var passOn = input.OnFrameArrived;
                input.OnFrameArrived = frame =>
                {
                    // Frames may arrive on server threads, so every access to the list is locked.
                    lock (arrived) arrived.Add(frame);
                    return passOn(frame);
                };

                // The connection must be record-enabled before record mode starts.
                client.Call("toggleRecord", input.guid.ToString());
                client.Call("setTransportMode", "record");
                foreach (byte shade in new byte[] { 40, 120, 200 })
                {
                    input.FrameArrived(Frame(shade));
                    Thread.Sleep(100);
                }
                // Three frames 100 ms apart must move the position to at least 300.
                Assert.True((int)client.Call("getTransportPosition") >= 300);
                client.Call("setTransportMode", "live");
                // Going back to live resets the position to 0.
                Assert.Equal(0, (int)client.Call("getTransportPosition"));
                lock (arrived) arrived.Clear();

                client.Call("setTransportMode", "play");
                // A live frame is dropped while the recording drives the connection.
                input.FrameArrived(Frame(90));
                Servers.Until(() => { lock (arrived) return arrived.Count == 3; });
                // Shades are rounded to the nearest ten, e.g. 119.6 becomes 120, to allow for
                // compression loss.
                Assert.Equal(new byte[] { 40, 120, 200 }, arrived.Select(f => Shade(f)).Select(s => (byte)(Math.Round(s / 10.0) * 10)));

                // Seeking plays from there on.
                client.Call("setTransportMode", "live");
                lock (arrived) arrived.Clear();
                // Frames were recorded near 0, 100 and 200, so only the 200 shade lies after 150.
                client.Call("setTransportPosition", 150);
                client.Call("setTransportMode", "play");
                Servers.Until(() => { lock (arrived) return arrived.Count == 1; });
                // The wait gives any extra frame time to arrive, and Single then fails if one did.
                Thread.Sleep(200);
                Assert.Equal(200, Math.Round(Shade(arrived.Single()) / 10.0) * 10);
                client.Call("setTransportMode", "live");
                client.Call("toggleRecord", input.guid.ToString());
                // The option and record state are restored for other tests that share server A.
                client.Call("setOption", server.Guid(), "Compress while recording", "true");
            }
        }
    }
}
