/*
 * Settings window for the guardian mode. It loads the saved settings once, shows them in the
 * controls, and on save builds a new settings record from the controls and writes it through
 * GuardianControls. It then refills the controls from that record. Save and reset both ask for the
 * current PIN when one exists. If the write fails, the window reloads whatever Load returns
 * instead of keeping the unsaved values. On success, an owner that is a MainWindow is told to
 * reapply the guardian state.
 */
using System.Windows;
using System.Windows.Controls;

namespace IxmeTia;

public partial class GuardianWindow : Window
{
    private GuardianSettings _settings;

    internal GuardianWindow()
    {
        InitializeComponent();
        _settings = GuardianControls.Load();
        DailyLimitSelect.ItemsSource = new[]
        {
            new LimitOption("不限", 0),
            new LimitOption("30 分钟", 30),
            new LimitOption("60 分钟", 60),
            new LimitOption("90 分钟", 90),
            new LimitOption("120 分钟", 120),
            new LimitOption("180 分钟", 180)
        };
        DailyLimitSelect.DisplayMemberPath = nameof(LimitOption.Label);
        ReminderSelect.ItemsSource = new[] { 30, 60, 90, 120 };
        LoadSettings();
        RefreshStatus();
    }

    private void LoadSettings()
    {
        EnableCheckBox.IsChecked = _settings.Enabled;
        // A stored limit that matches no option, such as 45, falls back to the first entry, which
        // is the unlimited one with 0 minutes.
        DailyLimitSelect.SelectedItem = DailyLimitSelect.ItemsSource.Cast<LimitOption>()
            .FirstOrDefault(option => option.Minutes == _settings.DailyLimitMinutes)
            ?? DailyLimitSelect.ItemsSource.Cast<LimitOption>().First();
        // Reminder values outside the four offered choices show as 60, so the selection is always
        // one of the listed items.
        ReminderSelect.SelectedItem = _settings.ReminderMinutes is 30 or 60 or 90 or 120
            ? _settings.ReminderMinutes
            : 60;
        HideMultiplayerCheckBox.IsChecked = _settings.HideMultiplayer;
        HideSkinsCheckBox.IsChecked = _settings.HideSkins;
        HideCommentsCheckBox.IsChecked = _settings.HideComments;
        PinStatusText.Text = _settings.HasPin
            ? "已设置 PIN，修改设置需要验证。"
            : "尚未设置 PIN，首次开启会要求设置 4–12 位 PIN。";
    }

    private void RefreshStatus()
    {
        StatusText.Text = GuardianControls.DescribeToday(_settings);
        ResetButton.IsEnabled = _settings.Enabled;
    }

    private void SaveClicked(object sender, RoutedEventArgs e)
    {
        // The PIN is checked before any control is read, so a wrong or cancelled PIN leaves both
        // the controls and the stored settings as they were.
        if (_settings.HasPin && !VerifyCurrentPin())
        {
            return;
        }

        bool enabled = EnableCheckBox.IsChecked == true;
        string newPin = NewPinBox.Password.Trim();
        string confirmPin = ConfirmPinBox.Password.Trim();

        // Turning the mode on with no PIN stored and none entered is refused. If a PIN is already
        // stored, it can stay as it is.
        if (enabled && !_settings.HasPin && newPin.Length == 0)
        {
            MessageBox.Show(this, "开启家长模式需要设置 PIN。", "家长模式", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // A PIN is validated only when either box has text. Leaving both blank keeps the current
        // salt and hash. A trimmed length of 3 or 13 is rejected.
        if (newPin.Length > 0 || confirmPin.Length > 0)
        {
            if (newPin.Length is < 4 or > 12)
            {
                MessageBox.Show(this, "PIN 需要 4–12 位。", "家长模式", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (newPin != confirmPin)
            {
                MessageBox.Show(this, "两次输入的 PIN 不一致。", "家长模式", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
        }

        LimitOption limit = DailyLimitSelect.SelectedItem as LimitOption ?? new LimitOption("不限", 0);
        string salt = _settings.PinSalt;
        string hash = _settings.PinHash;
        // A new salt and hash replace the old ones only when a new PIN was typed.
        if (newPin.Length > 0)
        {
            (salt, hash) = GuardianControls.CreatePin(newPin);
        }

        _settings = _settings with
        {
            Enabled = enabled,
            DailyLimitMinutes = limit.Minutes,
            ReminderMinutes = ReminderSelect.SelectedItem is int reminder ? reminder : 60,
            HideMultiplayer = HideMultiplayerCheckBox.IsChecked == true,
            HideSkins = HideSkinsCheckBox.IsChecked == true,
            HideComments = HideCommentsCheckBox.IsChecked == true,
            PinSalt = salt,
            PinHash = hash
        };
        bool saved = GuardianControls.Save(_settings);
        // The PIN boxes are cleared whether or not the save succeeded.
        NewPinBox.Clear();
        ConfirmPinBox.Clear();
        if (!saved)
        {
            _settings = GuardianControls.Load();
            LoadSettings();
            RefreshStatus();
            StatusMessage.Text = "保存失败：家长模式设置未写入数据目录。";
            MessageBox.Show(this, "保存失败：家长模式设置未能写入数据目录，请检查磁盘空间与目录权限后重试。",
                "家长模式", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        LoadSettings();
        RefreshStatus();
        (Owner as MainWindow)?.ApplyGuardianState();
        StatusMessage.Text = enabled ? "家长模式设置已保存。" : "家长模式已关闭。";
    }

    private bool VerifyCurrentPin()
    {
        var dialog = new GuardianPinWindow("家长模式", "请输入当前 PIN 以修改设置。")
        {
            Owner = this
        };
        // Cancelling the dialog counts as a failure but shows no error message.
        if (dialog.ShowDialog() != true)
        {
            return false;
        }
        if (GuardianControls.VerifyPin(_settings, dialog.Pin))
        {
            return true;
        }
        MessageBox.Show(this, "PIN 不正确。", "家长模式", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    private void ResetTodayClicked(object sender, RoutedEventArgs e)
    {
        if (_settings.HasPin && !VerifyCurrentPin())
        {
            return;
        }
        // Only today's play time is reset. The settings record held by this window is not changed
        // or saved.
        GuardianControls.ResetToday();
        RefreshStatus();
        StatusMessage.Text = "今日游玩计时已重置。";
    }

    private void CloseClicked(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// ToString returns Label, so the option reads correctly anywhere DisplayMemberPath is not
    /// applied.
    /// </summary>
    public sealed record LimitOption(string Label, int Minutes)
    {
        public override string ToString() => Label;
    }
}
