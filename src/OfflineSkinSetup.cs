/*
 * Installs a skin loader mod into a mod-capable game instance and writes its config files, so that
 * a profile name can get an optional local skin plus a remote skin source. InstallAsync checks the
 * name and reads the skin image before it touches any mods. It then either re-enables an installed
 * copy of the mod, or fetches a compatible version and its dependencies from Modrinth, enabling
 * disabled jars or downloading missing ones. Each path that does not throw ends in Configure.
 * IsSkinSize is shared by the full decode in ReadSkin and the header-only check in IsSkinPng.
 */
using System.Buffers.Binary;
using System.IO;
using System.Windows.Media.Imaging;

namespace IxmeTia;

internal static class OfflineSkinSetup
{
    private const string ProjectId = "idMHQ4n2";

    public static async Task InstallAsync(GameInstance instance, string gameDirectory, string profileName, string? skinPath, CancellationToken token)
    {
        if (!instance.SupportsMods) throw new InvalidOperationException("请选择支持 Mod 的 Fabric、Forge 或 NeoForge 实例。");
        // The name later becomes a file name in Configure, so it must be 1 to 64 characters, not
        // "." or "..", and a bare name; for example, "a/b" fails because Path.GetFileName returns
        // "b".
        if (profileName.Length is 0 or > 64 || profileName is "." or ".." || profileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || profileName != Path.GetFileName(profileName))
            throw new InvalidOperationException("当前角色名称无法用于保存本地皮肤。");
        // The image is read before any mod change, so a bad image throws with the mods folder
        // untouched; a null or empty skinPath means no local skin is written.
        byte[]? png = skinPath is { Length: > 0 } ? ReadSkin(skinPath) : null;

        var mods = new LocalMods(gameDirectory);
        var installed = mods.Read(false);
        // An enabled match is preferred; otherwise a disabled copy is taken and re-enabled rather
        // than downloaded again.
        var existing = installed.FirstOrDefault(mod => IsCustomSkinLoader(mod) && mod.Enabled)
                       ?? installed.FirstOrDefault(IsCustomSkinLoader);
        if (existing is not null)
        {
            token.ThrowIfCancellationRequested();
            mods.SetEnabled(existing, true);
            token.ThrowIfCancellationRequested();
            Configure(gameDirectory, profileName, png);
            return;
        }

        var versions = await ModrinthApi.GetVersionsAsync(ProjectId, instance.Version, instance.EffectiveLoader, token);

        // The first release-typed version wins, falling back to the first version of any type; an
        // empty list throws.
        var primary = versions.FirstOrDefault(candidate => candidate.VersionType == "release") ?? versions.FirstOrDefault()
                      ?? throw new InvalidOperationException($"CustomSkinLoader 暂无兼容 {instance.Version} · {instance.EffectiveLoader} 的版本。");
        var downloads = await ModrinthApi.ExpandDependenciesAsync(primary, instance.Version, instance.EffectiveLoader, token);

        Directory.CreateDirectory(mods.ActiveDirectory);
        foreach (var item in downloads)
        {
            token.ThrowIfCancellationRequested();
            // The file name comes from the remote list and is joined to the mods directory, so it
            // must be a bare .jar name with valid characters, and the SHA-1 must be exactly 40 hex
            // digits.
            if (item.Filename != Path.GetFileName(item.Filename) || item.Filename.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                !item.Filename.EndsWith(".jar", StringComparison.OrdinalIgnoreCase) || item.Sha1.Length != 40 ||
                !item.Sha1.All(char.IsAsciiHexDigit))
                throw new InvalidDataException("CustomSkinLoader 下载清单包含无效的 JAR 或校验值。");
            var path = Path.Combine(mods.ActiveDirectory, item.Filename);
            // A file already present in the active directory is skipped as it is.
            if (File.Exists(path)) continue;

            // A disabled mod with the same file name, compared case-insensitively, is re-enabled
            // instead of downloaded.
            var disabled = installed.FirstOrDefault(mod => !mod.Enabled && mod.FileName.Equals(item.Filename, StringComparison.OrdinalIgnoreCase));
            if (disabled is not null)
                mods.SetEnabled(disabled, true);
            else
                await ModrinthApi.DownloadAsync(item, path, token);
        }
        token.ThrowIfCancellationRequested();
        Configure(gameDirectory, profileName, png);
    }

    private static bool IsCustomSkinLoader(LocalMod mod) => string.Equals(mod.Id, "customskinloader", StringComparison.OrdinalIgnoreCase)
                                                                            || mod.FileName.StartsWith("CustomSkinLoader_", StringComparison.OrdinalIgnoreCase);

    private static byte[] ReadSkin(string source)
    {
        using var stream = File.OpenRead(source);
        // The byte limit is checked against the file length before any decoding.
        if (stream.Length > MaxSkinBytes) throw new InvalidDataException("皮肤图片过大。");
        // Only the first frame is used, and re-encoding it turns any format the decoder accepts
        // into PNG bytes.
        var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.None).Frames[0];
        var width = frame.PixelWidth;
        var height = frame.PixelHeight;
        if (!IsSkinSize(width, height))
            throw new InvalidDataException("请选择 64×64、64×32 或等比例的 Minecraft 皮肤图片。");

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(frame);
        using var buffer = new MemoryStream();
        encoder.Save(buffer);
        return buffer.ToArray();
    }

    internal const int MaxSkinBytes = 8 * 1024 * 1024;
    private static ReadOnlySpan<byte> PngSignature => [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>
    /// Width must be a multiple of 64 from 64 to 2048, and height must equal the width or half of
    /// it: 128×64 passes, 96×96 fails because 96 % 64 is 32, and 2048×1024 passes.
    /// </summary>
    internal static bool IsSkinSize(int width, int height)
        => width is >= 64 and <= 2048 && width % 64 == 0 && (height == width || height == width / 2);

    /// <summary>
    /// A PNG (signature, then the IHDR chunk) whose size is a skin's; only the header is read,
    /// nothing is decoded.
    /// </summary>
    internal static bool IsSkinPng(string path)
    {
        // 24 bytes cover the 8-byte signature and the first chunk's length and type, then IHDR's
        // big-endian width at offset 16 and height at 20; a shorter file returns false instead of
        // throwing.
        Span<byte> header = stackalloc byte[24];
        using (var stream = File.OpenRead(path))
        {
            if (stream.Length > MaxSkinBytes || stream.ReadAtLeast(header, header.Length, false) < header.Length) return false;
        }
        return header[..8].SequenceEqual(PngSignature)
               && header[12..16].SequenceEqual("IHDR"u8)
               && IsSkinSize(BinaryPrimitives.ReadInt32BigEndian(header[16..]), BinaryPrimitives.ReadInt32BigEndian(header[20..]));
    }

    private static void Configure(string gameDirectory, string name, byte[]? png)
    {
        var root = Path.Combine(gameDirectory, "CustomSkinLoader");
        var localDirectory = Path.Combine(root, "IxmeTia", "skins");
        Directory.CreateDirectory(localDirectory);

        if (png is not null)
        {
            // The skin is written to a uniquely named temp file and then moved over the target, so
            // an interrupted write leaves the previous skin intact; after a successful move the
            // finally block's delete finds nothing to remove.
            var skin = Path.Combine(localDirectory, name + ".png");
            var partial = skin + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(partial, png);
                File.Move(partial, skin, true);
            }
            finally
            {
                File.Delete(partial);
            }
        }
        var extra = Path.Combine(root, "ExtraList");
        // The remote source file is rewritten on every call; the local entry is written only when
        // a PNG was given, with a pattern matching the IxmeTia/skins/<name>.png layout written
        // above, and is otherwise left as it was.
        LauncherData.Write(Path.Combine(extra, "IxmeTiaSkinSite.json"), new CslSource("方境皮肤站", "CustomSkinAPI", null, null, null, "https://skin.skinsite.example/csl/"));
        if (png is not null)
            LauncherData.Write(Path.Combine(extra, "IxmeTiaLocalSkin.json"), new CslSource("IxmeTia Local Skin", "Legacy", "IxmeTia/skins/{USERNAME}.png", "auto", false, null));
        foreach (var obsolete in new[] { "IxmeTia.json", "IxmeTia.json.broken", "IxmeTiaLocalSkin.json.broken" })
        {
            // Deletion is best-effort: IO and access errors are swallowed so that setup does not
            // fail on leftover files.
            try { File.Delete(Path.Combine(extra, obsolete)); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }

    private sealed record CslSource(string Name, string Type, string? Skin, string? Model, bool? CheckPNG, string? Root);
}
