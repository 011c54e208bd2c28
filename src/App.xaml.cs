/*
 * Decides at startup whether the launcher runs in safe mode and whether it uses hardware
 * rendering, then routes unhandled exceptions from background threads and the UI thread into one
 * reporting path. That path always writes the local diagnostic log first. It then reads the saved
 * reporting mode and, unless that mode is "never" or "always", asks the user in a message box. If
 * the answer is yes, it builds a report from hardware info, the selected game instance, the
 * scrubbed stack and the tail of the launcher log, and waits up to 15 seconds for it to send. Each
 * step catches only its expected exception types, so a reporting failure does not replace the
 * original error.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace IxmeTia;

public partial class App : Application
{
    /// <summary>
    /// Set only in the constructor; it is true when the environment variable is exactly "1" or
    /// "true", or an argument is "--safe-mode" or "-safe".
    /// </summary>
    internal static bool SafeMode { get; private set; }
    internal static bool HardwareAcceleration { get; private set; }

    public App()
    {
        string[] startupArguments = System.Environment.GetCommandLineArgs();
        string environmentSafeMode = System.Environment.GetEnvironmentVariable("IXMETIA_SAFE_MODE");
        // The `is` pattern compares case-sensitively, so a value of "TRUE" or "yes" leaves safe
        // mode off unless a matching argument is present.
        SafeMode = environmentSafeMode is "1" or "true" || startupArguments.Any(argument => argument == "--safe-mode" || argument == "-safe");
        string environmentAcceleration = System.Environment.GetEnvironmentVariable("IXMETIA_HW_ACCEL");
        HardwareAcceleration = environmentAcceleration is "1" or "true" || startupArguments.Any(argument => argument == "--hw-accel" || argument == "--hw");
        if (SafeMode) HardwareAcceleration = false; // 安全优先于加速设置。
        // Acceleration needs an explicit opt-in, so by default the whole process renders in
        // software only.
        if (!HardwareAcceleration) RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
        // ExceptionObject may not be an Exception, in which case null is passed and the later `?.`
        // operators fall back to empty or "unknown" text.
        AppDomain.CurrentDomain.UnhandledException += (_, args) => ReportError(args.ExceptionObject as Exception, "后台线程未处理异常");
        // Handled is never set, so the dispatcher exception still propagates after it has been
        // reported.
        DispatcherUnhandledException += (_, args) => ReportError(args.Exception, "界面线程未处理异常");
        LauncherDiagnostics.Write($"启动器启动：OS={System.Environment.OSVersion.VersionString}；64位系统={System.Environment.Is64BitOperatingSystem}；" +
            $".NET={System.Environment.Version}；安全模式={SafeMode}；硬件加速={HardwareAcceleration}");
    }

    /// <summary>未处理异常不再静默吞掉：先写本地诊断日志，再按用户的提示偏好询问是否上报（默认每次询问，支持设置改为永不发送）。</summary>
    private static void ReportError(Exception exception, string source)
    {
        // 本地日志是底线，无论遥测与否都先落盘。
        LauncherDiagnostics.Write($"启动器错误（{source}）", exception);
        try
        {
            // Only "never" and "always" are special cases; any other value, including the "ask"
            // fallback, shows the prompt.
            string mode = ReadErrorReportingMode();
            if (mode == "never") return; // 用户选择永不发送
            bool send = mode == "always";
            if (!send)
            {
                string summary = exception?.Message ?? "";
                // For example, a 500-character message is shown as its first 300 characters
                // followed by an ellipsis.
                if (summary.Length > 300) summary = summary[..300] + "…"; // 防止长异常撑满对话框
                send = MessageBox.Show(
                    "启动器遇到错误：\n" + summary + "\n\n是否发送错误报告帮助我们修复？\n只包含错误信息、堆栈与系统环境，不包含账号、存档或本地文件内容。",
                    "方境 · 错误报告", MessageBoxButton.YesNo, MessageBoxImage.Error) == MessageBoxResult.Yes;
            }
            // The process ends after an unhandled error, so the report is waited for, at most 15
            // seconds; SendErrorReportAsync catches its own expected failures.
            if (send) SendErrorReportAsync(exception, source).Wait(TimeSpan.FromSeconds(15));
        }
        catch (Exception notificationError) when (notificationError is InvalidOperationException or System.Runtime.InteropServices.ExternalException)
        {
            // 本地日志已经保存；没有可询问的界面时只保留诊断记录。
        }
    }

    /// <summary>
    /// Reloads launcher data here rather than reusing the copy read for the reporting mode, and
    /// gives the upload its own 15-second cancellation.
    /// </summary>
    private static async Task SendErrorReportAsync(Exception exception, string source)
    {
        try
        {
            LauncherData data = LauncherData.Load();
            using System.Threading.CancellationTokenSource timeout = new(TimeSpan.FromSeconds(15));
            AppErrorReport report = BuildErrorReport(data, exception, source);
            // Off the UI thread, whose dispatcher is blocked by the wait in ReportError.
            await Task.Run(() => AppFeed.ReportErrorAsync(report, timeout.Token)).ConfigureAwait(false);
        }
        catch (Exception reportError) when (reportError is IOException or HttpRequestException or OperationCanceledException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            // 错误上报是可选诊断，永远不允许它遮蔽原始错误或影响 UI 线程。
        }
    }

    /// <summary>当前启动配置推导的匿名环境与本次异常摘要；只隔离超大堆栈并进行本地脱敏。</summary>
    private static AppErrorReport BuildErrorReport(LauncherData data, Exception exception, string source)
    {
        string cpu = "";
        string gpu = "";
        int ramMb = 0;
        try
        {
            // If the hardware read fails, cpu and gpu stay empty and ramMb stays 0 in the report.
            HardwareInfo hardware = PerformanceProfile.Read();
            cpu = hardware.Cpu;
            ramMb = hardware.RamMb;
            gpu = hardware.GpuText;
        }
        catch (Exception hardwareError) when (hardwareError is System.Security.SecurityException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // 硬件信息读取失败不应阻断错误反馈；堆栈和系统环境仍然可诊断问题。
        }
        // Null when no instance id matches the selection; the name, version and loader fields then
        // become empty strings.
        GameInstance selectedInstance = data.Instances.FirstOrDefault(item => item.Id == data.SelectedInstance);
        const int maxStackCharacters = 30000;
        string stack = Redactor.Scrub(exception?.ToString() ?? "");
        // For example, a 45000-character stack keeps its first 30000 characters plus a truncation
        // marker.
        if (stack.Length > maxStackCharacters) stack = stack[..maxStackCharacters] + "\n…（已截断）";
        string recentLog = Redactor.Scrub(ReadLauncherLogTail());
        // The report id is the first 12 of the 32 hex digits of a new GUID.
        return new AppErrorReport(
            data.InstallationId, "launcher", exception?.Message ?? "unknown", stack, source,
            Guid.NewGuid().ToString("N")[..12], DateTimeOffset.Now,
            $"{System.Environment.OSVersion.VersionString}（Build {System.Environment.OSVersion.Version.Build}，{(System.Environment.Is64BitOperatingSystem ? "64 位" : "32 位")}）",
            HardwareAcceleration ? "Hardware" : "Software",
            System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription,
            System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString(),
            cpu, ramMb, gpu, $"{Thread.CurrentThread.Name ?? "未命名"}（#{System.Environment.CurrentManagedThreadId}）",
            selectedInstance?.Name ?? "", selectedInstance?.Version ?? "",
            selectedInstance == null ? "" : $"{selectedInstance.EffectiveLoader}{(string.IsNullOrEmpty(selectedInstance.LoaderVersion) ? "" : " " + selectedInstance.LoaderVersion)}",
            recentLog, "");
    }

    // 只随错误发送启动器自己的最近 200 行本地诊断，不追溯收集游戏目录、日志或存档。
    private static string ReadLauncherLogTail()
    {
        try
        {
            string logPath = Path.Combine(LauncherData.Root, "launcher-diagnostic.log");
            if (!File.Exists(logPath)) return "";
            // The file is read line by line, but only the last 200 lines are kept.
            string[] lines = File.ReadLines(logPath).TakeLast(200).ToArray();
            string text = string.Join("\n", lines);
            // The trim keeps the end of the text, for example the last 16000 characters of a
            // 20000-character tail, so the newest entries survive.
            return text.Length > 16000 ? text[^16000..] : text;
        }
        catch (Exception logError) when (logError is IOException or UnauthorizedAccessException)
        {
            return "";
        }
    }

    /// <summary>
    /// If the data cannot be read, this returns "ask", which makes ReportError prompt the user.
    /// </summary>
    private static string ReadErrorReportingMode()
    {
        try { return LauncherData.Load().ErrorReporting; }
        catch (Exception modeError) when (modeError is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { return "ask"; }
    }
}
