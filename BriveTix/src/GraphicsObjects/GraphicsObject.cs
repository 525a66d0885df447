/*
 * Defines the transform (position, rotation, scale, opacity) shared by drawable objects and the
 * base class that holds it. Update copies another object of the same runtime type onto this one by
 * reflection and, when animating, records start and target transforms; Render blends every
 * transform field between them by a transition position and stamps the result onto Output. Output
 * must exist, built by a subclass's Draw or constructor, before Render runs.
 */
using System;
using System.Reflection;
using BriveTix.FrameTypes;
using Newtonsoft.Json;

namespace BriveTix.GraphicsObjects
{
    public class GraphicsObjectProperties
    {
        public float X;
        public float Y;
        public float Rotation;
        public float ScaleX = 1;
        public float ScaleY = 1;
        public float Opacity = 1;

        public GraphicsObjectProperties()
        {

        }

        public GraphicsObjectProperties(float x, float y, float scale_x, float scale_y, float opacity)
        {
            X = x;
            Y = y;
            ScaleX = scale_x;
            ScaleY = scale_y;
            Opacity = opacity;
        }
        
        public GraphicsObjectProperties Clone()
        {
            // The constructor takes no rotation, so it is copied separately; all fields are
            // floats, so the copy shares nothing with this instance.
            return new GraphicsObjectProperties(X, Y, ScaleX, ScaleY, Opacity)
			{
                Rotation = Rotation,
            };
        }

        public float GetRotationRadians()
        {
            // Degrees to radians: 90 gives about 1.5708.
            return (float)(Rotation * Math.PI / 180.0);
        }
    }

    public abstract class GraphicsObject
    {
				public Guid guid;

				public string Name;
				public string Type;

				[JsonIgnore]
        public GraphicsObjectProperties startProperties;
				[JsonIgnore]
        public GraphicsObject gotoObject;
				[JsonIgnore]
        bool gotoActive = false;

        [JsonIgnore]
		public GraphicsFrame Output;

        [JsonIgnore]
        FieldInfo[] fInfo;

        public GraphicsObjectProperties Properties = new GraphicsObjectProperties();

        public abstract void Draw();

        public GraphicsObject()
        {
            guid = Guid.NewGuid();

            // Render blends every public field of the properties class, so those fields must all
            // be floats, or the cast in Render fails.
            fInfo = Properties.GetType().GetFields();
        }

        [JsonConstructor]
        public GraphicsObject(Guid guid)
        {
            this.guid = guid;

            fInfo = Properties.GetType().GetFields();
        }

        public void Update(GraphicsObject newObject, bool animate)
        {
            // Objects of different runtime types are ignored entirely.
            if (this.GetType() == newObject.GetType())
            {
                var t = newObject.GetType();

                bool isGroup = false;

                if (t == typeof(GraphicsGroup))
                {
                    Console.WriteLine("Group object found..");

                    isGroup = true;
                }

                // Only properties are copied this way, not fields, so public fields such as
                // Properties, Name or Children are not carried over by this loop.
                var pInfo = t.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

                if (animate)
                {
                    gotoObject = newObject;
                    // The target transform is read later from gotoObject.Properties, while this
                    // object's own Properties stay in place to be blended toward it.
                    startProperties = Properties.Clone();
                    gotoActive = true;

                    foreach(var p in pInfo)
                    {
                        p.SetValue(this, p.GetValue(newObject));
                    }
                }
                else
                {
                    // This shares the new object's properties instance rather than copying it.
                    Properties = newObject.Properties;

                    gotoObject = newObject;

                    if (isGroup)
                    {
                        Console.WriteLine("Properties count: " + pInfo.Length);
                    }

                    foreach (var p in pInfo)
                    {
                        if (isGroup)
                        {
                            Console.WriteLine("Setting " + p.Name);
                        }

                        p.SetValue(this, p.GetValue(newObject));
                    }

                    if (isGroup)
                    {
                        // Children is a field, so the property loop skips it; groups take the new
                        // child list here.
                        var newGroup = (GraphicsGroup)newObject;

                        ((GraphicsGroup)this).Children = newGroup.Children;
                    }
                }
            }
        }

        public void Render(double transitionPos)
        {
            if (gotoActive)
            {
                foreach (var field in fInfo)
                {
                    float start_val = (float)field.GetValue(startProperties);

                    // Linear blend: start 100, target 300 and transitionPos 0.25 give 100 + 200 *
                    // 0.25 = 150.
                    float target_val = (float)(((float)field.GetValue(gotoObject.Properties) - start_val) * transitionPos + start_val);

                    field.SetValue(Properties, target_val);
                }
            }

            // Runs with or without an animation, so Output always gets a fresh copy of the current
            // properties.
            Output.Properties = Properties.Clone();
        }
    }
}
