/*
 * Shows the optional dependencies as a list of toggleable options, all selected at first. Confirm
 * sets DialogResult to true, while Skip and Close both set it to false. SelectedVersions reads
 * back the versions that are still included.
 */
using System.Collections;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace IxmeTia;

public partial class ModrinthDepsDialog : Window
{
    readonly List<DepOption> _options;

    internal ModrinthDepsDialog(IEnumerable<(ModrinthVersion Version, string ProjectId)> options)
    {
        InitializeComponent();
        // The wrapper list is kept, so toggles made through binding are visible to
        // SelectedVersions.
        _options = options.Select(item => new DepOption(item.Version, item.ProjectId)).ToList();
        DepsList.ItemsSource = _options;
    }

    /// <summary>
    /// Evaluated on every read, so it reflects the current toggles.
    /// </summary>
    internal ModrinthVersion[] SelectedVersions => _options.Where(option => option.Included)
                                                           .Select(option => option.Version).ToArray();

    void ConfirmClicked(object sender, RoutedEventArgs e) => DialogResult = true;
    void SkipClicked(object sender, RoutedEventArgs e) => DialogResult = false;
    void CloseClicked(object sender, RoutedEventArgs e) => DialogResult = false;

    internal sealed class DepOption(ModrinthVersion version, string projectId) : INotifyPropertyChanged
    {
        /// <summary>
        /// Starts at true, so every dependency is installed unless the user unticks it.
        /// </summary>
        bool _included = true;
        public ModrinthVersion Version { get; } = version;
        public string ProjectId { get; } = projectId;
        public string Label => ProjectId + "（" + Version.VersionNumber + "）";

        public bool Included
        {
            get => _included;
            set
            {
                _included = value;
                // Raised on every set, even when the value does not change.
                PropertyChanged?.Invoke(this, new(nameof(Included)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
