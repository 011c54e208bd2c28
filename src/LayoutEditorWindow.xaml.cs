/*
 * Lets the user reorder and show or hide layout sections supplied by the caller, by editing a live
 * collection of row objects bound to the list. The constructor keeps a copy of the supplied rows
 * and default order and builds one LayoutEditorItem per row. After every move or reset it works
 * out again which rows can move up or down. Reset rebuilds the rows from that copy in default
 * order, while Confirm and Cancel only set DialogResult, leaving the caller to read Items
 * afterwards.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace IxmeTia;

// 通用的「调整区块布局」弹窗：
// 上下排序（↑↓）+ 开关（勾选框）+ 重置 + 确定/保存。列表数据由调用方传入，
// 结果通过 DialogResult 与 Items 返回。
public partial class LayoutEditorWindow : Window
{
    /// <summary>
    /// Kept unchanged so that Reset can rebuild rows from the values the caller first passed.
    /// </summary>
    private readonly List<(string Key, string Title, string Subtitle, bool Visible, bool CanHide)> _defaults;
    /// <summary>
    /// On reset, a key missing from this list gets IndexOf -1 and so sorts before all listed keys.
    /// </summary>
    private readonly List<string> _defaultOrder;
    private readonly ObservableCollection<LayoutEditorItem> _items;

    internal LayoutEditorWindow(string title, string hint,
        IEnumerable<(string Key, string Title, string Subtitle, bool Visible, bool CanHide)> items, IEnumerable<string> defaultOrder)
    {
        InitializeComponent();
        Title = title;
        HeaderTitle.Text = title;
        HintText.Text = hint;
        _defaults = items.ToList();
        _defaultOrder = defaultOrder.ToList();
        _items = new ObservableCollection<LayoutEditorItem>(
            _defaults.Select(item => new LayoutEditorItem(item.Key, item.Title, item.Subtitle, item.Visible, item.CanHide)));
        ItemList.ItemsSource = _items;
        // Without this, every row would keep CanMoveUp and CanMoveDown false until the first move.
        UpdateMoveAvailability();
    }

    /// <summary>
    /// Exposes the live collection, so the caller sees every edit made so far whatever DialogResult
    /// is.
    /// </summary>
    internal IReadOnlyList<LayoutEditorItem> Items => _items;

    private void UpdateMoveAvailability()
    {
        for (var i = 0; i < _items.Count; i++)
        {
            _items[i].CanMoveUp   = i > 0;
            _items[i].CanMoveDown = i < _items.Count - 1;
            // Needed because the CanMoveUp and CanMoveDown setters raise no change notification
            // themselves.
            _items[i].Raise();
        }
    }

    private void MoveUpClicked(object sender, RoutedEventArgs e) => Move(sender, -1);
    private void MoveDownClicked(object sender, RoutedEventArgs e) => Move(sender, 1);
    private void Move(object sender, int delta)
    {
        // The row is found only through the clicked element's DataContext. A sender without a row
        // there is ignored.
        if (sender is not FrameworkElement { DataContext: LayoutEditorItem item }) return;
        var from = _items.IndexOf(item);
        var to = from + delta;
        // For example, moving up from index 0 gives to = -1 and nothing changes. A from of -1
        // means the row is no longer in the list.
        if (from < 0 || to < 0 || to >= _items.Count) return;
        // Move keeps the same row objects, so their Visible edits survive reordering.
        _items.Move(from, to);
        UpdateMoveAvailability();
    }

    private void ResetClicked(object sender, RoutedEventArgs e)
    {
        // Rows are replaced with fresh objects, discarding the user's edits; every row that can be
        // hidden is shown again. The caller sees the result only if the dialog is then confirmed.
        _items.Clear();
        foreach (var item in _defaults.OrderBy(item => _defaultOrder.IndexOf(item.Key)))
            _items.Add(new LayoutEditorItem(item.Key, item.Title, item.Subtitle, item.Visible || item.CanHide, item.CanHide));
        UpdateMoveAvailability();
        HintText.Text = "已恢复默认布局，点击「保存」生效。";
    }

    /// <summary>
    /// Setting DialogResult closes a window opened with ShowDialog.
    /// </summary>
    private void ConfirmClicked(object sender, RoutedEventArgs e) => DialogResult = true;
    private void CancelClicked(object sender, RoutedEventArgs e) => DialogResult = false;

    // 列表中的一行（改属性后调用 Raise 刷新全部绑定）
    internal sealed class LayoutEditorItem : INotifyPropertyChanged
    {
        private bool _visible;

        public LayoutEditorItem(string key, string title, string subtitle, bool visible, bool canHide)
        {
            Key = key;
            Title = title;
            Subtitle = subtitle;
            _visible = visible;
            CanHide = canHide;
        }

        public string Key { get; }
        public string Title { get; }
        public string Subtitle { get; }
        public bool CanHide { get; }
        public bool CanMoveUp { get; set; }
        public bool CanMoveDown { get; set; }

        public bool Visible
        {
            get => _visible;
            set
            {
                // Returning early when the value is unchanged avoids refreshing bindings for
                // nothing.
                if (_visible == value) return;
                _visible = value;
                Raise();
            }
        }

        /// <summary>
        /// An empty property name marks every property as changed, so one call refreshes the check
        /// box and both arrows.
        /// </summary>
        public void Raise() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
