/*
 * Plain records for mod metadata and for a dependency report listing each missing id with the mod
 * requiring it, plus ids claimed by several files.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.Text.Json;

namespace IxmeTia;

sealed record MissingDependency(string ModId, string RequiredBy);
sealed record DuplicateModId(string ModId, string[] Files);
sealed record ModDependencyReport(MissingDependency[] Missing, DuplicateModId[] Duplicates)
{
    /// <summary>
    /// True if either array has any entry; both arrays must be non-null.
    /// </summary>
    public bool HasIssues => Missing.Length > 0 || Duplicates.Length > 0;
}
sealed record ModDependencyInfo(string Id, string Name, string[] Depends);

sealed record ModFileDetails(
    string Id,
    string Name,
    string Version,
    Dictionary<string, string> Depends,
    Dictionary<string, string> Breaks,
    string Environment,
    string Loader,
    string[] Provides)
{
    /// <summary>
    /// Builds a new array of the Depends keys on each access, dropping the mapped values.
    /// </summary>
    public string[] DependencyIds => [.. Depends.Keys];
}
