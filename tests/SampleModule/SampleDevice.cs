using BriveTix.FrameTypes;
using BriveTix.IO;
using System.IO;

namespace SampleModule
{
    /// <summary>
    /// A module for the tests: a float "Level" option, and a video input that passes each frame
    /// on to its output.
    /// </summary>
    public class SampleDevice : IODevice
    {
        public SampleDevice()
        {
            Name = "Sample";
            ShortDescription = "Passes video through";
            Tags.Add("video");
            // The angle brackets in the change note test HTML escaping on the module page.
            Changes.Add("1.0", "First <release>");
            Options.Add("Level", new IOOption("float", "0", this, "slider") { Description = "How much" });
            // An empty path clears FileText; any other path reads the whole file on each change.
            Options.Add("Picture", new IOOption("file", "", this) { OnValueChanged = option => FileText = option.Value == "" ? null : File.ReadAllText(option.Value) });
            var output = new IOConnection(this, ConnectionType.Generator, typeof(VideoFrame)) { Name = "Out", Description = "Video out" };
            var input = new IOConnection(this, ConnectionType.Collector, typeof(VideoFrame)) { Name = "In", Description = "Video in" };
            // The input hands each frame unchanged to the output.
            input.OnFrameArrived = frame =>
            {
                output.FrameArrived(frame);
                return true;
            };
            Connections.Add(input);
            Connections.Add(output);
        }

        public string FileText;

        /// <summary>
        /// Called by name as the "echo" command through the device's web service.
        /// </summary>
        public string echo(string text)
        {
            return Name + ":" + text;
        }
    }
}
