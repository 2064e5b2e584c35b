/*
 * Reads and writes JSON with one shared option set: indented output, and property names matched
 * without regard to case when reading.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FabricMultiChat.Launcher;

public static class JsonFiles
{
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };
    public static T? Read<T>(string path)
    {
        // A missing file returns default (null for reference types) instead of throwing, but
        // malformed JSON still throws from Deserialize.
        if (!File.Exists(path)) return default;
        return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options);
    }
    public static void Write<T>(string path, T value) =>
        AtomicFile.WriteText(path, JsonSerializer.Serialize(value, Options));
}
