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
        /// The images folder sits beside the add-in assembly. When the assembly directory is null,
        /// the fallback string is combined instead.
        /// </summary>
        private static string Dir => Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? Resources.Strings.p(), Resources.Strings.gQ());

        public static string SymbolPath => Path.Combine(Dir, Resources.Strings.bMK());

        public static string IconPath => Path.Combine(Dir, Resources.Strings.bMk());

        public static ImageSource LoadImageSource(string aa)
        {
            try
            {
                // A missing file, bad path or decode failure gives null rather than an exception.
                if (!File.Exists(aa))
                    return null;
                BitmapImage ac = new BitmapImage();
                ac.BeginInit();
                // OnLoad reads the whole file at EndInit, so the file is not held open afterwards.
                ac.CacheOption = BitmapCacheOption.OnLoad;
                ac.UriSource = new Uri(aa);
                ac.EndInit();
                // Freezing makes the image read-only and usable from any thread.
                ac.Freeze();
                return ac;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns a square Image with side ab, or null when the file cannot be loaded.
        /// </summary>
        public static Image LoadSizedImage(string aa, double ab)
        {
            ImageSource ac = LoadImageSource(aa);
            if (ac == null)
                return null;
            Image ad = new Image
            {
                Source = ac,
                Width = ab,
                Height = ab,
                Stretch = Stretch.Uniform
            };
            RenderOptions.SetBitmapScalingMode(ad, BitmapScalingMode.HighQuality);
            return ad;
        }
    }
}
