/*
 * Runs the main window's mods page. It lets the user pick an instance that supports mods, reads
 * that instance's mod files through LocalMods, filters them with a search box, and turns the
 * selected rows into enable, disable, move-out, restore and import actions. ShowMods fills the
 * instance picker while _syncingModInstance is set, so the changes it makes do not each trigger a
 * reload. RefreshLocalMods reads the files into _localMods, FilterLocalMods narrows them into
 * ModList and the summary text, and UpdateModControls decides which controls are usable. Editing
 * is refused while Busy, or while a running game whose process has not exited uses the same
 * directory, and each change ends by refreshing the list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace IxmeTia;

public partial class MainWindow
{
	private void ModsClicked(object sender, RoutedEventArgs e)
	{
		ShowMods();
	}

	private void ShowMods(GameInstance? instance = null)
	{
		// The instance to show is chosen in order: the explicit argument, then the mods page's
		// current choice, then the instance selected elsewhere in the window.
		GameInstance? previous = instance ?? ModInstance ?? Current;
		GameInstance[] items = [.. _data.Instances.Where(item => item.SupportsMods)];
		ShowPage(ModsPage, ModsNav);
		_syncingModInstance = true;
		ModInstancePicker.ItemsSource = items;
		// If the previous instance is not in the mod-capable list, such as a vanilla instance, the
		// first item is used instead; with an empty list the selection becomes null.
		ModInstancePicker.SelectedItem = items.FirstOrDefault(item => item.Id == previous?.Id) ?? items.FirstOrDefault();
		// Each time the page opens it returns to the active-mods view.
		RemovedModsCheck.IsChecked = false;
		// The flag is cleared before one explicit refresh, so the page loads the directory once
		// and not once per control change.
		_syncingModInstance = false;
		RefreshLocalMods();
	}

	private void ModInstanceChanged(object sender, SelectionChangedEventArgs e)
	{
		if (!_syncingModInstance)
		{
			RefreshLocalMods();
		}
	}

	private void RefreshModsClicked(object sender, RoutedEventArgs e)
	{
		RefreshLocalMods();
	}

	private void ModViewChanged(object sender, RoutedEventArgs e)
	{
		if (!_syncingModInstance)
		{
			RefreshLocalMods();
		}
	}

	private void RefreshLocalMods()
	{
		// This guards against calls made before the list control exists.
		if (ModList is null)
		{
			return;
		}
		// The list is reset first, so that with no instance or a failed read the page shows
		// nothing rather than the previous instance's mods.
		_localMods = [];
		string? problem = null;
		GameInstance? instance = ModInstance;
		if (instance is not null)
		{
			try
			{
				_localMods = GetModFiles(instance).Read(ViewingRemovedMods);
			}
			catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
			{
				// Only IO and access errors are turned into a message; other exceptions propagate.
				problem = "无法读取 Mod 目录。" + ErrorText(exception);
			}
		}
		FilterLocalMods();
		if (problem is not null)
		{
			// The error is written after FilterLocalMods, so it replaces the "no mods" summary
			// that the empty list would produce.
			ModSummary.Text = problem;
		}
	}

	private void ModSearchChanged(object sender, TextChangedEventArgs e)
	{
		if (ModList is not null)
		{
			FilterLocalMods();
		}
	}

	private void FilterLocalMods()
	{
		string query = ModSearch.Text.Trim();
		// A mod matches on its file name or its display name (which may be null), ignoring case in
		// the current culture; an empty query matches every mod, because Contains("") is true.
		LocalMod[] items = [.. _localMods.Where(mod => mod.FileName.Contains(query, StringComparison.CurrentCultureIgnoreCase)
			|| mod.Name?.Contains(query, StringComparison.CurrentCultureIgnoreCase) == true)];
		ModList.ItemsSource = items;
		// Example: with 10 mods read and 3 matching, the summary reads "shown 3, total 10"; if all
		// 10 match, it shows only the total.
		ModSummary.Text = ModInstance is null ? "请先创建 Fabric、Forge 或 NeoForge 实例。"
			: _localMods.Length == 0 ? (ViewingRemovedMods ? "没有已移出的 Mod。" : "此目录暂无 Mod。可导入本地 JAR。")
			: (items.Length == 0 ? "没有匹配的 Mod。" : items.Length == _localMods.Length ? $"共 {items.Length} 项"
				: $"显示 {items.Length} 项，共 {_localMods.Length} 项");
		UpdateModControls();
	}

	private LocalMods GetModFiles(GameInstance instance) => new(ActiveGameDirectory(instance));

	/// <summary>
	/// Only games whose process has not exited count, and paths are compared without regard to
	/// case.
	/// </summary>
	private bool IsModDirectoryInUse(string gameDirectory) => _running.Values.Any(game
		=> !game.Process.HasExited && game.Directory.Equals(gameDirectory, StringComparison.OrdinalIgnoreCase));

	private void UpdateModControls()
	{
		if (ModList is null)
		{
			return;
		}
		GameInstance? instance = ModInstance;
		string? directory = instance is null ? null : ActiveGameDirectory(instance);
		bool inUse = directory is not null && IsModDirectoryInUse(directory);
		// Changes are allowed only when a directory exists, no running game uses it and no
		// operation is in progress.
		bool editable = directory is not null && !inUse && !Busy;
		bool removed = ViewingRemovedMods;
		LocalMod[] selected = [.. ModList.SelectedItems.Cast<LocalMod>()];
		ModInstancePicker.IsEnabled = !Busy && ModInstancePicker.Items.Count > 0;
		ImportModsButton.IsEnabled = editable;
		OpenModFolderButton.IsEnabled = directory is not null;
		ModSearch.IsEnabled = directory is not null;
		RefreshModsButton.IsEnabled = directory is not null;
		RemovedModsCheck.IsEnabled = directory is not null;
		ActiveModActions.Visibility = removed ? Visibility.Collapsed : Visibility.Visible;
		RestoreModsButton.Visibility = removed ? Visibility.Visible : Visibility.Collapsed;
		// Enable is offered only if at least one selected mod is disabled, and Disable only if at
		// least one is enabled.
		EnableModsButton.IsEnabled = editable && selected.Any(item => !item.Enabled);
		DisableModsButton.IsEnabled = editable && selected.Any(item => item.Enabled);
		MoveOutModsButton.IsEnabled = editable && selected.Length > 0;
		RestoreModsButton.IsEnabled = editable && selected.Length > 0;
		// LocalMods is built here only to show the active or removed folder path for the current
		// view.
		LocalMods? files = directory is null ? null : new LocalMods(directory);
		ModDirectoryPath.Text = (removed ? files?.RemovedDirectory : files?.ActiveDirectory) ?? "";
		// When the directory the mods come from differs from the instance's own GameDirectory, a
		// notice warns that other instances may share it.
		bool sharedDirectory = instance is not null
			&& !instance.GameDirectory.Equals(directory, StringComparison.OrdinalIgnoreCase);
		ModDirectoryNotice.Text = (sharedDirectory ? "共享目录。改动会影响使用此目录的其他实例。" : "")
			+ (inUse ? " 游戏正在使用此目录，退出后可修改 Mod。" : "");
		ModDirectoryNotice.Visibility = sharedDirectory || inUse ? Visibility.Visible : Visibility.Collapsed;
	}

	private void ModSelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		UpdateModControls();
	}

	private LocalMods? EditableModFiles()
	{
		GameInstance? instance;
		// This returns null when busy, when no instance is picked, or when the directory is in
		// use; otherwise it returns a fresh LocalMods for the instance.
		return Busy || (instance = ModInstance) is null || IsModDirectoryInUse(ActiveGameDirectory(instance))
			? null : GetModFiles(instance);
	}

	private async void ImportModsClicked(object sender, RoutedEventArgs e)
	{
		var dialog = new OpenFileDialog
		{
			Title = "导入本地 Mod",
			Filter = "Mod JAR 文件|*.jar",
			Multiselect = true
		};
		// The check is repeated after the modal dialog closes, because a game may have started or
		// an operation may have begun while the dialog was open.
		if (EditableModFiles() is null || dialog.ShowDialog(this) != true || EditableModFiles() is not { } files)
		{
			return;
		}
		await RunOperationAsync("正在导入 Mod…", token => ImportModPathsAsync(files, dialog.FileNames, token));
	}

	private void ModsDragOver(object sender, DragEventArgs e)
	{
		// Any file drop is accepted here; the extension is not checked at this point.
		e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
		e.Handled = true;
	}

	private async void ModsDropped(object sender, DragEventArgs e)
	{
		if (e.Data.GetData(DataFormats.FileDrop) is not string[] { Length: > 0 } paths
			|| EditableModFiles() is not { } files)
		{
			return;
		}
		await RunOperationAsync("正在导入 Mod…", token => ImportModPathsAsync(files, paths, token));
	}

	/// <summary>
	/// Each source is imported on its own. A failing file is recorded and skipped, so one bad JAR
	/// does not stop the rest.
	/// </summary>
	private async Task ImportModPathsAsync(LocalMods files, IEnumerable<string> sources, CancellationToken token)
	{
		int imported = 0;
		var problems = new List<string>();
		try
		{
			foreach (string source in sources)
			{
				// Cancellation is checked between files. OperationCanceledException is not caught
				// here, so it leaves the loop after the finally block runs.
				token.ThrowIfCancellationRequested();
				try
				{
					await files.ImportAsync(source, token);
					imported++;
				}
				catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
				{
					problems.Add(Path.GetFileName(source) + "：" + ErrorText(exception));
				}
			}
		}
		finally
		{
			// When the removed view is open, unchecking the box switches back to the active view
			// where the imported files appear; otherwise the list is reloaded directly.
			if (ViewingRemovedMods)
			{
				RemovedModsCheck.IsChecked = false;
			}
			else
			{
				RefreshLocalMods();
			}
		}
		// The result is reported only when the loop finishes without cancellation.
		ShowModResult($"已导入 {imported} 项", problems);
	}

	private void OpenModFolderClicked(object sender, RoutedEventArgs e)
	{
		if (ModInstance is { } instance)
		{
			LocalMods files = GetModFiles(instance);
			OpenLocation(ViewingRemovedMods ? files.RemovedDirectory : files.ActiveDirectory, true);
		}
	}

	private void EnableModsClicked(object sender, RoutedEventArgs e)
	{
		// The predicate skips mods already in the target state, so the count covers only mods that
		// actually changed.
		ChangeSelectedMods("启用", false, (files, mod) => files.SetEnabled(mod, true), mod => !mod.Enabled);
	}

	private void DisableModsClicked(object sender, RoutedEventArgs e)
	{
		ChangeSelectedMods("禁用", false, (files, mod) => files.SetEnabled(mod, false), mod => mod.Enabled);
	}

	private void MoveOutModsClicked(object sender, RoutedEventArgs e)
	{
		ChangeSelectedMods("移出", false, (files, mod) => files.MoveOut(mod));
	}

	private void RestoreModsClicked(object sender, RoutedEventArgs e)
	{
		ChangeSelectedMods("恢复", true, (files, mod) => files.Restore(mod));
	}

	/// <summary>
	/// removed must match the current view: restore works only from the removed view, and the other
	/// actions only from the active view.
	/// </summary>
	private void ChangeSelectedMods(string action, bool removed, Action<LocalMods, LocalMod> change,
		Func<LocalMod, bool>? predicate = null)
	{
		if (ViewingRemovedMods != removed || EditableModFiles() is not { } files)
		{
			return;
		}
		int changed = 0;
		var problems = new List<string>();
		// A null predicate keeps every selected mod. The selection is copied to an array before
		// any file is changed.
		foreach (LocalMod mod in ModList.SelectedItems.Cast<LocalMod>().Where(mod => predicate?.Invoke(mod) != false).ToArray())
		{
			try
			{
				change(files, mod);
				changed++;
			}
			catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
			{
				problems.Add(mod.FileName + "：" + ErrorText(exception));
			}
		}
		// The list is reloaded before the report, so the rows reflect what is now on disk even
		// after partial failures.
		RefreshLocalMods();
		ShowModResult($"已{action} {changed} 项", problems);
	}
}
