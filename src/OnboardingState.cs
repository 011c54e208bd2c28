/*
 * Keeps whether first-run onboarding is complete, and when, as JSON in onboarding.json under the
 * launcher data root; Load reads it back, Save writes it, and neither lets a file or JSON error
 * escape.
 */
namespace IxmeTia;

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

/// <summary>
/// 首启引导完成状态。
/// </summary>
internal sealed class OnboardingState
{
    public bool Completed { get; set; }

    public DateTimeOffset? CompletedAt { get; set; }

    private static string FilePath => System.IO.Path.Combine(LauncherData.Root, "onboarding.json");

    public static OnboardingState Load()
    {
        try
        {
            // A missing file, unreadable JSON, or a file holding the JSON literal null all give a
            // fresh state with Completed false.
            return !File.Exists(FilePath)
                ? new OnboardingState()
                : JsonSerializer.Deserialize<OnboardingState>(File.ReadAllText(FilePath)) ?? new OnboardingState();
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            return new OnboardingState();
        }
    }

    public static void Save(OnboardingState state)
    {
        try
        {
            // The data root may not exist yet on first run, so it is created before writing.
            Directory.CreateDirectory(LauncherData.Root);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(state));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // 完成状态写入失败时不阻断主启动链路。
        }
    }
}
