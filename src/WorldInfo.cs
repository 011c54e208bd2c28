namespace IxmeTia;

/// <summary>
/// One world under saves/. Damaged means level.dat is missing or empty; LastWrite is level.dat's
/// last write (the folder's when level.dat is gone).
/// </summary>
internal sealed record WorldInfo(string Name, string Directory, string Subtitle, bool Damaged, DateTime LastWrite);

/// <summary>世界页列表的一行。</summary>
internal sealed record WorldRow(WorldInfo World);

/// <summary>One zip under world-backups/&lt;world&gt;/; CreatedAt is the zip's last write time.</summary>
internal sealed record WorldBackup(string Path, DateTime CreatedAt, string Size)
{
    public string Label => $"{CreatedAt:yyyy-MM-dd HH:mm:ss} · {Size}";
}
