/*
 * Draws a string in a chosen font and color onto a transparent 32-bit bitmap sized to the measured
 * text, then copies its pixels into a VideoFrame used as the background of a GraphicsFrame.
 * Setting Text redraws immediately; changing Font or ForeColor takes effect only on the next Draw.
 */
using BriveTix.FrameTypes;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;



namespace BriveTix.GraphicsObjects
{
    public class GraphicsText : GraphicsObject
    {
        string _text;
        Font _font;
        Color _foreColor = Color.White;

        public string Text
        {
            get { return _text; }
            set
            {
                // Every assignment redraws, even when the text is unchanged.
                _text = value;
                Draw();
            }
        }

        public Font Font 
        { 
            get
            {
                return _font; 
            }
            set 
            { 
                _font = value;
            } 
        }

        public Color ForeColor
        {
            get
            {
                return _foreColor;
            }
            set
            {
                _foreColor = value;
            }
        }

        public GraphicsText(string text)
        {
            Type = "text";
            Font = new Font(FontFamily.GenericSansSerif, 12);
            _text = text;
        }

        public override void Draw()
        {
            Size txtSize = TextRenderer.MeasureText(_text, Font);

            // Empty text measures 0 x 0, so the picture is at least one transparent pixel.
            Bitmap bmp = new Bitmap(Math.Max(txtSize.Width, 1), Math.Max(txtSize.Height, 1), PixelFormat.Format32bppArgb);
            Graphics g = Graphics.FromImage(bmp);
            SolidBrush brush = new SolidBrush(ForeColor);
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            g.DrawString(_text, Font, brush, new Point(0, 0));
            brush.Dispose();
            g.Dispose();

            VideoFrame vFrame = new VideoFrame(bmp.Width, bmp.Height, true);

            var bData = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);

            // With four bytes per pixel each row is width*4 bytes, already a multiple of four, so
            // the locked rows are contiguous and one copy of width*height*4 bytes moves the whole
            // image; 100 x 20 pixels is 8,000 bytes.
            VideoFrame.memcpyWin(vFrame.FramePtr, bData.Scan0, (UIntPtr)(bmp.Width * bmp.Height * 4));

            bmp.UnlockBits(bData);
            bmp.Dispose();

			// The frame is placed at the object's position and carries its own copy of the
			// properties, so later changes to Properties don't reach it until the next Draw.
			var gFrame = new GraphicsFrame(Properties.X, Properties.Y);
            gFrame.Properties = Properties.Clone();
            gFrame.BackgroundImage = vFrame;

            Output = gFrame;
        }
    }
}
