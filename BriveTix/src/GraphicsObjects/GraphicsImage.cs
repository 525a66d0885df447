/*
 * Renders a picture loaded from an http or https URL, or from a local file, as the background of a
 * GraphicsFrame. Setting Path to a new value redraws at once; Draw leaves the previous Output in
 * place when a local file is missing.
 */
using System.Drawing;
using System.Net;
using BriveTix.FrameTypes;
using System.Drawing.Imaging;
using System.IO;

namespace BriveTix.GraphicsObjects
{
    public class GraphicsImage : GraphicsObject
    {
        string _filePath;

        public string Path 
        { 
            get { return _filePath; } 
            set
            {
                // Assigning the same path again skips the reload.
                if(_filePath != value)
                {
                    _filePath = value;
                    Draw();
                }
            }
        }

        public GraphicsImage(string path)
        {
            Type = "image";
            _filePath = path;
        }

        public override void Draw()
        {
            if (_filePath != null)
            {
                Bitmap bmp;

                // Only these two prefixes, matched case-sensitively, are fetched over the network;
                // anything else is treated as a file path.
                if (_filePath.StartsWith("http://") || _filePath.StartsWith("https://"))
                {
                    WebRequest request = WebRequest.Create(_filePath);
                    // A Bitmap may read its stream for as long as it lives, so it is copied before
                    // the response is closed.
                    using (WebResponse response = request.GetResponse())
                    using (Bitmap received = new Bitmap(response.GetResponseStream()))
                    {
                        bmp = new Bitmap(received);
                    }
                }
                else
                {
                    if (File.Exists(_filePath))
                    {
                        bmp = new Bitmap(_filePath);
                    }
                    else
                    {
                        // No Output is produced or replaced here, so an image whose file has never
                        // existed keeps a null Output.
                        return;
                    }
                }

                VideoFrame vFrame = new VideoFrame(bmp);
                // The bitmap is released as soon as the VideoFrame has been built from it.
                bmp.Dispose();

                var gFrame = new GraphicsFrame(Properties.X, Properties.Y);
                gFrame.BackgroundImage = vFrame;
                gFrame.Properties = Properties.Clone();

                Output = gFrame;
            }
        }
    }
}
