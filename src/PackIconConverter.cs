/*
 * Converts a bound LocalPack into a 64-pixel-wide pack.png thumbnail for WPF, reading it from the
 * pack folder or from the root of its zip archive. Decoded images are kept in a static cache keyed
 * by path and last-write time, so a pack changed on disk is decoded again. Removed packs, missing
 * icons and the listed I/O and format errors all give null, so the binding shows no image.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace IxmeTia;

/// <summary>
/// 资源包图标（pack.png）：从文件夹或压缩包内读取，按文件时间缓存，绑定时忽略失败。
/// </summary>
internal sealed class PackIconConverter : IValueConverter
{
    private static readonly ConcurrentDictionary<string, BitmapImage> Cache = new();

    public object? Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not LocalPack pack || pack.Removed)
        {
            return null;
        }

        try
        {
            // Appending the write-time ticks means a rewritten file produces a new key instead of
            // returning the old image.
            string key = pack.Path + "@" + File.GetLastWriteTimeUtc(pack.Path).Ticks;
            if (Cache.TryGetValue(key, out BitmapImage? cached))
            {
                return cached;
            }

            BitmapImage? image = pack.IsFolder
                ? LoadFromFile(Path.Combine(pack.Path, "pack.png"))
                : LoadFromZip(pack.Path);
            if (image == null)
            {
                return null;
            }

            Cache[key] = image;
            return image;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or NotSupportedException or FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Only the LocalPack-to-image direction is implemented, so the converter suits one-way
    /// bindings.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }

    private static BitmapImage? LoadFromFile(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes the whole image during EndInit, so no file handle is held afterwards.
        // Freeze lets the shared cached instance be used from any thread.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.DecodePixelWidth = 64;
        image.UriSource = new Uri(path);
        image.EndInit();
        image.Freeze();
        return image;
    }

    private static BitmapImage? LoadFromZip(string zipPath)
    {
        using ZipArchive archive = ZipFile.OpenRead(zipPath);
        // An exact lookup comes first, then a case-insensitive scan of full names. Because full
        // names are compared, the scan still matches only an entry at the archive root.
        ZipArchiveEntry? entry = archive.GetEntry("pack.png")
            ?? archive.Entries.FirstOrDefault(item => item.FullName.Equals("pack.png", StringComparison.OrdinalIgnoreCase));
        // Length is the uncompressed size, so icons over 4 MiB are never read into memory.
        if (entry == null || entry.Length > 4 * 1024 * 1024)
        {
            return null;
        }

        using var stream = new MemoryStream();
        using (Stream source = entry.Open())
        {
            source.CopyTo(stream);
        }

        // The stream is rewound so the decoder reads from the start. The OnLoad option is what
        // allows this stream to be disposed when the method returns.
        stream.Position = 0;

        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.DecodePixelWidth = 64;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }
}
