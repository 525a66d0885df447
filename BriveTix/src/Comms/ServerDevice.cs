using BriveTix.FrameTypes;
using BriveTix.IO;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace BriveTix.Comms
{
    public class ServerDevice : IODevice
    {
        public Heartbeat ServerInfo;
        [JsonIgnore] public List<TcpClient> OutputClients;
        [JsonIgnore] public List<IOConnection> InputConnections;
        [JsonIgnore] public List<IOConnection> OutputConnections;
        public IOOption ScratchDrive;
        public ServerDevice() : base()
        {
            OutputConnections = new List<IOConnection>();
            InputConnections = new List<IOConnection>();
            OutputClients = new List<TcpClient>();
            this.Name = "Server Device";

            // Four inputs and four outputs; OutputClients[i] is paired with output i through the
            // captured index.
            int connCount = 4;

            for (int i = 0; i < connCount; i++)
            {
                CreateInput(i);
            }

            for (int i = 0; i < connCount; i++)
            {
                OutputClients.Add(new TcpClient());
                CreateOutput(i);
            }

            // The scratch drive will be configurable. It defaults to the system temp folder, but on Linux OSes this is sometimes lost
            // and needs to be reconfigured (especially if the device is monitoring lots of video files.) To ensure that we don't run out of space,
            // we can configure which drive the IO will store scratch data onto.
            ScratchDrive = new IOOption("list", "", this, "list");

            // The empty first entry is list index 0, which means no drive is chosen.
            ScratchDrive.Data.Add("");
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                ScratchDrive.Data.Add(drive.Name);
            }

            // The chosen drive name, or an empty string, is saved under the "Scratch" setting.
            ScratchDrive.OnValueChanged = (IOOption value) =>
            {
                // Change the server's base working directory to which ever folder was selected.
                Settings.SetSetting("Scratch", value.GetValue());
            };

            this.Options.Add("Scratch", ScratchDrive);


            IOOption option = new IOOption("bool", "true", this, "toggle");
            option.OnValueChanged = (IOOption changed) =>
            {
                // A value that does not parse as a bool leaves the setting unchanged.
                if (bool.TryParse(changed.Value, out bool result))
                {
                    Settings.SetSetting("UseHWCompression", result);
                }
            };

            this.Options.Add("HW Compression", option);

            option = new IOOption("bool", "true", this, "toggle");
            option.OnValueChanged = (IOOption changed) =>
            {
                if (bool.TryParse(changed.Value, out bool result))
                {
                    Settings.SetSetting("Compression", result);
                    Settings.EnableCompressionOnRecord = result;
                }
            };
            this.Options.Add("Compress while recording", option);
        }

        public override void Init()
        {
            // ServerInfo must be set before Init runs, or this throws.
            this.Name = ServerInfo.ServerName;
        }

        void CreateInput(int index)
        {
            IOConnection inputConnection = new IOConnection(this, ConnectionType.Collector, typeof(GenericFrame));
            inputConnection.Name = "In " + (index + 1).ToString();
            this.Connections.Add(inputConnection);
            this.InputConnections.Add(inputConnection);
        }

        unsafe void CreateOutput(int index)
        {
            IOConnection connection = new IOConnection(this, ConnectionType.Generator, typeof(GenericFrame));
            connection.Name = "Out " + (index + 1).ToString();
            this.Connections.Add(connection);
            this.OutputConnections.Add(connection);
            connection.OnConnectionChanged = () =>
            {
                // Any earlier link is dropped before reconnecting, so each output has at most one
                // socket, and one whose remote has gone is not reused.
                this.OutputClients[index].Close();
                this.OutputClients[index] = new TcpClient();

                // Only a connection to another ServerDevice opens a TCP link; other targets just
                // leave the client disconnected.
                if (connection.ConnectedTo != null && connection.ConnectedTo.ParentDevice.GetType() == typeof(ServerDevice))
                {
                    ServerDevice remoteDevice = (ServerDevice)connection.ConnectedTo.ParentDevice;
                    if (remoteDevice.ServerInfo != null)
                    {
                        int portIndex;
                        // The remote connection name must look like "In 3"; index 1 of the split
                        // is its 1-based number, so "In 3" uses TCPPorts[2].
                        if (int.TryParse(connection.ConnectedTo.Name.Split(' ')[1], out portIndex))
                        {
                            portIndex = portIndex - 1;
                            // Skips inputs that have no matching port on the remote server.
                            if (portIndex < remoteDevice.ServerInfo.TCPPorts.Count)
                            {
                                // 5242880 bytes is 5 MiB, so large binary payloads can sit in the
                                // socket buffers.
                                this.OutputClients[index].SendBufferSize = 5242880;
                                this.OutputClients[index].ReceiveBufferSize = 5242880;
                                // Connect blocks until the remote answers, or throws if it is
                                // unreachable.
                                this.OutputClients[index].Connect(new IPEndPoint(IPAddress.Parse(remoteDevice.ServerInfo.ipAddress), remoteDevice.ServerInfo.TCPPorts[portIndex]));
                            }
                        }
                    }
                }
            };

            connection.OnFrameArrived = (GenericFrame frame) =>
            {
                // Returns false when this output has no live TCP link.
                if (this.OutputClients[index] != null)
                {
                    TcpClient client = this.OutputClients[index];
                    if (client.Connected)
                    {
                        NetworkStream ns = client.GetStream();

                        // A frame we send over the network is going to have 5 components
                        // 1. Start Flag - 4 bytes (ASCII HCTR)
                        // 2. Client GUID - 16 bytes
                        // 3. Frame Type - Varriable length ASCII string
                        // 4. Serialized Frame - Varriable length BSON data
                        // 5. Binary Data - Varriable length, based on Frame Type. 

                        // Every frame we send, regardless of if has binary data or not, will have this structure
                        // So we can complications arrising from dynamic frames types. We could imagine a system that 
                        // sent a few big frames with larger amounts of data, then a few small frames, them more large frames.
                        // If we didn't know the size of the incoming frame, we could easily get lost and crash the
                        // program trying to read in a huge amount of data as part of the serialized frame. Conversely,
                        // we don't want to send all frames with, for example, 5mb of binary data attached.

                        byte[] serializedFrame = frame.BinarySerialize();
                        MemoryStream headerStream = new MemoryStream();
                        // BinaryWriter puts a 7-bit encoded length before the type name, so the
                        // reader can find where it ends.
                        using (BinaryWriter header = new BinaryWriter(headerStream))
                        {
                            char[] startFlag = new char[4] { 'H', 'C', 'T', 'R' };
                            byte[] clientGuid = this.guid.ToByteArray();
                            uint frameSize = (uint)serializedFrame.Length;
                            // The header holds dataSize, which is always 0, then frameSize and
                            // frame.DataLength, in that order; the reader must read the same
                            // order.
                            uint dataSize = 0;

                            header.Write(startFlag);
                            header.Write(clientGuid);
                            header.Write(frame.GetType().ToString());
                            header.Write(dataSize);
                            header.Write(frameSize);
                            // The payload length comes from DataLength, so DataPtr must point to
                            // at least that many readable bytes.
                            header.Write(frame.DataLength);
                        }

                        byte[] headerBuffer = headerStream.ToArray();

                        ns.Write(headerBuffer, 0, headerBuffer.Length);
                        ns.Write(serializedFrame, 0, serializedFrame.Length);

                        // If this frame has binary data attached, write it.
                        if (frame.DataLength > 0)
                        {
                            // The cast to int means payloads must stay under 2 GB.
                            byte[] dataBuffer = new byte[(int)frame.DataLength];
                            // The managed buffer is pinned so the native copy can write into it.
                            fixed (byte* dArr = dataBuffer)
                            {
                                VideoFrame.memcpyWin((IntPtr)dArr, frame.DataPtr, (UIntPtr)frame.DataLength);
                            }

                            ns.Write(dataBuffer, 0, dataBuffer.Length);
                        }

                        // Don't return until we read and verify a response. This is controlling the pace of our sending stream.
                        byte[] responseBuffer = new byte[2];
                        // Blocks until the peer sends its two-byte reply, which holds back the
                        // next frame; a reply that comes in two parts is read in two.
                        if (ns.Read(responseBuffer, 0, 2) == 1)
                        {
                            ns.Read(responseBuffer, 1, 1);
                        }
                        string response = Encoding.ASCII.GetString(responseBuffer);

                        // The frame counts as sent only when the peer answers "OK".
                        return response == "OK";
                    }
                }
                return false;
            };
        }

        public class HectorClient
        {
            public TcpClient Client;

            /// <summary>
            /// Any open client is closed and replaced, so each HectorClient holds one socket at a
            /// time.
            /// </summary>
            public void Connect(IPEndPoint endPoint)
            {
                if (Client != null)
                {
                    if (Client.Connected)
                    {
                        Client.Close();
                    }
                }

                this.Client = new TcpClient();
                Client.Connect(endPoint);
            }

            public void Send(byte[] data)
            {
                if (Client != null)
                {
                    if (Client.Connected)
                    {

                    }
                }
            }
        }
    }
}
