/*
 * Describes one game instance as a record whose plain properties are serialized, while the
 * JsonIgnore properties are computed from them for display and install checks. The effective
 * loader folds the Fabric flag into Loader, and the labels, the mod support check and the install
 * check build on it. The game directory falls back to a folder under the launcher root named by
 * the Id in N format.
 */
using System.IO;
using System.Text.Json.Serialization;

namespace IxmeTia;

internal sealed record GameInstance
{
    public required Guid Id { get; init; }
    public required string Name { get; set; }
    public required string Version { get; init; }
    public string VersionType { get; init; } = "release";
    public bool Fabric { get; init; }
    public LoaderKind Loader { get; init; }
    public string LoaderVersion { get; init; } = "";
    public string OptiFineInstaller { get; init; } = "";
    public int MemoryMb { get; set; } = 4096;
    public string JavaPath { get; set; } = "";
    public string JvmArguments { get; set; } = "";
    public string InstalledVersion { get; set; } = "";
    public DateTimeOffset? LastPlayed { get; set; }
    public long PlayMinutes { get; set; }
    public string Group { get; set; } = "";
    public string Icon { get; set; } = "";
    public string GameDirectoryOverride { get; init; } = "";

    [JsonIgnore] public string GroupLabel => string.IsNullOrWhiteSpace(Group) ? "未分组" : Group;
    [JsonIgnore] public string LoaderGroupLabel => EffectiveLoader == LoaderKind.None ? "原版" : EffectiveLoader.ToString();
    [JsonIgnore] public string GameDirectory => !string.IsNullOrWhiteSpace(GameDirectoryOverride)
        ? GameDirectoryOverride
        : Path.Combine(LauncherData.Root, "instances", Id.ToString("N"));

    /// <summary>
    /// A None loader with Fabric set counts as Fabric; any other Loader value wins whatever Fabric
    /// says.
    /// </summary>
    [JsonIgnore]
    public LoaderKind EffectiveLoader => Loader == LoaderKind.None && Fabric ? LoaderKind.Fabric : Loader;

    [JsonIgnore]
    public bool SupportsMods => EffectiveLoader is LoaderKind.Fabric or LoaderKind.Forge or LoaderKind.NeoForge or LoaderKind.OptiFine;

    [JsonIgnore]
    public string VersionLabel => $"{Version}  ·  {(EffectiveLoader == LoaderKind.None ? "原版" : EffectiveLoader.ToString())}{(string.IsNullOrEmpty(LoaderVersion) ? "" : " " + LoaderVersion)}";

    [JsonIgnore]
    public string ListSubtitle => VersionLabel + (LastPlayed is null ? "" : $"  ·  上次 {LastPlayed.Value.LocalDateTime:MM-dd HH:mm}");

    [JsonIgnore]
    public string PickerLabel => $"{Name}  ·  {VersionLabel}";

    /// <summary>
    /// The installed version's json must exist, and for a loaderless instance whose installed id
    /// equals Version the jar must exist too; e.g. Version 1.20.1 installed as 1.20.1 with no
    /// loader checks versions/1.20.1/1.20.1.json and versions/1.20.1/1.20.1.jar.
    /// </summary>
    [JsonIgnore]
    public bool IsInstalled => InstalledVersion is { } v
        && File.Exists(Path.Combine(GameDirectory, "versions", v, v + ".json"))
        && (EffectiveLoader != LoaderKind.None || v != Version || File.Exists(Path.Combine(GameDirectory, "versions", Version, Version + ".jar")));

    [JsonIgnore]
    public string StatusLabel => IsInstalled ? "已安装" : "待安装";
}
