using BriveTix.GraphicsObjects;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace BriveTix.FrameTypes
{
    public class GraphicsObjectFrame : GenericFrame
    {
        /// <summary>
        /// Each graphics object goes through BSON with the frame, with its type name, so the list
        /// elements must be serializable.
        /// </summary>
        [JsonProperty(ItemTypeNameHandling = TypeNameHandling.Auto)]
        public List<GraphicsObject> Objects = new List<GraphicsObject>();
    }
}
