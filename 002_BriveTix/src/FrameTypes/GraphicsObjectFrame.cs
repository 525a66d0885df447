using BriveTix.GraphicsObjects;
using System.Collections.Generic;

namespace BriveTix.FrameTypes
{
    public class GraphicsObjectFrame : GenericFrame
    {
        /// <summary>
        /// Each graphics object goes through BSON with the frame, so the list elements must be
        /// serializable.
        /// </summary>
        public List<GraphicsObject> Objects = new List<GraphicsObject>();
    }
}
