/*
 * Dialog that shows the preflight results for one instance and lets the user apply fixes before
 * deciding whether to launch. The caller supplies two callbacks: check produces the current items
 * and fix applies an item's fix. The constructor, the rescan button and every applied fix all call
 * Refresh, which reruns check and rebinds the list, the summary and the launch button text. The
 * dialog result becomes true only through a launch, confirmed when errors remain, and false
 * through the close handler.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace IxmeTia;

/// <summary>
/// 启动前体检窗口：列出即将遇到的问题，并支持一键修复。
/// </summary>
public partial class PreflightWindow : Window
{
    private readonly Func<PreflightItem[]> _check;
    private readonly Action<PreflightItem> _fix;
    private PreflightItem[] _items = Array.Empty<PreflightItem>();

    internal PreflightWindow(string instanceName, Func<PreflightItem[]> check, Action<PreflightItem> fix)
    {
        InitializeComponent();
        InstanceText.Text = $"· {instanceName}";
        _check = check;
        _fix = fix;
        Refresh();
    }

    internal void Refresh()
    {
        // The snapshot is kept so LaunchClicked counts errors from exactly what the user sees,
        // without rerunning the checks.
        _items = _check().ToArray();
        CheckList.ItemsSource = _items;

        int errors = _items.Count(item => item.Level == PreflightLevel.Error);
        int warnings = _items.Count(item => item.Level == PreflightLevel.Warning);

        // Errors take precedence over warnings when choosing the summary.
        SummaryText.Text = errors > 0
            ? $"发现 {errors} 个必须修复的问题、{warnings} 个建议检查项。修复后点「重新检测」。"
            : warnings > 0
                ? $"未发现阻断问题，有 {warnings} 个建议检查项，可以正常启动。"
                : "一切正常，可以启动游戏。";

        LaunchButton.Content = errors > 0 ? "仍然启动（有风险）" : "启动游戏";
    }

    private void FixClicked(object sender, RoutedEventArgs e)
    {
        // The item is the DataContext of the clicked row element. Items with no fix are ignored,
        // and after a fix the checks rerun so its effect shows immediately.
        if ((sender as FrameworkElement)?.DataContext is not PreflightItem item || item.Fix == PreflightFix.None)
        {
            return;
        }

        _fix(item);
        Refresh();
    }

    private void RescanClicked(object sender, RoutedEventArgs e)
    {
        Refresh();
    }

    private void LaunchClicked(object sender, RoutedEventArgs e)
    {
        int errors = _items.Count(item => item.Level == PreflightLevel.Error);
        // With errors present, launching needs an explicit Yes; any other answer keeps the dialog
        // open.
        if (errors > 0 && MessageBox.Show(
                this,
                $"仍有 {errors} 个必须修复的问题，游戏可能无法正常启动。确定仍然启动吗？",
                "启动体检",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        DialogResult = true;
    }

    private void CloseClicked(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
