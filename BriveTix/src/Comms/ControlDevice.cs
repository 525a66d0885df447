/*
 * Gives the program an input that hands controller frames to host code. It has a single collector
 * connection named "In" that accepts ControllerFrame. Each frame arriving there goes to the
 * callback passed at construction.
 */
using BriveTix.FrameTypes;
using BriveTix.IO;
using System;
using System.Windows.Forms;

namespace BriveTix.Comms
{
    public class ControlDevice : IODevice
    {
        public ControlDevice(Action<ControllerFrame> controlCallback)
        {
            this.Name = "Internal Controller";
            IOConnection inputPort = new IOConnection(this, ConnectionType.Collector, typeof(ControllerFrame));
            inputPort.Name = "In";
            this.Connections.Add(inputPort);

            // Route frame arrival.
            inputPort.OnFrameArrived = (GenericFrame frame) =>
            {
                // If a frame of any other type reached this handler, this cast would throw.
                // Returning true reports the frame as handled.
                ControllerFrame controlFrame = (ControllerFrame)frame;
                controlCallback(controlFrame);
                return true;
            };
        }
    }
}
