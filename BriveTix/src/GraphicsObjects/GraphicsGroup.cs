/*
 * A container whose Draw draws every child in list order and collects their outputs under one
 * GraphicsFrame carrying a copy of the group's own properties.
 */
using BriveTix.FrameTypes;
using Newtonsoft.Json;
using System.Collections.Generic;


namespace BriveTix.GraphicsObjects
{
    public class GraphicsGroup : GraphicsObject
    {
        /// <summary>
        /// Auto type-name handling records each child's concrete subclass in the JSON, which
        /// deserialization needs because GraphicsObject itself is abstract.
        /// </summary>
        [JsonProperty(ItemTypeNameHandling = TypeNameHandling.Auto)]
        public List<GraphicsObject> Children;

        public GraphicsGroup()
        {
            Type = "group";
            Children = new List<GraphicsObject>();
        }

        public override void Draw()
        {
            GraphicsFrame frame = new GraphicsFrame();

            frame.Properties = Properties.Clone();

            foreach (GraphicsObject child in Children)
            {                
                child.Draw();
                frame.Children.Add(child.Output);
            }

            Output = frame;
        }
    }
}
