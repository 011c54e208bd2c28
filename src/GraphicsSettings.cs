/*
 * Holds two immutable records: a snapshot of graphics options whose numeric codes are turned into
 * display labels, and a plan that pairs a recommended snapshot with a compatibility snapshot plus
 * advice text.
 */
namespace IxmeTia;

/// <summary>
/// 各项画质设置的快照。
/// </summary>
public sealed record GraphicsSettings(
    int RenderDistance,
    int SimulationDistance,
    int MaxFps,
    bool Vsync,
    int GraphicsMode,
    bool SmoothLighting,
    int Particles,
    bool EntityShadows,
    bool RenderClouds,
    string? ShaderPack)
{
    /// <summary>
    /// Codes 0 to 2 get fixed labels; any other code, such as 5, yields "模式 5" with the raw number
    /// embedded.
    /// </summary>
    public string GraphicsModeText => GraphicsMode switch
    {
        0 => "流畅",
        1 => "均衡",
        2 => "高品质",
        _ => $"模式 {GraphicsMode}"
    };

    /// <summary>
    /// Codes 0 to 2 get fixed labels; every other value, including negatives like -1 or large ones
    /// like 7, falls to the last label.
    /// </summary>
    public string ParticlesText => Particles switch
    {
        0 => "全部",
        1 => "较多",
        2 => "较少",
        _ => "最少",
    };
}

/// <summary>
/// 一套画质方案：<see cref="Settings"/> 是建议设置，
/// <see cref="CompatSettings"/> 是兼容路径下的设置，另附相关说明与建议。
/// </summary>
public sealed record GraphicsPlan(
    string TierText,
    string Summary,
    GraphicsSettings Settings,
    string CompatSummary,
    GraphicsSettings CompatSettings,
    string ShaderAdvice,
    string UpscaleAdvice,
    string[] Notes);
