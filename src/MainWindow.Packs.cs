using System.Windows;
using System.Windows.Controls;

namespace IxmeTia;

// SCAFFOLD: every member below is to be written for real.
public partial class MainWindow
{
    private void UpdatePackControls() => throw new NotImplementedException();
    private void PacksClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void OpenPackFolderClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void ImportPacksClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void RefreshPacksClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void PackViewChanged(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void EnablePacksClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void DisablePacksClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void MoveUpPacksClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void MoveDownPacksClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void MoveOutPacksClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void RestorePacksClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void OpenBisectClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void OpenConflictScanClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void OpenContentUpdatesClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void OpenFileProvenanceClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void OpenUpgradeRadarClicked(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void PackInstanceChanged(object sender, SelectionChangedEventArgs e) => throw new NotImplementedException();
    private void PackKindChanged(object sender, SelectionChangedEventArgs e) => throw new NotImplementedException();
    private void PackSelectionChanged(object sender, SelectionChangedEventArgs e) => throw new NotImplementedException();
    private void PackSearchChanged(object sender, TextChangedEventArgs e) => throw new NotImplementedException();
    private void PacksDragOver(object sender, DragEventArgs e) => throw new NotImplementedException();
    private void PacksDropped(object sender, DragEventArgs e) => throw new NotImplementedException();
}
