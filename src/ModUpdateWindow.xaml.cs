/*
 * Dialog that shows the available mod updates as checkable rows and hands the checked ones back.
 * Each ModUpdate is wrapped in an UpdateOption bound to the list, and checkbox changes reach
 * Included with a change notification. After the dialog closes with a true result, the caller
 * reads SelectedUpdates, which filters those same wrappers in list order.
 */
using System.ComponentModel;
using System.Windows;

namespace IxmeTia;

/// <summary>列出可更新的 Mod（名称与版本变化），勾选后确认更新。</summary>
public partial class ModUpdateWindow : Window
{
    readonly List<UpdateOption> _options;

    internal ModUpdateWindow(IEnumerable<ModUpdate> updates)
    {
        InitializeComponent();
        // The list is built once, so the bound rows and SelectedUpdates share the same option
        // objects and see the same Included values.
        _options = updates.Select(update => new UpdateOption(update)).ToList();
        UpdateList.ItemsSource = _options;
        SummaryText.Text = $"有 {_options.Count} 个 Mod 可更新，旧文件会移到「已移出」，可随时恢复：";
    }

    /// <summary>Read by the caller after DialogResult is true.</summary>
    internal ModUpdate[] SelectedUpdates => _options.Where(option => option.Included)
                                                    .Select(option => option.Update).ToArray();

    void ConfirmClicked(object sender, RoutedEventArgs e) => DialogResult = true;
    void CloseClicked(object sender, RoutedEventArgs e) => DialogResult = false;

    internal sealed class UpdateOption(ModUpdate update) : INotifyPropertyChanged
    {
        // Every update starts checked, so confirming without changes applies them all.
        bool _included = true;
        public ModUpdate Update { get; } = update;

        public bool Included
        {
            get => _included;
            set
            {
                _included = value;
                PropertyChanged?.Invoke(this, new(nameof(Included)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
