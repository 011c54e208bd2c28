/*
 * Shows a provenance audit of one instance's game directory. The constructor starts a scan at once
 * and Refresh can start another; each scan runs FileProvenance.AnalyzeAsync off the UI thread and
 * stores the report in _report. ApplyFilter then copies report rows into the bound Rows
 * collection, optionally only unknown ones. Closing the window cancels _lifetime, which ends a
 * running scan quietly.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace IxmeTia;

/// <summary>文件来源体检.</summary>
public partial class FileProvenanceWindow : Window
{
    private readonly string _gameDirectory;
    /// <summary>
    /// Cancelled on Closed; its token goes to both Task.Run and the analysis, so a scan stops with
    /// the window.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Held true for the whole of ScanAsync, so a Refresh click mid-scan returns at once instead of
    /// starting a second analysis.
    /// </summary>
    private bool _busy;
    private ProvenanceReport? _report;

    public ObservableCollection<ProvenanceRow> Rows { get; } = [];

    internal FileProvenanceWindow(string instanceName, string gameDirectory)
    {
        InitializeComponent();
        _gameDirectory = gameDirectory;
        InstanceNameText.Text = "· " + instanceName;
        RowList.ItemsSource = Rows;
        Closed += (_, _) => _lifetime.Cancel();
        // Fire-and-forget: ScanAsync reports the failures it catches in StatusText.
        _ = ScanAsync();
    }

    private async Task ScanAsync()
    {
        if (_busy) return;
        _busy = true;
        RefreshButton.IsEnabled = false;
        StatusText.Text = "正在计算文件哈希并核验来源…";
        try
        {
            // The await resumes on the dispatcher, so the lines below may touch controls and Rows.
            _report = await Task.Run(() => FileProvenance.AnalyzeAsync(_gameDirectory, _lifetime.Token), _lifetime.Token);
            // Rows changes only after a successful scan; if one fails, the previous report and
            // list stay shown.
            ApplyFilter();
            SummaryText.Text = _report.Summary + (_report.VersionNote.Length > 0 ? " " + _report.VersionNote : "");
            CopyButton.IsEnabled = _report.Rows.Length > 0;
            StatusText.Text = _report.UnknownCount == 0
                ? "所有文件都能核验来源，可以放心使用。"
                : "未知来源的文件建议从官方渠道重新获取（见每行指引）。";
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            StatusText.Text = "体检失败：" + exception.Message;
        }
        finally
        {
            _busy = false;
            RefreshButton.IsEnabled = true;
        }
    }

    private void ApplyFilter()
    {
        Rows.Clear();
        if (_report is null) return;
        // Re-filters the stored report on each toggle; no rescan happens.
        var onlyUnknown = OnlyUnknownCheckBox.IsChecked == true;
        foreach (var row in _report.Rows)
            if (!onlyUnknown || row.Kind == ProvenanceKind.Unknown)
                Rows.Add(new ProvenanceRow(row));
    }

    private void FilterChanged(object sender, RoutedEventArgs e) => ApplyFilter();

    private void RefreshClicked(object sender, RoutedEventArgs e) => _ = ScanAsync();

    private void OpenProjectClicked(object sender, RoutedEventArgs e)
    {
        // The button lives in a row template, so its DataContext is its ProvenanceRow; rows with
        // an empty URL, such as unknown files, are ignored.
        if (sender is not FrameworkElement { DataContext: ProvenanceRow row } || row.Row.ProjectUrl.Length == 0) return;
        try { Process.Start(new ProcessStartInfo { FileName = row.Row.ProjectUrl, UseShellExecute = true }); }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        { StatusText.Text = "打开链接失败：" + exception.Message; }
    }

    private void OpenFolderClicked(object sender, RoutedEventArgs e)
    {
        try { Process.Start(new ProcessStartInfo { FileName = _gameDirectory, UseShellExecute = true }); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                          or System.ComponentModel.Win32Exception)
        { StatusText.Text = "打开目录失败：" + exception.Message; }
    }

    private void CopyClicked(object sender, RoutedEventArgs e)
    {
        if (_report is null) return;
        try
        {
            Clipboard.SetText(FileProvenance.Describe(_report));
            StatusText.Text = "体检报告已复制到剪贴板。";
        }
        catch (Exception exception) when (exception is System.Runtime.InteropServices.ExternalException)
        {
            // Clipboard access can throw while another process holds the clipboard; the report is
            // kept, so retrying works.
            StatusText.Text = "复制失败，请重试。";
        }
    }

    private void CloseClicked(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Binding wrapper over one report row; the link button is hidden without a URL.
    /// </summary>
    public sealed class ProvenanceRow(FileProvenanceRow row)
    {
        public FileProvenanceRow Row { get; } = row;
        public string KindText => Row.KindText;
        public string FileName => Row.FileName;
        public string MetaText => $"{Row.Folder} · {Row.SizeText} · {Row.HashText}";
        public string Note => Row.Note;
        public bool IsUnknown => Row.IsUnknown;
        public Visibility LinkVisibility => Row.ProjectUrl.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        public string LinkText => Row.Kind == ProvenanceKind.Mojang ? "官网" : "打开项目页";
    }
}
