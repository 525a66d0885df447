using HectorService;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HectorTests
{
    /// <summary>
    /// A command server client as a web client talks to it: one JSON text per line.
    /// </summary>
    class Client : IDisposable
    {
        TcpClient _tcp;
        StreamReader _reader;
        StreamWriter _writer;
        /// <summary>
        /// The two lists run in step: the same index is one pushed message.
        /// </summary>
        List<JArray> _pushed = new List<JArray>();
        List<string> _pushedCommands = new List<string>();

        public Client(int port, string path = null)
        {
            // A message that never comes fails the read after 20 seconds instead of hanging the
            // run.
            _tcp = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 20000 };
            _reader = new StreamReader(_tcp.GetStream());
            _writer = new StreamWriter(_tcp.GetStream()) { AutoFlush = true };
            if (path != null)
            {
                // An optional first line names a path, which the server must accept before any
                // command.
                _writer.WriteLine(JsonConvert.SerializeObject(new { path }));
                Assert.True((bool)Read()["result"]);
            }
        }

        JObject Read()
        {
            return JObject.Parse(_reader.ReadLine());
        }

        /// <summary>
        /// The whole answer to a command; pushed messages read on the way are passed over.
        /// </summary>
        public JObject Answer(string command, params object[] args)
        {
            _writer.WriteLine(JsonConvert.SerializeObject(new { command, args }));
            while (true)
            {
                var line = Read();
                // Lines with a payload are pushed messages. The first line without one is the
                // answer.
                if (line["payload"] == null)
                {
                    return line;
                }
                _pushedCommands.Add((string)line["command"]);
                _pushed.Add((JArray)line["payload"]);
            }
        }

        public JToken Call(string command, params object[] args)
        {
            var answer = Answer(command, args);
            // A failed command fails the test with the server's error text.
            Assert.True(answer["error"] == null, (string)answer["error"]);
            return answer["result"];
        }

        /// <summary>
        /// The payload of the next pushed message of that command that matches.
        /// </summary>
        public JArray WaitFor(string command, Func<JArray, bool> match = null)
        {
            // Queued messages are searched first, in arrival order, and removed when taken, so
            // each is returned once.
            for (int i = 0; i < _pushed.Count; i++)
            {
                if (_pushedCommands[i] == command && (match == null || match(_pushed[i])))
                {
                    var found = _pushed[i];
                    _pushed.RemoveAt(i);
                    _pushedCommands.RemoveAt(i);
                    return found;
                }
            }
            // Non-matching lines read here are dropped, not queued, so a later WaitFor cannot find
            // them.
            while (true)
            {
                var line = Read();
                if ((string)line["command"] == command && line["payload"] != null && (match == null || match((JArray)line["payload"])))
                {
                    return (JArray)line["payload"];
                }
            }
        }

        public void Dispose()
        {
            _tcp.Close();
        }
    }

    /// <summary>
    /// Two servers started as the programs start them, in the background, on their own ports:
    /// A with the sample module in its plugin folder, B with none.
    /// </summary>
    static class Servers
    {
        public const int StorePort = 18080;
        /// <summary>
        /// Started once when Servers is first used and shared by every test. Tests do not run in
        /// parallel.
        /// </summary>
        public static readonly Main A = Start("A", 0, true);
        public static readonly Main B = Start("B", 10, false);

        static Main Start(string name, int offset, bool withModule)
        {
            // A fresh plugin folder per run, so no module from an earlier run is loaded.
            string plugins = Path.Combine(Path.GetTempPath(), "hector-plugins-" + name + "-" + System.Guid.NewGuid());
            if (withModule)
            {
                Directory.CreateDirectory(Path.Combine(plugins, "SampleModule"));
                // The sample module's own assembly, placed in its own folder under the plugins.
                File.Copy(typeof(SampleModule.SampleDevice).Assembly.Location, Path.Combine(plugins, "SampleModule", "SampleModule.dll"));
            }
            // A takes 18001 for commands and 18002 to 18005. B, offset by 10, takes 18011 and
            // 18012 to 18015. Both share heartbeat port 18099.
            var main = new Main
            {
                ServerName = name,
                CommandPort = 18001 + offset,
                TCPPorts = Enumerable.Range(18002 + offset, 4).Select(p => (ushort)p).ToList(),
                PluginFolder = plugins,
                ModuleStore = "http://127.0.0.1:" + StorePort,
                HeartbeatPort = 18099,
            };
            main.Start(true);
            return main;
        }

        public static string Guid(this JToken token)
        {
            return (string)token["guid"];
        }

        public static JToken Connection(this JToken device, string name)
        {
            return device["Connections"].First(c => (string)c["Name"] == name);
        }

        public static void Until(Func<bool> condition, int seconds = 10)
        {
            // Polls every 20 milliseconds and fails once the seconds run out.
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(20);
            }
        }
    }
}
