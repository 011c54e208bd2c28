/*
 * Lists one instance's local snapshots and lets the player create, restore or delete them. Create
 * and restore run on a worker thread with the window's lifetime token. Both are refused while the
 * game is running and share the _busy flag, so only one of them runs at a time. Delete runs
 * synchronously and does not check _busy. Each action reports its outcome in StatusText, and
 * closing the window cancels the token.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace IxmeTia;

public partial class SnapshotsWindow : Window
{
    private readonly GameInstance _instance;
    private readonly Func<bool> _gameRunning;
    /// <summary>
    /// Cancelled by the Closed handler; a create or restore in progress then ends in
    /// OperationCanceledException, which the handlers swallow.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Create and restore set this before awaiting and clear it in finally, so another click during
    /// work returns early; only create also disables its button.
    /// </summary>
    private bool _busy;

    internal SnapshotsWindow(GameInstance instance, Func<bool> gameRunning)
    {
        InitializeComponent();
        _instance = instance;
        _gameRunning = gameRunning;
        InstanceNameText.Text = "· " + instance.Name;
        LoadLocal();
        Closed += (_, _) => _lifetime.Cancel();
    }

    private string GameDirectory => _instance.GameDirectory;

    private void LoadLocal()
    {
        var snapshots = InstanceSnapshots.List(GameDirectory);
        LocalSnapshotList.ItemsSource = snapshots.Select(snapshot => new SnapshotRow(snapshot)).ToArray();
        LocalEmptyText.Visibility = snapshots.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RefreshClicked(object sender, RoutedEventArgs e)
    {
        LoadLocal();
        StatusText.Text = "已刷新。";
    }

    private async void CreateSnapshotClicked(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }
        if (_gameRunning())
        {
            StatusText.Text = "请先退出游戏，再创建快照。";
            return;
        }

        _busy = true;
        CreateSnapshotButton.IsEnabled = false;
        try
        {
            StatusText.Text = "正在创建快照…";
            // Progress reports are discarded. The token goes to Task.Run, so an already cancelled
            // token skips the work, and to Create so it can stop partway.
            await Task.Run(() => InstanceSnapshots.Create(GameDirectory, _ => { }, _lifetime.Token), _lifetime.Token);
            // Reloads from disk so the new snapshot shows up in the list.
            LoadLocal();
            StatusText.Text = "快照创建完成。";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusText.Text = "创建快照失败：" + ex.Message;
        }
        // The window closed, which cancels the work.
        catch (OperationCanceledException) { }
        finally
        {
            _busy = false;
            CreateSnapshotButton.IsEnabled = true;
        }
    }

    private async void RestoreClicked(object sender, RoutedEventArgs e)
    {
        // The row button's DataContext is the SnapshotRow bound to its list item; any other
        // sender, or work already running, is ignored.
        if ((sender as FrameworkElement)?.DataContext is not SnapshotRow row || _busy)
        {
            return;
        }
        if (_gameRunning())
        {
            StatusText.Text = "请先退出游戏，再恢复快照。";
            return;
        }
        if (MessageBox.Show(
                this,
                $"恢复快照 {row.Snapshot.Label}？\n会覆盖当前同名文件（不影响存档）。",
                "恢复快照",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        _busy = true;
        try
        {
            StatusText.Text = "正在恢复快照…";
            await Task.Run(
                () => InstanceSnapshots.Restore(GameDirectory, row.Snapshot, _ => { }, _lifetime.Token),
                _lifetime.Token);
            StatusText.Text = "快照已恢复。";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            StatusText.Text = "恢复失败：" + ex.Message;
        }
        // The window closed, which cancels the work.
        catch (OperationCanceledException) { }
        finally
        {
            _busy = false;
        }
    }

    private void DeleteLocalClicked(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not SnapshotRow row)
        {
            return;
        }
        if (MessageBox.Show(this, $"删除本地快照 {row.Snapshot.Label}？", "删除快照",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }
        try
        {
            // Removes the snapshot file itself, then rebuilds the list from disk so the row
            // disappears.
            File.Delete(row.Snapshot.Path);
            LoadLocal();
            StatusText.Text = "已删除本地快照。";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusText.Text = "删除失败：" + ex.Message;
        }
    }

    private void CloseClicked(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Binds one list row to its snapshot and exposes Label for the item template.
    /// </summary>
    private sealed class SnapshotRow(InstanceSnapshot snapshot)
    {
        public InstanceSnapshot Snapshot { get; } = snapshot;
        public string Label => Snapshot.Label;
    }
}
