/*
 * Produces a resized copy of the image named by File. It is either stretched to exactly Width by
 * Height or, with PreserveAspectRatio, fitted inside that box.
 */
using System;
using System.Drawing;

namespace ImageHelper
{
    public class ImageResize
    {
        public string File { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public bool PreserveAspectRatio { get; set; }

        public Image GetThumbnail()
        {
            using (Image source = Image.FromFile(File))
            {
                double width = Width, height = Height;
                if (PreserveAspectRatio)
                {
                    // Example: a 280x140 source fitted to 140x140 gives scale min(0.5, 1) = 0.5,
                    // so the result is 140x70.
                    double scale = Math.Min(Width / source.Width, Height / source.Height);
                    width = source.Width * scale;
                    height = source.Height * scale;
                }
                return new Bitmap(source, (int)Math.Round(width), (int)Math.Round(height));
            }
        }
    }
}
