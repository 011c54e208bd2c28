/*
 * Holds launcher appearance settings as a record with init-only properties, so the defaults apply
 * to any property an initializer leaves unset, for example overlay on and music off.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxmeTia;

/// <summary>启动器外观设置。</summary>
internal sealed record LauncherAppearance
{
    public bool Overlay { get; init; } = true;
    public bool Music { get; init; } = false;
    public LauncherTitleMode TitleMode { get; init; } = LauncherTitleMode.Default;
    public string TitleText { get; init; } = "";
    public LauncherHomeMode HomeMode { get; init; } = LauncherHomeMode.Preset;
    public string LocalHome { get; init; } = "";
    public string OnlineHome { get; init; } = "";
}
