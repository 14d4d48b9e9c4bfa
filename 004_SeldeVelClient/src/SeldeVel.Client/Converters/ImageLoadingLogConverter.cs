/*
 * Turns a bound string into a loaded bitmap and writes a success or failure line to the console
 * either way. The string becomes an absolute http(s) address, a rooted path kept as given, or a
 * path under the application's base folder. The bitmap is then built from it, and a blank or
 * non-string value, or any load error, yields null.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace SeldeVel.Client.Converters;

public class ImageLoadingLogConverter : IValueConverter
{
    public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not string url || string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        string resolvedPath;
        // Only http and https addresses keep their URI form; any other string goes through the
        // path checks.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            resolvedPath = uri.AbsoluteUri;
        }
        else if (Path.IsPathRooted(url))
        {
            resolvedPath = url;
        }
        else
        {
            // Converts local relative paths to absolute path automatically
            resolvedPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, url.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
        }

        try
        {
            var absoluteUri = new Uri(resolvedPath, UriKind.Absolute);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = absoluteUri;
            // OnLoad caches the decoded image at load time instead of reading the source again
            // when it is drawn.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            
            System.Console.WriteLine($"[SeldeVel SUCCESS] Imagen cargada correctamente: {resolvedPath}");
            return bitmap;
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[SeldeVel ERROR] No se pudo cargar la imagen: {resolvedPath}. Detalle: {ex.Message}");
            return null;
        }
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
