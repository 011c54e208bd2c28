/*
 * Shows the tail of a log file in a window, with buttons to reload, copy the whole file to the
 * clipboard, reveal it in Explorer and close. LoadLog runs from the constructor and from Refresh
 * and reads at most the last 512 KB. Copying reads the full file but refuses any file over 4 MB.
 * Both reads open the file with read-write sharing, and I/O errors become a one-line message in
 * the status text.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;

namespace IxmeTia;

/// <summary>
/// IxmeTia 的日志查看窗口：显示应用的日志，
/// 并提供复制日志与打开文件位置的功能。
/// </summary>
public partial class LogViewerWindow : Window
{
    #region 常量

    /// <summary>最多显示的字节数（512KB）</summary>
    private const long MaxDisplayBytes = 512 * 1024;

    /// <summary>最多可复制的字节数（4MB）</summary>
    private const long MaxCopyBytes = 4L * 1024 * 1024;
    #endregion 常量

    #region 字段
    
    private readonly string _logPath;
    
    #endregion 字段
    
    #region 构造函数
    
    /// <summary>
    /// LogViewerWindow 构造函数
    /// </summary>
    /// <param name="logPath">日志文件的路径</param>
    internal LogViewerWindow(string logPath)
    {
        _logPath = logPath;
        // InitializeComponent must run before LoadLog, because LoadLog writes to LogText and
        // ViewerStatus.
        this.InitializeComponent();
        LoadLog();
    }
    
    #endregion 构造函数
    
    #region 私有方法
    
    /// <summary>读取并显示日志文件</summary>
    private void LoadLog()
    {
        try
        {
            FileInfo info = new(_logPath);
            if (!info.Exists)
            {
                LogText.Text = "";
                ViewerStatus.Text = "日志文件不存在。";
                return;
            }

            using FileStream stream = new(_logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // For example, a 600 KB file gives start = 614400 − 524288 = 90112, so only the last
            // 512 KB is read. Smaller files start at 0.
            long start = Math.Max(0, info.Length - MaxDisplayBytes);
            stream.Seek(start, SeekOrigin.Begin);
            using StreamReader reader = new(stream, Encoding.UTF8);
            string text = reader.ReadToEnd();

            // Seeking to an arbitrary byte can split a line or a UTF-8 character, and both fall in
            // the first partial line that is dropped here. When the tail holds no newline, the
            // text is kept whole.
            if (start > 0)
            {
                // 跳过开头不完整的一行
                int index = text.IndexOf('\n');
                if (index >= 0)
                {
                    text = text[(index + 1)..];
                }
            }

            LogText.Text = text;
            LogText.ScrollToEnd();
            // text.Length counts characters rather than bytes, so the tail size shown is only
            // approximate for non-ASCII logs.
            ViewerStatus.Text = info.Length <= MaxDisplayBytes
                ? $"{info.Length} 字节 · {_logPath}"
                : $"文件共 {info.Length} 字节，显示末尾约 {text.Length} 字节 · {_logPath}";
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            LogText.Text = "";
            // Only the first line of the exception message is shown, so the status text stays on
            // one line.
            ViewerStatus.Text = "无法读取日志。" + ex.Message.Split(['\r', '\n'])[0];
        }
    }

    private void RefreshClicked(object sender, RoutedEventArgs e)
    {
        LoadLog();
    }

    private void CopyAllClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            FileInfo info = new(_logPath);
            if (!info.Exists)
            {
                ViewerStatus.Text = "日志文件不存在。";
                return;
            }

            if (info.Length > MaxCopyBytes)
            {
                ViewerStatus.Text = "日志超过 4 MB，未复制。请用「打开文件位置」手动处理。";
                return;
            }

            // Shared for writing, as in LoadLog, so the game can keep writing latest.log.
            using FileStream stream = new(_logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using StreamReader reader = new(stream, Encoding.UTF8);
            Clipboard.SetText(reader.ReadToEnd());
            ViewerStatus.Text = "已复制完整日志。";
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            ViewerStatus.Text = "复制失败。" + ex.Message.Split(['\r', '\n'])[0];
        }
    }

    private void OpenFileClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            // The /select switch makes Explorer open the containing folder with the log file
            // highlighted, and the quotes keep paths with spaces intact. Any failure to start it
            // only sets the status text.
            ProcessStartInfo info = new("explorer.exe",
                $"/select,\"{_logPath}\"")
            {
                UseShellExecute = false
            };
            using Process? process = Process.Start(info);
        }
        catch (Exception)
        {
            ViewerStatus.Text = "无法打开文件位置。";
        }
    }

    private void CloseClicked(object sender, RoutedEventArgs e) => Close();
    
    #endregion 私有方法
}
