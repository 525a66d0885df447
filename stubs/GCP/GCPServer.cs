// Replacement for the GCP library's command server (not the original library), written from how
// this project's code calls it. One JSON text per line in each direction over TCP:
//   client -> server  {"path":"/<path>"}                 picks the server of that path on the port
//                     {"command":"name","args":[...]}    calls the handler's public method
//   server -> client  {"command":"name","result":...}    or {"command":"name","error":"..."}
//                     {"command":"name","payload":[...]} pushed by SendMessage
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace GCP
{
    public class GCPServer
    {
        class PortListener
        {
            public TcpListener Listener;
            public List<GCPServer> Servers = new List<GCPServer>();
        }

        static readonly Dictionary<int, PortListener> _ports = new Dictionary<int, PortListener>();

        static readonly JsonSerializerSettings _jsonSettings = new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore };

        readonly string _path;
        readonly int _port;
        readonly object _handler;
        readonly Func<TCPCommand, TCPCommand, bool> _filter;
        readonly List<StreamWriter> _clients = new List<StreamWriter>();
        readonly ConcurrentQueue<TCPCommand> _messages = new ConcurrentQueue<TCPCommand>();
        readonly AutoResetEvent _messageReady = new AutoResetEvent(false);
        bool _open = true;

        public GCPServer(string name, int port, object handler, Func<TCPCommand, TCPCommand, bool> filter, string path)
        {
            _port = port;
            _path = path;
            _handler = handler;
            _filter = filter;

            lock (_ports)
            {
                if (!_ports.TryGetValue(port, out PortListener portListener))
                {
                    portListener = new PortListener { Listener = new TcpListener(IPAddress.Any, port) };
                    portListener.Listener.Start();
                    _ports.Add(port, portListener);
                    new Thread(() => AcceptClients(portListener)) { IsBackground = true }.Start();
                }
                portListener.Servers.Add(this);
            }

            new Thread(SendQueuedMessages) { IsBackground = true }.Start();
        }

        public void SendMessage(TCPCommand command)
        {
            _messages.Enqueue(command);
            _messageReady.Set();
        }

        public void Close()
        {
            _open = false;
            _messageReady.Set();
            lock (_ports)
            {
                if (_ports.TryGetValue(_port, out PortListener portListener))
                {
                    portListener.Servers.Remove(this);
                    if (portListener.Servers.Count == 0)
                    {
                        _ports.Remove(_port);
                        portListener.Listener.Stop();
                    }
                }
            }
            lock (_clients)
            {
                foreach (var client in _clients)
                {
                    client.BaseStream.Close();
                }
                _clients.Clear();
            }
        }

        static void AcceptClients(PortListener portListener)
        {
            try
            {
                while (true)
                {
                    TcpClient client = portListener.Listener.AcceptTcpClient();
                    new Thread(() => ServeClient(portListener, client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        static void ServeClient(PortListener portListener, TcpClient client)
        {
            var stream = client.GetStream();
            var reader = new StreamReader(stream, new UTF8Encoding(false));
            var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
            GCPServer server;
            lock (_ports)
            {
                server = portListener.Servers.FirstOrDefault();
            }
            server?.AddClient(writer);

            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    JObject answer;
                    try
                    {
                        var request = JObject.Parse(line);
                        if (request["path"] != null)
                        {
                            string path = (string)request["path"];
                            lock (_ports)
                            {
                                var found = portListener.Servers.FirstOrDefault(s => s._path == path);
                                if (found == null)
                                {
                                    throw new ArgumentException("No server at path " + path);
                                }
                                server?.RemoveClient(writer);
                                server = found;
                            }
                            server.AddClient(writer);
                            answer = new JObject { ["path"] = path, ["result"] = true };
                        }
                        else
                        {
                            answer = server.Call((string)request["command"], request["args"] as JArray ?? new JArray());
                        }
                    }
                    catch (Exception e)
                    {
                        answer = new JObject { ["error"] = e.Message };
                    }
                    WriteLine(writer, answer.ToString(Formatting.None));
                }
            }
            catch (Exception)
            {
                // The client went away.
            }
            server?.RemoveClient(writer);
            client.Close();
        }

        JObject Call(string command, JArray args)
        {
            var answer = new JObject { ["command"] = command };
            var method = _handler.GetType().GetMethods().FirstOrDefault(m => m.Name == command && m.GetParameters().Length == args.Count);
            if (method == null)
            {
                answer["error"] = "Unknown command " + command + " with " + args.Count + " arguments";
                return answer;
            }
            try
            {
                var parameters = method.GetParameters();
                var values = new object[args.Count];
                for (int i = 0; i < values.Length; i++)
                {
                    values[i] = args[i].ToObject(parameters[i].ParameterType);
                }
                object result = method.Invoke(_handler, values);
                answer["result"] = JToken.Parse(JsonConvert.SerializeObject(result, _jsonSettings));
            }
            catch (Exception e)
            {
                answer["error"] = (e.InnerException ?? e).Message;
            }
            return answer;
        }

        void AddClient(StreamWriter writer)
        {
            lock (_clients)
            {
                _clients.Add(writer);
            }
        }

        void RemoveClient(StreamWriter writer)
        {
            lock (_clients)
            {
                _clients.Remove(writer);
            }
        }

        static void WriteLine(StreamWriter writer, string text)
        {
            lock (writer)
            {
                writer.WriteLine(text);
            }
        }

        void SendQueuedMessages()
        {
            while (_open)
            {
                _messageReady.WaitOne();
                while (_open && _messages.TryDequeue(out TCPCommand message))
                {
                    _messages.TryPeek(out TCPCommand next);
                    if (_filter != null && !_filter(message, next))
                    {
                        continue;
                    }
                    string text;
                    try
                    {
                        text = JsonConvert.SerializeObject(new { command = message.Command, payload = message.Payload }, _jsonSettings);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("GCPServer: " + message.Command + " could not be sent: " + e.Message);
                        continue;
                    }
                    StreamWriter[] clients;
                    lock (_clients)
                    {
                        clients = _clients.ToArray();
                    }
                    foreach (var client in clients)
                    {
                        try
                        {
                            WriteLine(client, text);
                        }
                        catch (Exception)
                        {
                            RemoveClient(client);
                        }
                    }
                }
            }
        }
    }
}
