/*
 * Holds the shared server and control devices, the heartbeat info and the transport. It supplies
 * the plugin folder through an injected function, which is empty when none is set, and hands out
 * TCP ports from the heartbeat's list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BriveTix.Comms;
using BriveTix.IO;

namespace BriveTix {
    public class Supervisor {
        public ServerDevice ServerDevice;
        public ControlDevice ControlDevice;

        public Heartbeat ServerInfo;

        public IOTransport Transport;

        List<int> _usedPorts;

        Func<string> _getPluginFolder;

        public string GetPluginFolder() {
            if (_getPluginFolder != null) {
                return _getPluginFolder();
            }
            return "";
        }

        public void SetPluginFolderFunc(Func<string> func) {
            _getPluginFolder = func;
        }

        public Supervisor() {
            _usedPorts = new List<int>();
        }

        /// <summary>
        /// Returns the first listed port not yet handed out and marks it used. With ports 5000 and
        /// 5001 and 5000 already taken, it returns 5001, and it returns -1 once all are taken.
        /// </summary>
        public int GetAvailableTCPPort() {
            foreach (var port in ServerInfo.TCPPorts) {
                if (!_usedPorts.Contains(port)) {
                    _usedPorts.Add(port);
                    return port;
                }
            }
            return -1;
        }

        public bool ReleaseTCPPort(int portNum) {
            if (_usedPorts.Contains(portNum)) {
                _usedPorts.Remove(portNum);
                return true;
            }
            return false;
        }
    }
}
