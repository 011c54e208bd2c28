/*
 * None is the zero value, so an action field left unset reads as no action.
 */
namespace IxmeTia;

// 新手引导与帮助里按钮要做的事。
internal enum OnboardingAction
{
    None,
    Complete,
    Account,
    NewInstance,
    CheckJava,
    Launch,
    Worlds,
    Help,
    Preflight,
    Performance,
    Skins,
    Security,
    Multiplayer,
    Migrate
}
