/*
 * Locates image files in a folder beside the executing assembly and loads them as frozen WPF
 * bitmaps, optionally wrapped in a fixed-size Image control. LoadSizedImage builds on
 * LoadImageSource, and both return null instead of throwing when a file is missing or unreadable.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QUANOVIO.Shared;
namespace App.Failures
{
    internal static class ImageLoader
    {
        /// <summary>
        /// When the assembly location has no directory part, the fallback string is combined with
        /// the folder name instead.
        /// </summary>
        private static string Dir => Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? Resources.Strings.p(), Resources.Strings.gQ());

        public static string SymbolPath => Path.Combine(Dir, Resources.Strings.bMK());

        public static string IconPath => Path.Combine(Dir, Resources.Strings.bMk());

        public static ImageSource LoadImageSource(string path)
        {
            try
            {
                if (!File.Exists(path))
                    return null;
                BitmapImage bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad decodes the whole file during EndInit, so the file is not held open
                // afterwards.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                // Uri needs an absolute path here; a relative one throws, and the catch returns
                // null.
                bitmap.UriSource = new Uri(path);
                bitmap.EndInit();
                // Freezing makes the bitmap read-only and usable from any thread.
                bitmap.Freeze();
                return bitmap;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns a square Image with sides of length side, or null when the file cannot be loaded.
        /// </summary>
        public static Image LoadSizedImage(string path, double side)
        {
            ImageSource image = LoadImageSource(path);
            if (image == null)
                return null;
            Image sized = new Image
            {
                Source = image,
                Width = side,
                Height = side,
                Stretch = Stretch.Uniform
            };
            RenderOptions.SetBitmapScalingMode(sized, BitmapScalingMode.HighQuality);
            return sized;
        }
    }
}
