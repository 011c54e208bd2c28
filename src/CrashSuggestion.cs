/*
 * Pairs a suggestion title with its lines of advice.
 */
namespace IxmeTia;

internal sealed record CrashSuggestion(string Title, string[] Advice);
