namespace IxmeTia;

internal sealed record ModpackExportResult(
    string Path,
    ModpackExportFormat Format,
    int RemoteFiles,
    int OverrideFiles,
    string[] Warnings)
{
    /// <summary>
    /// Any format other than Mrpack and CurseForge falls back to the MultiMC label.
    /// </summary>
    public string FormatLabel =>
        Format switch
        {
            ModpackExportFormat.Mrpack => "Modrinth (.mrpack)",
            ModpackExportFormat.CurseForge => "CurseForge (.zip)",
            _ => "MultiMC (.zip)"
        };

    /// <summary>
    /// The total adds both counts, so 3 remote and 5 override files report 8; when RemoteFiles is
    /// zero, the suffix says everything went into overrides.
    /// </summary>
    public string Summary =>
        $"已按 {FormatLabel} 导出：{OverrideFiles + RemoteFiles} 个文件"
        + (RemoteFiles > 0
            ? $"（{RemoteFiles} 个可远程下载，{OverrideFiles} 个打进 overrides）"
            : "（全部内容打进 overrides）");
}
