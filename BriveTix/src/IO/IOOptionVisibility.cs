using BriveTix.FrameTypes;

namespace BriveTix.IO
{
    /// <summary>
    /// IOOptions that are set to visible will be resolved in the main execution loop and displayed to the user
    /// Options that are set to hidden, can be polled and set by the server device class, but will not be displayed to the user.
    /// </summary>
    public enum IOOptionVisibility
    {
        /// <summary>
        /// NeverShown is neither displayed nor counted as hidden; only Visible options appear to
        /// the user.
        /// </summary>
        NeverShown = -1,
        Hidden = 0,
        Visible = 1
    }
}
