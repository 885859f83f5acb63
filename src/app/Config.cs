using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ScoobyReMasked;

/// <summary>Line-based editor for an ini-style config file.
/// Only the lines of keys that are set or removed change, so comments and layout elsewhere survive.
/// Text after a "#" counts as a comment.  Missing keys are added at the end of their section, and missing sections at
/// the end of the file.
/// </summary>
internal sealed class GameConfig(string path)
{
    /// <summary>
    /// Only the lines list is written back, so the path is kept for Save.
    /// </summary>
    private readonly string path = path;
    private readonly List<string> lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : [];

    private static string Strip(string line)
    {
        int at = line.IndexOf('#');
        return (at < 0 ? line : line[..at]).Trim();
    }

    // Returns the [NAME] section as (tag line, one-past-last line); first match wins, next section or EOF otherwise.
    private (int Start, int End) Section(string section)
    {
        int start = lines.FindIndex(l => Strip(l) == "[" + section + "]");
        if (start < 0)
            return (-1, -1);
        // Any line whose text starts with "[" ends the section, even one that is not a well-formed
        // tag.
        int end = lines.FindIndex(start + 1, l => Strip(l).StartsWith('['));
        return (start, end < 0 ? lines.Count : end);
    }

    private int KeyLine(string section, string key)
    {
        (int start, int end) = Section(section);
        if (start >= 0)
            for (int i = start + 1; i < end; i++)
            {
                string t = Strip(lines[i]);
                // The "=" must follow the key after optional spaces, so key "foo" matches "foo =
                // 1" but not "foobar = 1".
                if (t.StartsWith(key) && t[key.Length..].TrimStart().StartsWith('='))
                    return i;
            }
        return -1;
    }

    /// <summary>Value with matching surrounding quotes removed.  Null when the key is not in the file.</summary>
    public string? Get(string section, string key)
    {
        int at = KeyLine(section, key);
        if (at < 0)
            return null;
        string t = Strip(lines[at]);
        t = t[(t.IndexOf('=') + 1)..].Trim();
        // Quotes are removed only when the first and last characters are the same quote: "abc"
        // gives abc, while 'abc" is returned unchanged.
        return t.Length >= 2 && (t[0] == '"' || t[0] == '\'') && t[^1] == t[0] ? t[1..^1] : t;
    }

    /// <summary>Sets an already-formatted literal, replacing the key's line or adding it at the end of its section.</summary>
    public void Set(string section, string key, string raw)
    {
        string text = key + " = " + raw;
        int at = KeyLine(section, key);
        if (at >= 0)
        {
            lines[at] = text;
            return;
        }

        (int start, int end) = Section(section);
        if (start < 0)
        {
            // Separates a new section from the previous one with one blank line, unless the file
            // is empty or already ends in a blank line.
            if (lines.Count > 0 && lines[^1].Length > 0)
                lines.Add("");
            lines.Add("[" + section + "]");
            lines.Add(text);
            return;
        }
        while (end > start + 1 && lines[end - 1].Trim().Length == 0)
            end--;
        lines.Insert(end, text);
    }

    public void Remove(string section, string key)
    {
        int at = KeyLine(section, key);
        if (at >= 0)
            lines.RemoveAt(at);
    }

    public void SetString(string section, string key, string value) =>
        Set(section, key, value.Contains('\\') ? "'" + value.Replace("'", "") + "'" : "\"" + value.Replace("\"", "") + "\"");

    public void Save()
    {
        // Creates the folder first, so saving works when it does not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllLines(path, lines);
    }
}
