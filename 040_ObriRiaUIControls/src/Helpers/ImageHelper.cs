using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ObriRia.UI.Controls.Helpers
{
    /// <summary>
    /// Renders a control off-screen into a bitmap and writes it out as the chosen file format.
    /// </summary>
    public static class ImageHelper
    {
        /// <summary>
        /// Gets a screenshot of a <see cref="FrameworkElement"/>.
        /// </summary>
        /// <param name="control">The control to copy the image from.</param>
        /// <param name="width">The width in pixels.</param>
        /// <param name="height">The height in pixels.</param>
        /// <param name="dpi">The desired resolution in dots per inch.</param>
        /// <returns>A screenshot of a <see cref="FrameworkElement"/>.</returns>
        public static BitmapSource GetImage(FrameworkElement control, int width, int height, int dpi)
        {
            Viewbox rootvb = new Viewbox();
            // This overwrites the control's own Width and Height and reparents it into a new
            // Viewbox. A control that already has a parent can't be added here.
            control.Width = width;
            control.Height = height;
            rootvb.Child = control;
            rootvb.Measure(new Size(width, height));
            rootvb.Arrange(new Rect(0, 0, width, height));
            rootvb.UpdateLayout();

            // Pixel size scales from the 96 DPI logical unit. For example, 300 px wide at 192 dpi
            // gives a 600-pixel-wide bitmap.
            double renderWidth = (dpi / 96.0) * width;
            double renderHeight = (dpi / 96.0) * height;
            RenderTargetBitmap renderTarget = new RenderTargetBitmap(
                (int)renderWidth, (int)renderHeight, dpi, dpi, PixelFormats.Default);
            renderTarget.Render(rootvb);

            return renderTarget;
        }

        public static void SaveImage(FrameworkElement control, string fileName, string extension,
            int width, int height, int dpi)
        {
            BitmapSource image = GetImage(control, width, height, dpi);
            // FileMode.Create truncates an existing file. An unlisted extension is saved as TIFF.
            using(FileStream stream = new FileStream(fileName, FileMode.Create))
            {
                // Matching ignores case, so ".PNG" is treated the same as ".png".
                switch (extension.ToLower(CultureInfo.InvariantCulture))
                {
                    case ".tif":
                        SaveAsTiff(image, stream);
                        break;
                    case ".tiff":
                    default:
                        SaveAsTiff(image, stream);
                        break;
                    case ".bmp":
                        SaveAsBmp(image, stream);
                        break;
                    case ".gif":
                        SaveAsGif(image, stream);
                        break;
                    case ".jpg":
                    case ".jpeg":
                        SaveAsJpeg(image, stream);
                        break;
                    case ".png":
                        SaveAsPng(image, stream);
                        break;
                    case ".wmp":
                        SaveAsWmp(image, stream);
                        break;
                }
            }
        }


        /// <summary>
        /// Saves a <see cref="BitmapSource"/> to a stream as TIFF.
        /// </summary>
        /// <param name="src">The image to save.</param>
        /// <param name="outputStream">The target stream.</param>
        public static void SaveAsTiff(BitmapSource src, Stream outputStream)
        {
            TiffBitmapEncoder encoder = new TiffBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(src));
            encoder.Save(outputStream);
        }

        /// <summary>
        /// Saves a <see cref="BitmapSource"/> to a stream as bitmap.
        /// </summary>
        /// <param name="src">The image to save.</param>
        /// <param name="outputStream">The target stream.</param>
        public static void SaveAsBmp(BitmapSource src, Stream outputStream)
        {
            BmpBitmapEncoder encoder = new BmpBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(src));
            encoder.Save(outputStream);
        }

        /// <summary>
        /// Saves a <see cref="BitmapSource"/> to a stream as JPEG.
        /// </summary>
        /// <param name="src">The image to save.</param>
        /// <param name="outputStream">The target stream.</param>
        public static void SaveAsJpeg(BitmapSource src, Stream outputStream)
        {
            JpegBitmapEncoder encoder = new JpegBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(src));
            encoder.Save(outputStream);
        }

        /// <summary>
        /// Saves a <see cref="BitmapSource"/> to a stream as Portable Network Graphic.
        /// </summary>
        /// <param name="src">The image to save.</param>
        /// <param name="outputStream">The target stream.</param>
        public static void SaveAsPng(BitmapSource src, Stream outputStream)
        {
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(src));
            encoder.Save(outputStream);
        }

        /// <summary>
        /// Saves a <see cref="BitmapSource"/> to a stream as Graphic Interchange FormaT.
        /// </summary>
        /// <param name="src">The image to save.</param>
        /// <param name="outputStream">The target stream.</param>
        public static void SaveAsGif(BitmapSource src, Stream outputStream)
        {
            GifBitmapEncoder encoder = new GifBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(src));
            encoder.Save(outputStream);
        }

        public static void SaveAsWmp(BitmapSource src, Stream outputStream)
        {
            WmpBitmapEncoder encoder = new WmpBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(src));
            encoder.Save(outputStream);
        }
    }
}
