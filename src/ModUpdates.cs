using System.Security.Cryptography;

namespace IxmeTia;

/// <summary>
/// Mod 页「检查更新」：按 SHA-1 在 Modrinth 找到已启用 Mod 的当前版本，再取适配实例版本与加载器的最新版本。
/// </summary>
internal static class ModUpdates
{
    public static async Task<ModUpdate[]> CheckAsync(GameInstance instance, string gameDirectory, CancellationToken cancellationToken)
    {
        // Only active mods are checked; disabled and moved-out files are left alone.
        var mods = new LocalMods(gameDirectory).Read(false).Where(mod => mod.Active).ToArray();
        var byHash = new Dictionary<string, LocalMod>(StringComparer.OrdinalIgnoreCase);
        foreach (var mod in mods)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await using var stream = File.OpenRead(mod.Path);
            byHash.TryAdd(Convert.ToHexStringLower(await SHA1.HashDataAsync(stream, cancellationToken)), mod);
        }

        var current = new Dictionary<string, ModrinthVersion>(StringComparer.OrdinalIgnoreCase);
        // The lookup takes at most 100 hashes per request.
        foreach (var chunk in byHash.Keys.Chunk(100))
            foreach (var (hash, version) in await ModrinthApi.GetVersionsByHashesAsync(chunk, cancellationToken))
                current[hash] = version;

        var updates = new List<ModUpdate>();
        // One version query per project, even when several files belong to it.
        var candidates = new Dictionary<string, ModrinthVersion[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var (hash, version) in current)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!byHash.TryGetValue(hash, out var mod) || version.ProjectId is not { Length: > 0 }) continue;
            if (!candidates.TryGetValue(version.ProjectId, out var versions))
                candidates[version.ProjectId] = versions = await ModrinthApi.GetVersionsAsync(
                    version.ProjectId, instance.Version, instance.EffectiveLoader, cancellationToken);
            // Only a version published after the installed one counts, so a file newer than the
            // compatible list is never "updated" backwards.
            var latest = versions.OrderByDescending(item => item.DatePublished).FirstOrDefault();
            if (latest is null || latest.Id == version.Id || latest.DatePublished <= version.DatePublished) continue;
            updates.Add(new ModUpdate(mod, version, latest));
        }
        return [.. updates.OrderBy(update => update.Title, StringComparer.CurrentCultureIgnoreCase)];
    }

    /// <summary>
    /// 下载新版本到暂存文件，校验通过后把旧 jar 移出（可在「已移出」里恢复），再放入新文件。
    /// </summary>
    public static async Task ApplyAsync(GameInstance instance, string gameDirectory, ModUpdate update, CancellationToken cancellationToken)
    {
        var file = update.Latest.Files.FirstOrDefault(item => item.Primary && item.Url.Length > 0)
                   ?? throw new InvalidDataException("新版本没有可下载的文件。");
        var mods = new LocalMods(gameDirectory);
        var modsRoot = Path.GetFullPath(mods.ActiveDirectory);
        var destination = Path.GetFullPath(Path.Combine(modsRoot, file.Filename));
        // The remote file name must land directly in the mods folder.
        if (!string.Equals(Path.GetDirectoryName(destination), modsRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("新版本文件名无效：" + file.Filename);
        var replacesOld = string.Equals(destination, Path.GetFullPath(update.Mod.Path), StringComparison.OrdinalIgnoreCase);
        if (!replacesOld && (File.Exists(destination) || File.Exists(destination + ".disabled")))
            throw new IOException("此目录已存在同名 Mod：" + file.Filename);

        // The staging name ends in neither .jar nor .disabled, so the mod list never shows it.
        var staging = destination + ".ixmetia-update";
        try
        {
            await ModrinthApi.DownloadAsync(new ModrinthDownload(file.Url, file.Filename, file.Hashes?.Sha1 ?? ""),
                staging, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            mods.MoveOut(update.Mod);
            File.Move(staging, destination);
        }
        finally
        {
            try { File.Delete(staging); }
            catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
        }
    }
}
