/*
 * Carries a server's announcement: its name, command and HTTP ports, send time, a local address
 * and lists of TCP and UDP ports. The constructor fills these from its arguments and the host's
 * DNS entries. toSerializedData and Deserialize round-trip the object through BSON with Json.NET.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using BriveTix.IO;

namespace BriveTix.Comms
{
    public class Heartbeat
    {
        public Guid ServerGuid;
        public string ServerName;
        public string ipAddress;
        public ushort listenPort;
        public ushort httpPort;
        public DateTime TimeSent;
        public List<ushort> TCPPorts;
        public List<ushort> UDPPorts;

        public List<IOConnection> ServerConnections;

        public Heartbeat(string Name, int commandPort, int HTTPPort)
        {
            this.ServerName = Name;
            // In C#'s default unchecked context, port numbers above 65535 wrap, so 70000 becomes
            // 4464.
            this.listenPort = (ushort)commandPort;
            this.httpPort = (ushort)HTTPPort;
            this.TimeSent = DateTime.Now;
            this.TCPPorts = new List<ushort>();
            this.UDPPorts = new List<ushort>();

            // Takes the first host address that is not IPv6 link-local, which may be IPv4 or a
            // global IPv6 address. If there is none, ipAddress stays null.
            foreach (IPAddress ip in Dns.GetHostAddresses(Dns.GetHostName()))
            {
                if (!ip.IsIPv6LinkLocal)
                {
                    this.ipAddress = ip.ToString();
                    break;
                }
            }
        }

        public Byte[] toSerializedData()
        {
            MemoryStream ms = new MemoryStream();
            using (BsonWriter writer = new BsonWriter(ms))
            {
                JsonSerializer serializer = new JsonSerializer();
                serializer.Serialize(writer, this);
            }

            // GetBuffer returns the stream's whole internal array, which can be longer than the
            // bytes written. The BSON document's own length prefix marks where its data ends.
            return ms.GetBuffer();
        }

        public static Heartbeat Deserialize(Byte[] buffer)
        {
            Heartbeat beat = null;
            using (BsonReader reader = new BsonReader(new MemoryStream(buffer)))
            {
                JsonSerializer serializer = new JsonSerializer();
                beat = serializer.Deserialize<Heartbeat>(reader);
            }

            return beat;
        }
    }
}
