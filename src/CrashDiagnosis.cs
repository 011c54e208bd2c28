/*
 * Maps a game process exit code to a short explanation, and checks the crash-reports folder for a
 * report written at or after a given time.
 */
namespace IxmeTia;

/// <summary>崩溃退出码与报错类型的启发式说明；纯函数，不触碰 UI。</summary>
internal static class CrashDiagnosis
{
    /// <summary>
    /// Codes without an entry, including 0, return null so callers can show nothing; 134 and 137
    /// share one message.
    /// </summary>
    public static string? Explain(int exitCode) => exitCode switch
    {
        0 => null,
        1 => "通常表示游戏或 Mod 加载出错，可查看崩溃报告与日志定位原因。",
        -1 => "游戏进程被强制结束（可能由任务管理器、系统或安全软件终止）。",
        -1073741819 => "进程访问冲突（0xC0000005），常见于显卡驱动问题或屏幕注入程序（如 OBS、游戏加加）。",
        -1073740940 => "进程堆损坏（0xC0000374），可能是显卡驱动或安全软件导致。",
        -1073740791 => "栈溢出（0xC0000409），可能由损坏的 Java 运行时或过旧 Mod 引起。",
        -1073741811 => "参数错误（0xC000000D），常见于损坏的 Java 或与版本不匹配的 Mod。",
        134 or 137 => "游戏进程因内存不足被系统终止，可尝试降低内存分配或关闭占用内存的程序。",
        _ => null,
    };

    /// <summary>判断启动失败时是否产生了新的崩溃报告。</summary>
    public static bool HasRecentCrashReport(string gameDirectory, DateTime since)
    {
        try
        {
            var directory = Path.Combine(gameDirectory, "crash-reports");
            // since is compared with UTC write times, so a local DateTime would shift the cutoff.
            // A missing folder, no *.txt files, or an IO or access error gives false.
            return Directory.Exists(directory)
                && Directory.EnumerateFiles(directory, "*.txt").Any(file => File.GetLastWriteTimeUtc(file) >= since);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
