using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Renrorel.Framework.Drawing.Graphing
{
    /// <summary>
    /// Turns images into base64 text (PNG bytes) and back, so they can be kept in a text column.
    /// </summary>
    public static class ImageUtilities
    {
        public static string ImageToBase64(Image image)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                image.Save(stream, ImageFormat.Png);
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        public static Image ImageFromBase64(string base64)
        {
            // The bitmap is copied so that it no longer needs the stream it was read from.
            using (MemoryStream stream = new MemoryStream(Convert.FromBase64String(base64)))
            using (Image image = Image.FromStream(stream))
                return new Bitmap(image);
        }
    }
}
