// Replacement for the GCP library's TCPCommand (not the original library): a message pushed to
// every client of a GCPServer, written from how this project's code builds it.
using System.Collections.Generic;

namespace GCP
{
    public class TCPCommand
    {
        public string Command;
        public List<object> Payload;

        /// <summary>
        /// The third argument is taken as the callers give it (null) and not used.
        /// </summary>
        public TCPCommand(string command, List<object> payload, object data = null)
        {
            Command = command;
            Payload = payload;
        }
    }
}
