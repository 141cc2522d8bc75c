using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace QuadaRo.Windows.Controls
{
    public class GreyableImage : Image
    {
        static GreyableImage()
        {
            // Only this type gets the change callback; the default stays true.
            IsEnabledProperty.OverrideMetadata(typeof (GreyableImage),
                new FrameworkPropertyMetadata(true, OnGreyableImageIsEnabledPropertyChanged));
        }

        private static void OnGreyableImageIsEnabledPropertyChanged(DependencyObject source, DependencyPropertyChangedEventArgs args)
        {
            var image = source as GreyableImage;
            var isEnabled = Convert.ToBoolean(args.NewValue);
            if (image == null) return;
            if (!isEnabled)
            {
                // With no Source there is nothing to grey.
                if (image.Source == null) return;
                // Reloads from the text of Source as a URI, so Source must be URI-based.
                // Gray32Float has no alpha channel, so the original bitmap becomes the opacity
                // mask to keep transparent areas.
                var bmp = new BitmapImage(new Uri(image.Source.ToString()));
                image.Source = new FormatConvertedBitmap(bmp, PixelFormats.Gray32Float, null, 0);

                image.OpacityMask = new ImageBrush(bmp);
            }
            else
            {
                // Restores the reloaded original only while Source is still the converted bitmap
                // set when disabled; a Source set meanwhile is kept.
                if (image.Source is FormatConvertedBitmap converted)
                    image.Source = converted.Source;
                image.OpacityMask = null;
            }
        }
    }
}
