using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace Garbenia.EAC.Utilities
{
    public static class ImageUtilities
    {
        /// <summary>
        /// Scales the image to width by height; with keepAspect it is scaled to fit inside that
        /// box, keeping its proportions.
        /// </summary>
        public static Image ResizeImage(Image image, int width, int height, bool keepAspect)
        {
            if (keepAspect)
            {
                double scale = System.Math.Min((double)width / image.Width, (double)height / image.Height);
                width = System.Math.Max(1, (int)(image.Width * scale));
                height = System.Math.Max(1, (int)(image.Height * scale));
            }

            Bitmap result = new Bitmap(width, height);
            using (Graphics graphics = Graphics.FromImage(result))
            {
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.DrawImage(image, 0, 0, width, height);
            }
            return result;
        }

        /// <summary>
        /// The image as JPEG bytes.
        /// </summary>
        public static byte[] GetImageAsByteArray(Image image)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                image.Save(stream, ImageFormat.Jpeg);
                return stream.ToArray();
            }
        }
    }
}
