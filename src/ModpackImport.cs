/*
 * Reads modpack archives and applies a Modrinth pack to an instance's game directory. DetectFormat
 * and ReadManifest only open the zip. UpdateAsync moves the work to the thread pool, where
 * ApplyAsync downloads each client file whose SHA-1 differs from the file on disk, then copies
 * override entries out of the archive, reporting one progress step per file. Every pack path
 * passes through Resolve, and the result lists installed mods the pack no longer contains.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace IxmeTia;

/// <summary>
/// 整合包导入：识别格式（Modrinth / MultiMC / CurseForge），读取 .mrpack 清单，
/// 以及用新版 .mrpack 增量更新整合包实例（也可用于首次写入整合包文件）。
/// </summary>
internal static class ModpackImport
{
    const string IndexName = "modrinth.index.json";
    /// <summary>
    /// This is a 16 MiB cap on the manifest's uncompressed size, checked before any parsing.
    /// </summary>
    const long MaxIndexBytes = 16L * 1024 * 1024;
    static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The checks run in a fixed order, so an archive holding both a Modrinth index and a
    /// manifest.json counts as Mrpack. An archive matching none of the three throws.
    /// </summary>
    public static ModpackFormat DetectFormat(string path)
    {
        using var archive = ZipFile.OpenRead(path);
        if (archive.GetEntry(IndexName) is not null) return ModpackFormat.Mrpack;
        if (MultiMcImport.FindRoot(archive) is not null) return ModpackFormat.MultiMc;
        if (archive.GetEntry("manifest.json") is not null) return ModpackFormat.CurseForge;
        throw new InvalidDataException("无法识别的整合包：需要 Modrinth (.mrpack)、MultiMC 或 CurseForge 整合包。");
    }

    /// <summary>Bad JSON and a missing index both surface as InvalidDataException.</summary>
    public static ModpackManifest ReadManifest(string path)
    {
        using var archive = ZipFile.OpenRead(path);
        var entry = archive.GetEntry(IndexName) ?? throw new InvalidDataException("整合包缺少 " + IndexName + "。");
        // entry.Length is the uncompressed size declared in the zip, so an oversized index is
        // refused before it is read.
        if (entry.Length > MaxIndexBytes) throw new InvalidDataException(IndexName + " 过大。");
        ModpackManifest? manifest;
        try
        {
            using var stream = entry.Open();
            manifest = JsonSerializer.Deserialize<ModpackManifest>(stream, Options);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException(IndexName + " 无法解析。", exception);
        }
        if (manifest is null) throw new InvalidDataException(IndexName + " 为空。");
        // Fields left null by missing JSON keys become empty values. Dependencies is rebuilt with
        // a case-insensitive comparer, so ParseLoader finds a key written as Forge or forge.
        return manifest with
        {
            Name = manifest.Name ?? "",
            VersionId = manifest.VersionId ?? "",
            Dependencies = new(manifest.Dependencies ?? [], StringComparer.OrdinalIgnoreCase),
            Files = manifest.Files ?? [],
        };
    }

    /// <summary>清单 dependencies 里的加载器与版本；只有 minecraft 时是原版。</summary>
    public static (LoaderKind Loader, string Version) ParseLoader(Dictionary<string, string> dependencies)
    {
        // Loaders are checked in the order NeoForge, Forge, Fabric and the first one present wins.
        // A map listing both neoforge and forge therefore yields NeoForge.
        if (dependencies.TryGetValue("neoforge", out var neoForge)) return (LoaderKind.NeoForge, neoForge);
        if (dependencies.TryGetValue("forge", out var forge)) return (LoaderKind.Forge, forge);
        if (dependencies.TryGetValue("fabric-loader", out var fabric)) return (LoaderKind.Fabric, fabric);
        if (dependencies.ContainsKey("quilt-loader")) throw new InvalidDataException("暂不支持 Quilt 整合包。");
        return (LoaderKind.None, "");
    }

    /// <summary>
    /// 把 .mrpack 的文件写进实例的游戏目录：校验值相同的文件跳过，其余按清单下载（校验 SHA-1），
    /// 再写入 overrides 与 client-overrides。不在新包里的 Mod 只列出，不删除。
    /// </summary>
    public static Task<ModpackUpdateResult> UpdateAsync(string packPath, GameInstance instance,
        Action<GameProgress> report, CancellationToken cancellationToken)
        => Task.Run(() => ApplyAsync(packPath, Path.GetFullPath(instance.GameDirectory), report, cancellationToken), cancellationToken);

    static async Task<ModpackUpdateResult> ApplyAsync(string packPath, string root,
        Action<GameProgress> report, CancellationToken cancellationToken)
    {
        var manifest = ReadManifest(packPath);
        using var archive = ZipFile.OpenRead(packPath);
        // Files the client does not use are left out.
        var files = manifest.Files.Where(file => file.Env?.GetValueOrDefault("client") != "unsupported").ToArray();
        // client-overrides come after overrides, so they win for the same path.
        var overrides = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var prefix in new[] { "overrides/", "client-overrides/" })
            foreach (var entry in archive.Entries)
            {
                // Backslashes are normalised so entries written with Windows separators still
                // match the prefix. Names ending in / are folders and are skipped.
                var name = entry.FullName.Replace('\\', '/');
                if (name.StartsWith(prefix, StringComparison.Ordinal) && !name.EndsWith('/'))
                    overrides[name[prefix.Length..]] = entry;
            }

        int skipped = 0, downloaded = 0, written = 0;
        // total counts manifest files plus override entries, so done reaches total exactly when
        // both loops finish. For example, 40 files and 10 overrides step done from 1 to 50.
        long done = 0, total = files.Length + overrides.Count;
        var inPack = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var target = Resolve(root, file.Path);
            inPack.Add(target);
            // A file without a SHA-1 gets an empty string, which fails the length test below, so
            // that file is always downloaded.
            var sha1 = file.Hashes?.Sha1 ?? "";
            // A pack mod the user disabled keeps its ".disabled" name when it has not changed.
            var existing = new[] { target, target + ".disabled" }.FirstOrDefault(File.Exists);
            if (existing is not null && sha1.Length > 0 && sha1.Equals(await Sha1Async(File.OpenRead(existing), cancellationToken), StringComparison.OrdinalIgnoreCase))
                skipped++;
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // A changed file is always downloaded to target itself. A .disabled file found
                // above is left where it is.
                await DownloadAsync(file, target, sha1, cancellationToken);
                downloaded++;
            }
            report(new GameProgress(Path.GetFileName(target), ++done, total));
        }

        foreach (var (relative, entry) in overrides)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var target = Resolve(root, relative);
            inPack.Add(target);
            // Lengths are compared first, so a size difference avoids both hash reads. Only
            // equal-length files are hashed, once from disk and once from the archive entry.
            if (File.Exists(target) && new FileInfo(target).Length == entry.Length
                && (await Sha1Async(File.OpenRead(target), cancellationToken)).Equals(await Sha1Async(entry.Open(), cancellationToken)))
                skipped++;
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Written beside the target first, so a broken entry never replaces a good file.
                var staging = target + ".ixmetia-update";
                try
                {
                    await using (var input = entry.Open())
                    await using (var output = new FileStream(staging, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true))
                        await input.CopyToAsync(output, cancellationToken);
                    File.Move(staging, target, overwrite: true);
                }
                finally
                {
                    // After a successful move the staging file is already gone and Delete does
                    // nothing. After a failed copy it removes the partial file. Cleanup errors are
                    // swallowed so the original exception still propagates.
                    try { File.Delete(staging); }
                    catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
                }
                written++;
            }
            report(new GameProgress(Path.GetFileName(target), ++done, total));
        }

        // Disabled mods are compared by their jar name, so "a.jar.disabled" matches "mods/a.jar".
        var notInPack = new LocalMods(root).Read(false)
            .Where(mod => !inPack.Contains(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(mod.Path))!, mod.FileName)))
            .Select(mod => mod.FileName).ToArray();
        return new ModpackUpdateResult(skipped, downloaded, written, notInPack);
    }

    /// <summary>Tries each listed address in turn; ModrinthApi.DownloadAsync checks the host and the SHA-1.</summary>
    static async Task DownloadAsync(ModpackFile file, string target, string sha1, CancellationToken cancellationToken)
    {
        Exception? last = null;
        foreach (var url in file.Downloads ?? [])
        {
            try
            {
                await ModrinthApi.DownloadAsync(new ModrinthDownload(url, Path.GetFileName(target), sha1), target, cancellationToken);
                return;
            }
            catch (Exception exception) when (exception is HttpRequestException or InvalidDataException)
            {
                // Only HTTP and data errors move on to the next address. Cancellation and any
                // other exception leave at once.
                last = exception;
            }
        }
        throw new InvalidDataException("无法下载 " + file.Path + (last is null ? "：清单没有下载地址。" : "：" + last.Message));
    }

    /// <summary>A pack path must stay inside the game directory: no rooted path, no "..".</summary>
    static string Resolve(string root, string relative)
    {
        // GetFullPath collapses .. segments, so a path like mods/../../x resolves outside root and
        // fails the prefix check below.
        var full = Path.GetFullPath(Path.Combine(root, relative));
        // The separator is appended so that a sibling folder such as pack2 does not pass as being
        // inside pack. The comparison ignores case, as Windows paths do.
        if (!full.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("整合包含有无效路径：" + relative);
        return full;
    }

    /// <summary>
    /// Takes ownership of the stream and disposes it. It returns the lowercase hex SHA-1, which the
    /// manifest comparison matches case-insensitively.
    /// </summary>
    static async Task<string> Sha1Async(Stream stream, CancellationToken cancellationToken)
    {
        await using (stream)
            return Convert.ToHexStringLower(await SHA1.HashDataAsync(stream, cancellationToken));
    }
}
