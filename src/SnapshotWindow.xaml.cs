/*
 * Shows the given snapshots as selectable options in a list and preselects the first one. The
 * caller then reads Selected after the dialog returns true. Confirm refuses to close while no
 * option is selected, and Close returns false. When several options are marked, the first marked
 * one in list order wins.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace IxmeTia;

// 恢复快照时让玩家在本地快照之间显式切换 —— 不再隐式恢复最新快照。
public partial class SnapshotWindow : Window
{
    private readonly List<SnapshotOption> _options;

    internal sealed class SnapshotOption(InstanceSnapshot snapshot) : INotifyPropertyChanged
    {
        private bool _selected;

        public InstanceSnapshot Snapshot { get; } = snapshot;
        public string Label => Snapshot.Label;
        public string FileName => Snapshot.FileName;

        public bool Selected
        {
            get => _selected;
            set
            {
                // Raises PropertyChanged on every set, even when the value is unchanged, so bound
                // controls re-read the flag.
                _selected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    internal SnapshotWindow(IEnumerable<InstanceSnapshot> snapshots)
    {
        InitializeComponent();
        _options = snapshots.Select(snapshot => new SnapshotOption(snapshot)).ToList();
        if (_options.Count > 0)
        {
            // With at least one snapshot the player can confirm without clicking; with none,
            // nothing is selected and Confirm only shows the prompt.
            _options[0].Selected = true;
        }

        SnapshotList.ItemsSource = _options;
    }

    /// <summary>
    /// Throws when no option is marked, so read it only after the dialog returned true.
    /// </summary>
    internal InstanceSnapshot Selected =>
        _options.FirstOrDefault(option => option.Selected)?.Snapshot
        ?? throw new InvalidOperationException("未选择快照。");

    private void ConfirmClicked(object sender, RoutedEventArgs e)
    {
        if (_options.All(option => !option.Selected))
        {
            MessageBox.Show(this, "请选择要恢复的快照。", Title,
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        DialogResult = true;
    }

    private void CloseClicked(object sender, RoutedEventArgs e) => DialogResult = false;
}
