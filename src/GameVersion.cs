/*
 * Holds one catalog version with display labels; the Java label asks the runtime detector which
 * major version the Id requires.
 */
using System.Text.Json.Serialization;

namespace IxmeTia;

internal sealed record GameVersion(string Id, string Type, DateTimeOffset ReleaseTime)
{
    public string TypeLabel => Type switch { "release" => "正式版", "snapshot" => "快照", _ => "历史版本" };

    [JsonIgnore]
    public string JavaLabel => $"Java {JavaRuntimeDetector.RequiredJavaMajor(Id)}";

    [JsonIgnore]
    public int InstanceCount { get; set; }
}

internal sealed record VersionCatalog(GameVersion[] Versions);
