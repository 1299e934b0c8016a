using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace GI_Subtitles.Views
{
    /// <summary>
    /// Computes the viewbox of the art image from the pane size, the image's
    /// pixel size and the focal point, via HeroArtFrame.Viewbox.
    /// </summary>
    public sealed class HeroArtFrameConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Missing or wrong-typed values become 0, which makes Viewbox return the whole image.
            // The focal point defaults to the centre.
            double areaWidth = values.Length > 0 && values[0] is double w ? w : 0;
            double areaHeight = values.Length > 1 && values[1] is double h ? h : 0;
            // An image that is not a BitmapSource has no pixel size, so the whole image is shown.
            BitmapSource source = values.Length > 2 ? values[2] as BitmapSource : null;
            Point focal = values.Length > 3 && values[3] is Point p ? p : new Point(0.5, 0.5);
            return HeroArtFrame.Viewbox(
                areaWidth,
                areaHeight,
                source?.PixelWidth ?? 0,
                source?.PixelHeight ?? 0,
                focal);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }

    /// <summary>
    /// Crops art to the pane's aspect ratio around a focal point.
    /// </summary>
    public static class HeroArtFrame
    {
        /// <summary>The normalized [0,1] viewbox of the source that fills the
        /// pane: the overflowing axis is cropped around the focal point and
        /// kept inside the image.</summary>
        /// <param name="areaWidth">Pane width in DIPs.</param>
        /// <param name="areaHeight">Pane height in DIPs.</param>
        /// <param name="imageWidth">Source width in pixels.</param>
        /// <param name="imageHeight">Source height in pixels.</param>
        /// <param name="focal">Focal point in [0,1]²; a NaN coordinate → 0.5.</param>
        public static Rect Viewbox(
            double areaWidth,
            double areaHeight,
            double imageWidth,
            double imageHeight,
            Point focal)
        {
            // Any size of zero or less shows the whole image uncropped.
            if (areaWidth <= 0 || areaHeight <= 0 || imageWidth <= 0 || imageHeight <= 0)
            {
                return new Rect(0, 0, 1, 1);
            }

            double areaAspect = areaWidth / areaHeight;
            double imageAspect = imageWidth / imageHeight;
            double focalX = double.IsNaN(focal.X) ? 0.5 : Math.Clamp(focal.X, 0, 1);
            double focalY = double.IsNaN(focal.Y) ? 0.5 : Math.Clamp(focal.Y, 0, 1);

            // Example: a 1600x400 pane (aspect 4) and a 1920x1080 image (1.778) give h = 0.444. A
            // focal y of 0.5 places the window at y = 0.278.
            if (areaAspect >= imageAspect)
            {
                // Pane is wider than the image: keep the full width, window the
                // height around the declared vertical focal.
                double h = imageAspect / areaAspect;
                // The clamp keeps the window inside the image. A focal y of 0.1 would start above
                // 0, so it is pinned to 0.
                return new Rect(0, Math.Clamp(focalY - h / 2, 0, 1 - h), 1, h);
            }

            // Pane is narrower than the image: keep the full height, window the
            // width around the declared horizontal focal.
            double w = areaAspect / imageAspect;
            // Example: a 400x800 pane (0.5) and a square image give w = 0.5. A focal x of 0.9
            // gives 0.65, which is clamped to 0.5.
            return new Rect(Math.Clamp(focalX - w / 2, 0, 1 - w), 0, w, 1);
        }
    }
}
