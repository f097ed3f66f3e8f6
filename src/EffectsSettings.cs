/*
 * Reads and prepares Efectos.ini in the client folder: plain name=value lines, of which the
 * launcher owns Tamano (effect size) and Brillo (brightness). Other lines are kept byte for byte,
 * since the file is read and written as Latin-1, which maps every byte to one character.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

public static class EffectsSettings {
    private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
    /// <summary>
    /// Returns the integer under name, or fallback when the file or the entry is missing, the value
    /// is no integer, or it lies outside min..max.
    /// </summary>
    public static int Read(string root, string name, int fallback, int min, int max) {
        string path = Path.Combine(root, "Efectos.ini");
        if (!File.Exists(path)) return fallback;
        foreach (string line in File.ReadAllLines(path, Latin1)) {
            int value;
            if (Holds(line, name)) return int.TryParse(line.Substring(line.IndexOf('=') + 1).Trim(), out value) && value >= min && value <= max ? value : fallback;
        }
        return fallback;
    }
    /// <summary>True when line is a name=value entry for name; Read and Prepare agree through it.</summary>
    private static bool Holds(string line, string name) {
        int equals = line.IndexOf('=');
        return equals >= 0 && line.Substring(0, equals).Trim() == name;
    }
    /// <summary>
    /// Returns the new content of Efectos.ini with Tamano and Brillo set and every other line kept.
    /// </summary>
    public static byte[] Prepare(string root, int scale, int brightness) {
        string path = Path.Combine(root, "Efectos.ini");
        var lines = new List<string>(File.Exists(path) ? File.ReadAllLines(path, Latin1) : new string[0]);
        var values = new Dictionary<string, int> { { "Tamano", scale }, { "Brillo", brightness } };
        foreach (var entry in values) {
            int index = lines.FindIndex(l => Holds(l, entry.Key));
            if (index >= 0) lines[index] = entry.Key + "=" + entry.Value; else lines.Add(entry.Key + "=" + entry.Value);
        }
        return Latin1.GetBytes(string.Join("\r\n", lines) + "\r\n");
    }
}
