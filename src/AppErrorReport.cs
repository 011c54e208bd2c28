/*
 * Bundles one error's details, timestamp, machine and runtime facts, affected instance and log
 * tail into an immutable positional record.
 */
using System;

namespace IxmeTia;

/// <summary>
/// Callers may omit RecentActions, which then defaults to an empty string.
/// </summary>
internal sealed record AppErrorReport(
    string InstallationId,
    string Kind,
    string Message,
    string Stack,
    string Source,
    string ErrorId,
    DateTimeOffset OccurredAt,
    string Os,
    string RenderMode,
    string Runtime,
    string Arch,
    string Cpu,
    int MemoryMb,
    string Gpu,
    string Thread,
    string InstanceName,
    string InstanceVersion,
    string InstanceLoader,
    string LogTail,
    string RecentActions = "");
