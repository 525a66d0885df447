/*
 * A named desk holding a list of controls, optionally tied to a GCP server that is told about each
 * added control.
 */
using BriveTix.IO;
using System.Collections.Generic;

namespace BriveTix.UI {
    public class DeskView {

        GCP.GCPServer _gcpServer;

        public string Name;

        public List<Control> Controls;

        public DeskView(string deskName) {
            Controls = new List<Control>();
            this.Name = deskName;
        }

        public void SetGCPServer(GCP.GCPServer gServer) {
            _gcpServer = gServer;
        }

        public bool AddControl(Control newControl) {
            foreach (var control in Controls) {
                // Compares references, so the same instance is refused while an equal copy is
                // accepted; nothing is sent when no server has been set.
                if (control == newControl) {
                    return false;
                }
            }
            Controls.Add(newControl);

            if (_gcpServer != null) {
                _gcpServer.SendMessage(new GCP.TCPCommand("ControlAddedToDesk", new List<object> { newControl }));
            }

            return true;
        }
    }
}
