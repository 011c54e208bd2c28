/*
 * Drives one mobile export from a dialog. The constructor shows a summary with a jar count. The
 * export handler asks for a save path, runs MobileExport.ExportAsync with the window's
 * cancellation token and shows the current file, then reports the result and opens its folder.
 * Closing the window cancels the token, ending any export in progress.
 */
using System;
using System.Threading;
using System.Windows;

namespace IxmeTia;

/// <summary>
/// 【方境 IxmeTia】手机端整合包导出窗口：选择保存位置 → 后台打包（进度；关闭窗口即取消）→
/// 完成后显示结果并打开所在文件夹。
/// </summary>
public partial class MobileExportWindow : Window
{
    private readonly GameInstance _instance;
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Guards against a second export starting while one is being awaited, since the button handler
    /// is async void and the button could otherwise be re-entered.
    /// </summary>
    private bool _busy;

    internal MobileExportWindow(GameInstance instance)
    {
        InitializeComponent();
        _instance = instance;
        Closed += (_, _) => _lifetime.Cancel();
        var mods = CountJars(System.IO.Path.Combine(instance.GameDirectory, "mods"));
        SummaryText.Text = $"实例：{instance.Name} · {instance.VersionLabel} · {mods} 个 Mod";
        StatusText.Text = "选择保存位置后开始导出。";
    }

    /// <summary>
    /// Counts only top-level *.jar files, returning 0 when the folder is missing or unreadable, so
    /// the summary can differ from the exported modCount.
    /// </summary>
    private static int CountJars(string directory)
    {
        try
        {
            return System.IO.Directory.Exists(directory)
                ? System.IO.Directory.GetFiles(directory, "*.jar").Length
                : 0;
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }

    private async void ExportClicked(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        using var dialog = new System.Windows.Forms.SaveFileDialog
        {
            Title = "导出手机包",
            Filter = "手机导入包 (*.zip)|*.zip",
            FileName = _instance.Name + "-手机包.zip"
        };
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

        _busy = true;
        ExportButton.IsEnabled = false;
        try
        {
            StatusText.Text = "正在打包…";
            var target = dialog.FileName;
            // The progress callback posts the status update through the dispatcher, so it works
            // from whichever thread the export continues on; only the file name is shown, not the
            // count.
            var path = await MobileExport.ExportAsync(
                _instance,
                target,
                IncludePacksCheck.IsChecked == true,
                progress => Dispatcher.BeginInvoke(
                    () => StatusText.Text = "正在打包：" + progress.File),
                _lifetime.Token);
            var size = new System.IO.FileInfo(path).Length;
            StatusText.Text = $"导出完成：{path}（{StorageReport.Size(size)}）。把 zip 传到手机后用 FCL/ZL2 导入即可。";
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    System.IO.Path.GetDirectoryName(path)!) { UseShellExecute = true });
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                // 文件夹打开失败不影响导出结果。
            }
        }
        catch (Exception ex) when (ex is System.IO.IOException
            or UnauthorizedAccessException
            or System.IO.InvalidDataException
            or OperationCanceledException)
        {
            // Cancellation caused by closing the window arrives here as
            // OperationCanceledException, alongside I/O, access and zip data errors.
            StatusText.Text = "导出失败：" + ex.Message;
        }
        finally
        {
            // Runs whether the export succeeded, failed or was cancelled, so the button is always
            // usable again afterwards.
            _busy = false;
            ExportButton.IsEnabled = true;
        }
    }

    private void CloseClicked(object sender, RoutedEventArgs e) => Close();
}
