namespace IxmeTia;

/// <summary>下载 / 启动过程的一次进度更新。</summary>
internal sealed record GameProgress(string File, long Done, long Total);
