/*
 * Pairs an installed mod with its current and latest Modrinth versions, giving a display title and
 * a version-change label.
 */
using System.Collections.Concurrent;

namespace IxmeTia;

// 已安装模组的一条可用更新：当前版本与 Modrinth 上的最新版本。
internal sealed record ModUpdate(LocalMod Mod, ModrinthVersion Current, ModrinthVersion Latest)
{
    /// <summary>
    /// A null or empty mod name falls back to the file name.
    /// </summary>
    public string Title => Mod.Name is { Length: > 0 } name ? name : Mod.FileName;
    public string Change => Current.VersionNumber + " → " + Latest.VersionNumber;
}
