using System;
using System.IO;
using System.Windows.Media.Imaging;

namespace NorleRio
{
    /// <summary>
    /// Loads pictures from the Assets folder beside the executable. A missing or unreadable file
    /// gives null, so callers show their own fallback.
    /// </summary>
    public static class AssetLoader
    {
        private static readonly string AssetDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets");

        /// <summary>
        /// An absolute path is used as it is. decodeWidth above 0 decodes the picture at that pixel
        /// width to save memory; 0 keeps the full size.
        /// </summary>
        public static BitmapImage LoadImage(string relPath, int decodeWidth)
        {
            string path = ResolvePath(relPath);
            if (path == null) return null;
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(path, UriKind.Absolute);
                // OnLoad reads the whole file now, so the file is not kept locked.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                if (decodeWidth > 0) bmp.DecodePixelWidth = decodeWidth;
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            }
            catch { return null; }
        }

        /// <summary>The window icon; null when the file is missing.</summary>
        public static BitmapFrame LoadIconFrame(string relPath)
        {
            string path = ResolvePath(relPath);
            if (path == null) return null;
            try
            {
                var frame = BitmapFrame.Create(new Uri(path, UriKind.Absolute), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                frame.Freeze();
                return frame;
            }
            catch { return null; }
        }

        private static string ResolvePath(string relPath)
        {
            if (string.IsNullOrWhiteSpace(relPath)) return null;
            string path = Path.Combine(AssetDir, relPath.Replace('/', Path.DirectorySeparatorChar));
            return File.Exists(path) ? path : null;
        }
    }
}
