/*
 * Lists the help scenarios and passes the one a player picks to the action callback supplied by
 * the caller. Every button closes the window before invoking its callback.
 */
using System.Windows;
using System.Windows.Controls;

namespace IxmeTia;

/// <summary>
/// 「帮助 / 常见场景」——面向普通玩家：用口语把各种疑难情况说清楚、给一键处理入口。
/// </summary>
public partial class HelpWindow : Window
{
    private readonly Action<OnboardingAction> _action;
    private readonly Action _openOnboarding;

    internal HelpWindow(Action<OnboardingAction> action, Action openOnboarding)
    {
        InitializeComponent();
        _action = action;
        _openOnboarding = openOnboarding;
        ScenarioList.ItemsSource = HelpScenarios.All;
    }

    private void ActionClicked(object sender, RoutedEventArgs e)
    {
        // The clicked element's DataContext identifies the scenario, and clicks that carry no
        // HelpScenario are ignored.
        if ((sender as FrameworkElement)?.DataContext is not HelpScenario scenario) return;
        Close();
        _action(scenario.Action);
    }

    private void OnboardingClicked(object sender, RoutedEventArgs e)
    {
        Close();
        _openOnboarding();
    }

    private void CloseClicked(object sender, RoutedEventArgs e) => Close();
}
