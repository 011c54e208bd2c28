/*
 * Handles launch options, account mode, the offline name, per-instance game directories and
 * migration from other launchers for the main window. Most handlers read the controls, validate
 * them, build a new record with `with`, and pass it to Commit; the UI and status line are updated
 * only when Commit returns true. _syncingAccountMode keeps AccountModeChanged from reacting while
 * code sets the radio buttons. The ModInstance and ViewingRemovedMods properties at the end feed
 * the mods page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

namespace IxmeTia;

public partial class MainWindow
{
	private void LoadLaunchSettings()
	{
		// Combo-box indexes are cast to and from enum values, so the item order in each control
		// must match its enum's order.
		LaunchSettings launch = _data.Launch;
		OfflineNameInput.Text = launch.OfflineName;
		SyncAccountMode();
		IsolationInput.SelectedIndex = (int)launch.Isolation;
		LauncherVisibilityInput.SelectedIndex = (int)launch.Visibility;
		GamePriorityInput.SelectedIndex = (int)launch.Priority;
		GameWindowModeInput.SelectedIndex = (int)launch.WindowMode;
		GameTitleInput.Text = launch.WindowTitle;
		VersionLabelInput.Text = launch.VersionLabel;
		GameWidthInput.Text = launch.Width.ToString();
		GameHeightInput.Text = launch.Height.ToString();
		GameMemoryModeInput.SelectedIndex = (int)launch.MemoryMode;
		CustomGameMemoryInput.Text = launch.MemoryMb.ToString();
		CollectMemoryInput.IsChecked = launch.CollectMemoryBeforeLaunch;
		JvmOptimizeInput.IsChecked = launch.UseOptimizedGc;
		JvmArgumentsInput.Text = launch.JvmArguments;
	}

	private void LaunchOptionChanged(object sender, SelectionChangedEventArgs e)
	{
		// Both controls are null-checked because selection events can fire before the other
		// controls exist.
		if (GameDimensions is not null)
		{
			GameDimensions.Visibility = (GameWindowMode)GameWindowModeInput.SelectedIndex == GameWindowMode.Custom
				? Visibility.Visible : Visibility.Collapsed;
		}
		if (CustomGameMemoryInput is not null)
		{
			CustomGameMemoryInput.Visibility = (GameMemoryMode)GameMemoryModeInput.SelectedIndex == GameMemoryMode.Custom
				? Visibility.Visible : Visibility.Collapsed;
		}
	}

	private void SaveLaunchOptionsClicked(object sender, RoutedEventArgs e)
	{
		LaunchSettings current = _data.Launch;
		var windowMode = (GameWindowMode)GameWindowModeInput.SelectedIndex;
		var memoryMode = (GameMemoryMode)GameMemoryModeInput.SelectedIndex;
		// Stored values are the defaults, so a non-custom mode keeps the old size and memory
		// without validating the hidden fields.
		int width = current.Width;
		int height = current.Height;
		int memory = current.MemoryMb;
		// Example: in custom mode, a width of "300" fails the 320 minimum and nothing is saved. If
		// the width does not parse, the height is never parsed, because of short-circuiting.
		if (windowMode == GameWindowMode.Custom
			&& (!int.TryParse(GameWidthInput.Text, out width) || !int.TryParse(GameHeightInput.Text, out height)
				|| width is < 320 or > 16384 || height is < 240 or > 16384))
		{
			Status("窗口宽度须为 320–16384，窗口高度须为 240–16384。", true);
			return;
		}
		if (memoryMode == GameMemoryMode.Custom
			&& (!int.TryParse(CustomGameMemoryInput.Text, out memory) || memory is < 512 or > 65536))
		{
			Status("自定义内存须为 512–65536 MB 的整数。", true);
			return;
		}
		// Only the fields on this page are replaced; Account and OfflineName carry over unchanged.
		current = current with
		{
			Isolation = (IsolationMode)IsolationInput.SelectedIndex,
			WindowTitle = GameTitleInput.Text.Trim(),
			VersionLabel = VersionLabelInput.Text.Trim(),
			Visibility = (LauncherVisibility)LauncherVisibilityInput.SelectedIndex,
			Priority = (GamePriority)GamePriorityInput.SelectedIndex,
			WindowMode = windowMode,
			Width = width,
			Height = height,
			MemoryMode = memoryMode,
			MemoryMb = memory,
			CollectMemoryBeforeLaunch = CollectMemoryInput.IsChecked.GetValueOrDefault(),
			UseOptimizedGc = JvmOptimizeInput.IsChecked.GetValueOrDefault(),
			JvmArguments = JvmArgumentsInput.Text.Trim()
		};
		// Instances are refreshed after saving because their details depend on the launch
		// settings; for example, ResolveGameDirectory reads _data.Launch.
		if (Commit(_data with { Launch = current }))
		{
			RefreshInstances();
			Status("启动选项已保存。", false);
		}
	}

	private void SyncAccountMode()
	{
		// While this flag is set, AccountModeChanged ignores the IsChecked changes made below.
		_syncingAccountMode = true;
		AccountMode mode = _data.Launch.Account;
		bool microsoft = mode == AccountMode.Microsoft;
		HomeMicrosoftMode.IsChecked = microsoft;
		HomeOfflineMode.IsChecked = mode == AccountMode.Offline;
		// Demo is checked for any mode that is neither Microsoft nor Offline.
		HomeDemoMode.IsChecked = !microsoft && mode != AccountMode.Offline;
		HomeMicrosoftEditor.Visibility = microsoft ? Visibility.Visible : Visibility.Collapsed;
		// The offline name editor is shown for both the offline and demo modes.
		HomeOfflineEditor.Visibility = microsoft ? Visibility.Collapsed : Visibility.Visible;
		_syncingAccountMode = false;
		RefreshAccount();
	}

	private void AccountModeChanged(object sender, RoutedEventArgs e)
	{
		if (_syncingAccountMode)
		{
			return;
		}
		// Any sender other than the Microsoft or Offline button is treated as Demo.
		AccountMode mode = sender == HomeMicrosoftMode ? AccountMode.Microsoft
			: sender == HomeOfflineMode ? AccountMode.Offline : AccountMode.Demo;
		Commit(_data with { Launch = _data.Launch with { Account = mode } });
		// Syncing after Commit also resets the radio buttons to the stored mode if Commit failed.
		SyncAccountMode();
	}

	private bool SaveOfflineName()
	{
		string name = OfflineNameInput.Text.Trim();
		if (!LaunchSettings.ValidOfflineName(name))
		{
			Status("离线用户名须为 3–16 位英文、数字或下划线。", true);
			return false;
		}
		// An unchanged name counts as success and is not written again.
		return name == _data.Launch.OfflineName
			|| Commit(_data with { Launch = _data.Launch with { OfflineName = name } });
	}

	private void SaveOfflineNameClicked(object sender, RoutedEventArgs e)
	{
		if (SaveOfflineName())
		{
			// The box is reset to the stored value, which is the trimmed name.
			OfflineNameInput.Text = _data.Launch.OfflineName;
			RefreshAccount();
			Status("离线用户名已保存。", false);
		}
	}

	private void OfflineNameKeyDown(object sender, KeyEventArgs e)
	{
		if (e.Key == Key.Enter)
		{
			SaveOfflineNameClicked(sender, e);
		}
	}

	private void ChooseVersionClicked(object sender, RoutedEventArgs e)
	{
		// With no instances, the user is sent to the version list to create one instead of opening
		// an empty drop-down.
		if (_data.Instances.Count == 0)
		{
			ShowVersionsForNewInstance();
			return;
		}
		HomeVersionSelect.Focus();
		HomeVersionSelect.IsDropDownOpen = true;
	}

	/// <summary>游戏实例的实际游戏目录（手动指定的目录或由方境托管的独立目录）。</summary>
	private string ResolveGameDirectory(GameInstance instance)
	{
		GameVersion? version = _versions.FirstOrDefault(version => version.Id == instance.Version);
		// The version type is null when the instance's version is not in _versions.
		return _data.Launch.GameDirectory(instance, version?.Type);
	}

	private async void MigrateLaunchersClicked(object sender, RoutedEventArgs e)
	{
		if (Busy)
		{
			return;
		}
		var window = new MigrateWindow(_data.Instances.Select(instance => instance.Name))
		{
			Owner = this
		};
		if (window.ShowDialog() != true)
		{
			return;
		}
		IReadOnlyList<MigrateWindow.ImportableVersion> selected = window.SelectedVersions;
		if (selected.Count == 0)
		{
			Status("没有选择要迁移的版本。", true);
			return;
		}
		MigrationMode mode = window.Mode;
		// A working copy is used so that names chosen earlier in the loop count when making later
		// names unique.
		var workingInstances = new List<GameInstance>(_data.Instances);
		var planned = new List<(GameInstance Instance, MigrateWindow.ImportableVersion Source)>();
		foreach (MigrateWindow.ImportableVersion version in selected)
		{
			string name = UniqueInstanceName(version.FolderName, workingInstances);
			var instance = new GameInstance
			{
				Id = Guid.NewGuid(),
				Name = name,
				Version = version.MinecraftVersion,
				Loader = version.Loader,
				Fabric = version.Loader == LoaderKind.Fabric,
				InstalledVersion = version.FolderName,
				// 接管：游戏目录就用其他启动器（PCL / MCL / …）里原本的 .minecraft，
				// 游戏文件、Mod 与存档原样保留，不复制也不运行方境的下载流程。
				GameDirectoryOverride = mode == MigrationMode.Takeover ? version.GameDirectory : ""
			};
			workingInstances.Add(instance);
			planned.Add((instance, version));
		}
		// All new instances are committed together, before any file work; if the commit fails,
		// nothing is copied.
		if (!Commit(_data with { Instances = workingInstances }))
		{
			return;
		}
		RefreshInstances();
		ShowPage(InstancesPage, InstancesNav);
		// Takeover copies nothing: the new instances point at the source directories.
		if (mode == MigrationMode.Takeover)
		{
			Status($"已接管 {planned.Count} 个版本：实例直接使用原 .minecraft 目录，游戏文件、Mod 与存档保持原样。", false);
			return;
		}
		bool hardLink = mode == MigrationMode.HardLink;
		await RunOperationAsync(hardLink ? "正在硬链接迁移游戏文件…" : "正在复制游戏文件…", async token =>
		{
			int done = 0;
			foreach ((GameInstance instance, MigrateWindow.ImportableVersion source) in planned)
			{
				token.ThrowIfCancellationRequested();
				await MigrationCopier.CopyInstanceAsync(source.GameDirectory, instance.GameDirectory,
					source.FolderName, hardLink,
					message => Dispatcher.BeginInvoke(() => Status($"[{instance.Name}] {message}", false)), token);
				done++;
			}
			Status($"已迁移 {done} 个实例（{(hardLink ? "硬链接" : "复制")}），可在实例页启动或管理 Mod。", false);
		});
	}

	/// <summary>返回尚未被使用的实例名，避免覆盖用户已有实例。</summary>
	private static string UniqueInstanceName(string name, List<GameInstance> existing)
	{
		// Names are limited to 48 characters. On a clash, the name is cut to at most 42
		// characters, the migration suffix is added, and numbers are appended to a root of at most
		// 44 characters. Example: if "Pack" and "Pack（迁移）" both exist, the result is "Pack（迁移） 2".
		string candidate = name.Length > 48 ? name[..48] : name;
		if (!existing.Any(instance => instance.Name.Equals(candidate, StringComparison.OrdinalIgnoreCase)))
		{
			return candidate;
		}
		candidate = candidate.Length > 42 ? candidate[..42] + "（迁移）" : candidate + "（迁移）";
		int number = 2;
		string root = candidate.Length > 44 ? candidate[..44] : candidate;
		// Names are compared without regard to case, and the number grows each pass until a free
		// name is found.
		while (existing.Any(instance => instance.Name.Equals(candidate, StringComparison.OrdinalIgnoreCase)))
		{
			candidate = $"{root} {number++}";
		}
		return candidate;
	}

	private void SelectInstanceDirectoryClicked(object sender, RoutedEventArgs e)
	{
		GameInstance? instance = Current;
		if (instance is null || Busy)
		{
			return;
		}
		using var dialog = new WinForms.FolderBrowserDialog
		{
			Description = "选择该实例使用的游戏目录（包含 versions 文件夹，通常是 .minecraft）",
			UseDescriptionForTitle = true,
			ShowNewFolderButton = true,
			SelectedPath = instance.GameDirectory
		};
		if (dialog.ShowDialog() != WinForms.DialogResult.OK)
		{
			return;
		}
		// The path is normalized first, so choosing the current directory again changes nothing.
		string path = Path.GetFullPath(dialog.SelectedPath);
		if (path.Equals(instance.GameDirectory, StringComparison.OrdinalIgnoreCase))
		{
			return;
		}
		if (IsRunning(instance))
		{
			Status("请先退出该实例正在运行的游戏。", true);
			return;
		}
		if (IsGameDirectoryInUse(path))
		{
			Status("该目录正被其他运行中的实例使用。", true);
			return;
		}
		// A folder without versions is still allowed, but only after the user confirms.
		if (!Directory.Exists(Path.Combine(path, "versions"))
			&& MessageBox.Show(this, "所选目录下没有 versions 文件夹，确定仍然使用吗？",
				"选择游戏目录", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
		{
			return;
		}
		// Only the override is replaced; no files are copied or moved.
		if (ReplaceInstance(instance with { GameDirectoryOverride = path }))
		{
			// Current is read again because ReplaceInstance stored a new record.
			UpdateInstanceDirectoryText(Current);
			Status($"已把「{instance.Name}」的游戏目录设为 {path}（不复制文件，存档与模组会直接使用该目录）。", false);
		}
	}

	private void ResetInstanceDirectoryClicked(object sender, RoutedEventArgs e)
	{
		GameInstance? instance = Current;
		// An empty override means the instance already uses its default directory.
		if (instance is null || instance.GameDirectoryOverride.Length == 0)
		{
			Status("当前实例已经使用方境独立目录。", false);
			return;
		}
		if (Busy)
		{
			return;
		}
		if (IsRunning(instance))
		{
			Status("请先退出该实例正在运行的游戏。", true);
			return;
		}
		if (MessageBox.Show(this, "恢复为方境独立目录后，实例会使用方境数据目录下的独立文件夹；原自定义目录中的游戏文件与存档不会被删除。是否继续？",
			"恢复默认目录", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
		{
			return;
		}
		if (ReplaceInstance(instance with { GameDirectoryOverride = "" }))
		{
			UpdateInstanceDirectoryText(Current);
			Status("已恢复默认游戏目录，可在「安装」中重新下载游戏文件。", false);
		}
	}

	private void UpdateInstanceDirectoryText(GameInstance? item)
	{
		if (InstanceDirectoryText is null)
		{
			return;
		}
		if (item is null)
		{
			InstanceDirectoryText.Text = "";
			return;
		}
		// A non-empty override marks the directory as custom; otherwise it is the launcher's own
		// directory.
		InstanceDirectoryText.Text = item.GameDirectoryOverride.Length > 0
			? "游戏目录：" + item.GameDirectory + "（自定义，来自其他启动器）"
			: "游戏目录：" + item.GameDirectory + "（方境独立目录）";
	}

	private void OpenMobileExportClicked(object sender, RoutedEventArgs e)
	{
		GameInstance? instance = Current;
		if (instance is null)
		{
			return;
		}
		new MobileExportWindow(instance) { Owner = this }.ShowDialog();
	}

	/// <summary>
	/// The picker's SelectedValue is expected to be an instance Id. The instance is looked up in
	/// _data each time, so this returns the current record, or null if the instance was removed or
	/// no longer supports mods.
	/// </summary>
	private GameInstance? ModInstance
	{
		get
		{
			object? selected = ModInstancePicker.SelectedValue;
			return selected is Guid id
				? _data.Instances.Find(item => item.Id == id && item.SupportsMods) : null;
		}
	}

	/// <summary>
	/// An indeterminate or null check state is treated as unchecked.
	/// </summary>
	private bool ViewingRemovedMods => RemovedModsCheck.IsChecked.GetValueOrDefault();
}
