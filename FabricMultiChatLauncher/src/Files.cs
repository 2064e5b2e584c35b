/*
 * Declares the data the launcher passes around: a download request with its expected hash,
 * algorithm and size, a progress report, a pack's JSON index with its file entries, and the record
 * kept for an installed profile. The pack classes map lowercase JSON keys through
 * JsonPropertyName. Their collections start empty, so a key missing from the JSON leaves an empty
 * collection rather than null.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FabricMultiChat.Launcher;

public sealed record Transfer(string Url, string Hash, string Algorithm, long Size, string Name);
public sealed record InstallProgress(string Stage, string Detail, double Percent);

public sealed class PackIndex
{
    [JsonPropertyName("formatVersion")] public int FormatVersion { get; set; }
    [JsonPropertyName("versionId")] public string VersionId { get; set; } = "";
    [JsonPropertyName("dependencies")] public Dictionary<string, string> Dependencies { get; set; } = [];
    [JsonPropertyName("files")] public List<PackFile> Files { get; set; } = [];
}

public sealed class PackFile
{
    [JsonPropertyName("path")] public string Path { get; set; } = "";
    [JsonPropertyName("hashes")] public Dictionary<string, string> Hashes { get; set; } = [];
    [JsonPropertyName("downloads")] public string[] Downloads { get; set; } = [];
    [JsonPropertyName("fileSize")] public long Size { get; set; }
    [JsonPropertyName("env")] public Dictionary<string, string> Env { get; set; } = [];
}

public sealed class InstallState
{
    public string ProfileId { get; set; } = "";
    public string PackHash { get; set; } = "";
    public string VersionId { get; set; } = "";
    public Dictionary<string, string> ManagedSha256 { get; set; } = [];
    public DateTimeOffset InstalledAt { get; set; }
    /// <summary>
    /// Nullable, so a missing value stays distinguishable from an explicit false.
    /// </summary>
    public bool? DiverToolsEnabled { get; set; }
}
