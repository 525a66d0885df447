/*
 * Carries one controller event: a note-on or note-off command with device, channel and control
 * IDs, the raw control value and a Normal value.
 */
namespace BriveTix.FrameTypes
{
    public class ControllerFrame : GenericFrame
    {
        public enum CommandType
		{
			/// <summary>
			/// The values are the MIDI status bytes for note on and note off.
			/// </summary>
			NoteOn		= 0x90,
			NoteOff		= 0x80
		}

        public CommandType Command;

        public int DeviceID;
        public int ChannelID;
        public int ControlID;
        public int ControlValue;
        public double Normal;

		public ControllerFrame(CommandType cmdType, int deviceID, int channelID, int controlID, int controlValue, double normal)
		{
			Command = cmdType;
			DeviceID = deviceID;
			ChannelID = channelID;
			ControlID = controlID;
			ControlValue = controlValue;
			Normal = normal;
		}
    }
}
