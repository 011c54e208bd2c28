/*
 * Records that System.Text.Json fills from Modrinth API responses: a search result holds project
 * hits, and a version holds its files (each with hashes) and its dependencies. Attributes map
 * snake_case JSON fields onto the properties.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxmeTia;

/// <summary>
/// When built from JSON, a missing slug or project_type keeps the empty-string default instead of
/// null.
/// </summary>
internal sealed record ModrinthHit(
    [property: JsonPropertyName("project_id")] string ProjectId,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("downloads")] int Downloads,
    [property: JsonPropertyName("icon_url")] string IconUrl,
    [property: JsonPropertyName("slug")] string Slug = "",
    [property: JsonPropertyName("project_type")] string ProjectType = "");

internal sealed record ModrinthSearch(
    [property: JsonPropertyName("total_hits")] int TotalHits,
    [property: JsonPropertyName("hits")] ModrinthHit[] Hits);

/// <summary>
/// A missing project_id becomes empty and a missing date_published becomes default(DateTimeOffset).
/// Parameters without attributes, such as Files, bind under their own names according to the
/// caller's serializer options.
/// </summary>
internal sealed record ModrinthVersion(
    string Id,
    string Name,
    [property: JsonPropertyName("version_number")] string VersionNumber,
    ModrinthFile[] Files,
    ModrinthDependency[] Dependencies,
    [property: JsonPropertyName("project_id")] string ProjectId = "",
    [property: JsonPropertyName("date_published")] DateTimeOffset DatePublished = default)
{
    /// <summary>
    /// This is an init property rather than a constructor parameter, so it stays null when
    /// version_type is absent.
    /// </summary>
    [JsonPropertyName("version_type")]
    public string VersionType { get; init; }
}

internal sealed record ModrinthFile(bool Primary, string Url, string Filename, long Size, ModrinthHashes Hashes);

internal sealed record ModrinthHashes(string Sha1, string Sha512);

/// <summary>
/// DependencyType is kept as a raw string, so any value in the response is accepted as is.
/// </summary>
internal sealed record ModrinthDependency(
    [property: JsonPropertyName("project_id")] string ProjectId,
    [property: JsonPropertyName("version_id")] string VersionId,
    [property: JsonPropertyName("dependency_type")] string DependencyType);
