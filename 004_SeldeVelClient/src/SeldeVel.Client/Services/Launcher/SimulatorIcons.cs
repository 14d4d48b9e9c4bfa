using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SeldeVel.Shared.Setups;

namespace SeldeVel.Client.Services.Launcher
{
    /// <summary>
    /// Iconos oficiales de simulador (branding propio del producto, carpeta Assets/Icons/<c>*.png</c> junto al exe).
    /// Se conservan las iniciales como fallback si falta el PNG o el formato no es valido.
    /// </summary>
    public static class SimulatorIcons
    {
        /// <summary>Ruta relativa a la raiz de la app para un <see cref="CatalogId"/>, o <c>null</c> si no hay icono preparado.</summary>
        public static string? RelativePath(string catalogId) => catalogId switch
        {
            CatalogId.Assetto => "Assets/Icons/ac.png",
            CatalogId.Acc => "Assets/Icons/ac.png",
            CatalogId.IRacing => "Assets/Icons/iracing.png",
            CatalogId.Lmu => "Assets/Icons/lmu.png",
            CatalogId.Ams2 => "Assets/Icons/ams2.png",
            CatalogId.PistaMotorsport => "Assets/Icons/pistamotorsport.png",
            CatalogId.F123 or CatalogId.F124 or CatalogId.F125 => "Assets/Icons/f1.png",
            // "desconocido": intencionadamente sin icono (se muestra el placeholder de iniciales).
            _ => null,
        };

        /// <summary>
        /// Returns null when there is no mapping, no file or an unreadable image, so callers fall
        /// back to initials.
        /// </summary>
        public static ImageSource? Load(string catalogId, bool grayscale)
        {
            var rel = RelativePath(catalogId);
            if (rel is null) return null;

            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, rel);
            if (!File.Exists(path)) return null;

            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(path, UriKind.Absolute);
                // OnLoad reads the file fully at EndInit so the file is not held open. Freeze
                // allows use from other threads.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                bmp.Freeze();
                return grayscale ? ToGrayscale(bmp) : bmp;
            }
            catch
            {
                return null;
            }
        }

        private static ImageSource ToGrayscale(BitmapSource source)
        {
            // Conversion to Bgra32 guarantees 4 bytes per pixel in B, G, R, A order for the loop
            // below.
            BitmapSource src = source.Format == PixelFormats.Bgra32 ? source : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            int stride = src.PixelWidth * 4;
            var pixels = new byte[stride * src.PixelHeight];
            src.CopyPixels(pixels, stride, 0);
            for (int i = 0; i < pixels.Length; i += 4)
            {
                // The weights 77+150+29 sum to 256, so >>8 gives a weighted average that never
                // exceeds 255. Pure red becomes 255*77>>8 = 76. Alpha at i+3 is left unchanged.
                byte y = (byte)((pixels[i + 2] * 77 + pixels[i + 1] * 150 + pixels[i] * 29) >> 8);
                pixels[i] = y;
                pixels[i + 1] = y;
                pixels[i + 2] = y;
            }
            var gray = BitmapSource.Create(src.PixelWidth, src.PixelHeight, src.DpiX, src.DpiY, PixelFormats.Bgra32, null, pixels, stride);
            gray.Freeze();
            return gray;
        }
    }
}
