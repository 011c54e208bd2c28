/*
 * One onboarding checklist row, whose derived properties give its tick or circle, its colour, and
 * whether a button shows.
 */
namespace IxmeTia;

/// <summary>
/// 首启引导清单中的一项任务及其显示状态。
/// </summary>
internal sealed record OnboardingTask(string Title, string Detail, bool Done, string ActionLabel, OnboardingAction Action)
{
    public string StatusIcon => Done ? "✔" : "○";

    public string StatusColor => Done ? "#8FD18A" : "#E8C87A";

    public bool HasAction => Action is not (OnboardingAction.None or OnboardingAction.Complete);
}
