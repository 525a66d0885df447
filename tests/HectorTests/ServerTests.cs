using BriveTix.FrameTypes;
using BriveTix.IO;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Xunit;

namespace HectorTests
{
    /// <summary>
    /// Modules from the store, and servers finding each other and sending frames to
    /// each other's inputs.
    /// </summary>
    public class ServerTests
    {
        /// <summary>
        /// The full type name is what addDeviceToRack and getDeviceNames use.
        /// </summary>
        const string Sample = "SampleModule.SampleDevice";

        [Fact]
        public void ModulesAreDownloadedFromTheStore()
        {
            var package = new MemoryStream();
            // The archive leaves the stream open and must be disposed before ToArray, because
            // disposing it finishes the zip.
            using (var zip = new ZipArchive(package, ZipArchiveMode.Create, true))
            using (var entry = zip.CreateEntry("SampleModule.dll").Open())
            {
                // The package holds the test module's own assembly.
                var dll = File.ReadAllBytes(typeof(SampleModule.SampleDevice).Assembly.Location);
                entry.Write(dll, 0, dll.Length);
            }
            var store = new HttpListener();
            store.Prefixes.Add("http://127.0.0.1:" + Servers.StorePort + "/");
            store.Start();
            // Background thread, so a listener still waiting in GetContext does not keep the test
            // process alive.
            new Thread(() =>
            {
                while (store.IsListening)
                {
                    var context = store.GetContext();
                    // Only this path is served; any other module name gets 404, so downloading
                    // "Missing" fails.
                    if (context.Request.Url.AbsolutePath == "/SampleModule.hector")
                    {
                        context.Response.OutputStream.Write(package.ToArray(), 0, (int)package.Length);
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                    }
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();

            using (var client = new Client(Servers.B.CommandPort))
            {
                // Order matters: SampleModule must be absent before the download, and a failed
                // download must leave no module behind.
                Assert.False((bool)client.Call("moduleExists", "SampleModule"));
                Assert.False((bool)client.Call("downloadModule", "Missing"));
                Assert.False((bool)client.Call("moduleExists", "Missing"));
                Assert.True((bool)client.Call("downloadModule", "SampleModule"));
                Assert.True((bool)client.Call("moduleExists", "SampleModule"));
                Assert.Contains(Sample, client.Call("getDeviceNames").ToObject<string[]>());
                Assert.Equal("Sample", (string)client.Call("addDeviceToRack", Sample)["Name"]);

                string page = (string)client.Call("getDeviceDescriptionHTML", Sample);
                Assert.Contains("<h1>SampleDevice</h1>", page);
                Assert.Contains("<td>Level</td><td>float</td><td>How much</td>", page);
                Assert.Contains("<td>In</td><td>Collector</td><td>VideoFrame</td><td>Video in</td>", page);
                // The change note's angle brackets must come out HTML-escaped.
                Assert.Contains("<dd>First &lt;release&gt;</dd>", page);
                // No template marker may be left unfilled.
                Assert.DoesNotContain("<%", page);

                store.Stop();
                // With the store stopped, a download reports false instead of throwing, even for a
                // module the store had.
                Assert.False((bool)client.Call("downloadModule", "SampleModule"));
            }
        }

        /// <summary>
        /// Null until this client's server has seen the given server; entries without ServerInfo
        /// are skipped.
        /// </summary>
        static JToken ServerDevice(Client client, HectorService.Main server)
        {
            return client.Call("getServerDevices").FirstOrDefault(d => d["ServerInfo"]?["ServerGuid"]?.ToString() == server.ServerInfo.ServerGuid.ToString());
        }

        [Fact]
        public void ServersFindEachOtherByHeartbeat()
        {
            using (var a = new Client(Servers.A.CommandPort))
            using (var b = new Client(Servers.B.CommandPort))
            {
                // Heartbeats arrive asynchronously, so both directions are polled before anything
                // is asserted.
                Servers.Until(() => ServerDevice(a, Servers.B) != null && ServerDevice(b, Servers.A) != null);
                Assert.Equal("B", (string)ServerDevice(a, Servers.B)["Name"]);
                Assert.Equal("B", (string)a.Call("getServerList")[Servers.B.ServerInfo.ServerGuid.ToString()]["ServerName"]);
                // A's server list holds only other servers, never A itself.
                Assert.Null(a.Call("getServerList")[Servers.A.ServerInfo.ServerGuid.ToString()]);
            }
        }

        [Fact]
        public void FramesCrossTheServerLink()
        {
            using (var a = new Client(Servers.A.CommandPort))
            using (var b = new Client(Servers.B.CommandPort))
            {
                Servers.Until(() => ServerDevice(a, Servers.B) != null);
                var source = a.Call("addDeviceToRack", Sample);
                var localA = ServerDevice(a, Servers.A);
                var localB = ServerDevice(b, Servers.B);
                var target = b.Call("addDeviceToRack", Sample);
                // Route: source Out to A's In 1, then A's Out 1 to In 2 of B as seen from A, so
                // frames leave A over the network.
                Assert.True((bool)a.Call("connect", source.Connection("Out").Guid(), localA.Connection("In 1").Guid()));
                Assert.True((bool)a.Call("connect", localA.Connection("Out 1").Guid(), ServerDevice(a, Servers.B).Connection("In 2").Guid()));

                var frame = new VideoFrame(8, 4);
                // 96 = 8 × 4 × 3, the whole frame at three bytes per pixel, all set to 77.
                Marshal.Copy(Enumerable.Repeat((byte)77, 96).ToArray(), 0, frame.DataPtr, 96);
                IOConnection.AllConnections[source.Connection("Out").Guid()].FrameArrived(frame);
                var inB = IOConnection.AllConnections[localB.Connection("In 2").Guid()];
                Servers.Until(() => inB.CurrentInputFrame != null);
                Assert.True(inB.ExternalSource);

                // Now that In 2 has carried video, it may be connected to a video input.
                Assert.True((bool)b.Call("connect", localB.Connection("In 2").Guid(), target.Connection("In").Guid()));
                // A second frame is sent because the first one arrived before In 2 was connected
                // to the target.
                IOConnection.AllConnections[source.Connection("Out").Guid()].FrameArrived(frame);
                var arrived = IOConnection.AllConnections[target.Connection("In").Guid()];
                Servers.Until(() => arrived.CurrentInputFrame != null);
                var pixels = new byte[96];
                Marshal.Copy(arrived.CurrentInputFrame.DataPtr, pixels, 0, 96);
                Assert.All(pixels, p => Assert.Equal(77, p));
            }
        }

        [Fact]
        public void AnInputAnswersOkToEachFrame()
        {
            var frame = new MetadataFrame();
            frame.Data["scene"] = "two";
            byte[] bson = frame.BinarySerialize();
            using (var tcp = new TcpClient("127.0.0.1", Servers.B.TCPPorts[2]))
            {
                var header = new BinaryWriter(tcp.GetStream());
                // Header: four magic chars, a 16-byte guid, the type name with BinaryWriter's
                // length prefix, three uints whose middle one is the payload length, then the BSON
                // payload.
                header.Write("HCTR".ToCharArray());
                header.Write(Guid.NewGuid().ToByteArray());
                header.Write(typeof(MetadataFrame).ToString());
                header.Write(0u);
                header.Write((uint)bson.Length);
                header.Write(0u);
                header.Write(bson);
                // Each frame must be answered with the two ASCII bytes "OK".
                var answer = new byte[2];
                Assert.Equal(2, tcp.GetStream().Read(answer, 0, 2));
                Assert.Equal("OK", Encoding.ASCII.GetString(answer));
            }
            // Relies on TCPPorts[2] feeding InputConnections[2] of B's server device.
            var input = ((BriveTix.Comms.ServerDevice)Servers.B.HectorSupervisor.ServerDevice).InputConnections[2];
            Assert.Equal("two", ((MetadataFrame)input.CurrentInputFrame).Data["scene"]);
        }
    }
}
