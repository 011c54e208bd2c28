using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace IxmeTia;

/// <summary>
/// 把实例的 <c>iconFile</c>（文件名）解析为图标图片。
/// </summary>
internal sealed class IconSourceConverter : IValueConverter
{
    /// <summary>
    /// Shared across all converter instances; key includes the file's write time, so a replaced
    /// icon gets a new entry while old entries stay cached.
    /// </summary>
    private static readonly ConcurrentDictionary<string, BitmapImage> Cache = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string icon || icon.Length <= 0)
        {
            return null;
        }
        string path = Path.Combine(LauncherData.Root, "instance-icons", icon);
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }
            // Example: same path written at ticks 100 then 200 yields two distinct keys, forcing a
            // fresh decode after the icon file changes.
            string key = path + "@" + File.GetLastWriteTimeUtc(path).Ticks;
            if (Cache.TryGetValue(key, out BitmapImage? cached))
            {
                return cached;
            }
            // 解码为 64 像素宽。
            BitmapImage bitmap = new();
            bitmap.BeginInit();
            // OnLoad reads the file fully during EndInit so the icon file is not held open
            // afterward.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            // Decoding at 64 px wide limits memory; height follows the aspect ratio.
            bitmap.DecodePixelWidth = 64;
            bitmap.UriSource = new Uri(path);
            bitmap.EndInit();
            // Frozen bitmaps can be shared across threads and bindings from the static cache.
            bitmap.Freeze();
            Cache[key] = bitmap;
            return bitmap;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or NotSupportedException or FormatException)
        {
            return null;
        }
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
