namespace IxmeTia;

internal sealed record DetectedJava(string Path, int? Major);

/// <param name="Is64Bit"><b>仅当</b><see cref="BitWidthKnown"/> 为真时有意义。
/// 没拆出位数时为 false，表示「不知道」，而不是「是 32 位」。</param>
internal sealed record JavaRuntimeInfo(
    string Path,
    int Major,
    bool Is64Bit,
    string VersionText)
{
    /// <summary>是否确切拆出了位数。false 不等于「是 32 位」，而是「说不出」。</summary>
    public bool BitWidthKnown { get; init; }

    /// <summary>
    /// False both for 64-bit runtimes and when the bit width is unknown.
    /// </summary>
    public bool Is32Bit => BitWidthKnown && !Is64Bit;
}
