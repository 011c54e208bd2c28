// Part of the stand-in for CmlLib.Core: fetches the files an install needs, checking size and SHA-1.
using System.Security.Cryptography;

namespace CmlLib.Core;

/// <summary>One file to have on disk; Size 0 or Sha1 null mean "not known".</summary>
internal sealed record DownloadFile(string Path, string Url, string? Sha1, long Size);

/// <summary>How far an install has got: the file just finished and the count of files.</summary>
public sealed record InstallProgress(string Name, int Done, int Total);

internal static class Downloader
{
    /// <summary>Downloads the files that are missing or differ; with verifyHashes the SHA-1 of each present file is checked too.</summary>
    public static async Task DownloadAsync(HttpClient http, IEnumerable<DownloadFile> files, Action<InstallProgress>? progress,
        bool verifyHashes, CancellationToken cancellationToken)
    {
        var needed = files.DistinctBy(file => file.Path, StringComparer.OrdinalIgnoreCase)
            .Where(file => !IsValid(file, verifyHashes)).ToList();
        int done = 0;
        await Parallel.ForEachAsync(needed, new ParallelOptions { MaxDegreeOfParallelism = 8, CancellationToken = cancellationToken },
            async (file, token) =>
            {
                await FetchAsync(http, file, token);
                progress?.Invoke(new InstallProgress(Path.GetFileName(file.Path), Interlocked.Increment(ref done), needed.Count));
            });
    }

    public static bool IsValid(DownloadFile file, bool verifyHash)
    {
        var info = new FileInfo(file.Path);
        if (!info.Exists || file.Size > 0 && info.Length != file.Size)
            return false;
        return !verifyHash || file.Sha1 is null || Sha1(file.Path).Equals(file.Sha1, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Downloads one file through a ".part" file, so a broken transfer never looks complete.</summary>
    public static async Task FetchAsync(HttpClient http, DownloadFile file, CancellationToken cancellationToken)
    {
        if (file.Url.Length == 0)
            throw new FileNotFoundException($"缺少文件且没有下载地址：{file.Path}", file.Path);
        Directory.CreateDirectory(Path.GetDirectoryName(file.Path)!);
        string part = file.Path + ".part";
        using (var response = await http.GetAsync(file.Url, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
        {
            response.EnsureSuccessStatusCode();
            await using var target = File.Create(part);
            await response.Content.CopyToAsync(target, cancellationToken);
        }
        if (file.Sha1 is not null && !Sha1(part).Equals(file.Sha1, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(part);
            throw new InvalidDataException($"下载的文件校验失败：{Path.GetFileName(file.Path)}");
        }
        File.Move(part, file.Path, overwrite: true);
    }

    public static string Sha1(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA1.HashData(stream));
    }
}
