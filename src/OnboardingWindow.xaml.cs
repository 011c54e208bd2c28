/*
 * Shows a checklist of onboarding tasks that is rebuilt from the supplied factory on each refresh.
 * Clicking a task's button passes its action to the owner's callback and then recomputes the list,
 * so the effects show at once. Finishing records the dismiss choice and closes the window.
 */
namespace IxmeTia;

using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

/// <summary>
/// 首启引导窗口：以清单形式带新手从“登录账号”一步步走到“正常启动”。
/// </summary>
public partial class OnboardingWindow : Window
{
    private readonly Func<OnboardingTask[]> _tasks;

    private readonly Action<OnboardingAction> _action;

    internal OnboardingWindow(Func<OnboardingTask[]> tasks, Action<OnboardingAction> action)
    {
        InitializeComponent();
        _tasks = tasks;
        _action = action;
        Refresh();
    }

    /// <summary>
    /// 重新计算全部引导任务并刷新界面。
    /// </summary>
    internal void Refresh()
    {
        // The list and the summary come from one snapshot, so the count matches the rows shown; an
        // empty array shows the all-done text because 0 equals 0.
        var checklist = _tasks();
        TaskList.ItemsSource = checklist;
        var done = checklist.Count(task => task.Done);
        SummaryText.Text = done == checklist.Length
            ? "所有准备步骤都已完成，可以开始游戏了。"
            : $"已完成 {done}/{checklist.Length} 项。按下面几步完成上手：设置账号 → 准备游戏 → 启动一次 → 备份与优化。";
    }

    private void ActionClicked(object sender, RoutedEventArgs e)
    {
        // The clicked button's DataContext is its row's task; tasks whose action is None do
        // nothing.
        if (((FrameworkElement)sender).DataContext is not OnboardingTask task || task.Action is OnboardingAction.None)
            return;
        _action(task.Action);
        Refresh();
    }

    private void FinishClicked(object sender, RoutedEventArgs e)
    {
        var state = OnboardingState.Load();
        // Completed follows the checkbox each time, so finishing with it unticked clears an
        // earlier completion; the timestamp is written either way.
        state.Completed = DismissCheck.IsChecked == true;
        state.CompletedAt = DateTimeOffset.Now;
        OnboardingState.Save(state);
        Close();
    }

    private void CloseClicked(object sender, RoutedEventArgs e) => Close();
}
