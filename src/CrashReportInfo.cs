/*
 * Holds the details read from one crash report file, including stack lines and mentioned mod ids.
 */
namespace IxmeTia;

internal sealed record CrashReportInfo(
    string FilePath,
    DateTimeOffset WrittenAt,
    string? Description,
    string? MainException,
    string? RootCause,
    string[] StackLines,
    string[] MentionedModIds);
