/*
 * Parses and rewrites only the [General] section of an INI-style file: Read returns its keys and
 * values, and Write replaces that section with the given map while copying every other section's
 * lines through unchanged, then saves atomically.
 */
namespace FabricMultiChat.Launcher;

public static class IniFile {
    public static Dictionary<string,string> Read(string path) {
        Dictionary<string,string> values = new(StringComparer.Ordinal);
        if (!File.Exists(path)) return values;
        bool general = true;
        foreach (var raw in File.ReadLines(path)) {
            var line = raw.Trim();
            if (line.StartsWith('[')) { general = line == "[General]"; continue; }
            if (!general || line.StartsWith(';') || line.StartsWith('#')) continue;
            var index = raw.IndexOf('=');
            // Values keep everything after the first '=' untrimmed, so "a = b" yields key "a" and
            // value " b"; a repeated key keeps its last value.
            if (index > 0) values[raw[..index].Trim()] = raw[(index+1)..];
        }
        return values;
    }

    public static void Write(string path, Dictionary<string,string> values) {
        List<string> nonGeneral = [];
        bool general = true;
        if (File.Exists(path)) {
            foreach (var raw in File.ReadLines(path)) {
                if (raw.TrimStart().StartsWith('[')) general = raw.Trim() == "[General]";
                if (!general) nonGeneral.Add(raw);
            }
        }
        // Keys are sorted ordinally and CR/LF is stripped from values so each entry stays on one
        // line.
        var builder = "[General]\n" + string.Join('\n', values.OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => $"{p.Key}={p.Value.Replace("\r", "").Replace("\n", "")}")) + "\n"
            + string.Join('\n', nonGeneral) + (nonGeneral.Count == 0 ? "" : "\n");
        AtomicFile.WriteText(path, builder);
    }
}
