/*
 * Checks GameConfig on INI text: each test writes a file into its own temporary folder, reads or
 * edits keys, then saves and compares the whole text with CRLF folded to LF.
 */
using Xunit;

namespace ScoobyReMasked.Tests;

public class ConfigTests
{
    /// <summary>
    /// The path is returned with the config so a test can read the saved text back.
    /// </summary>
    static (GameConfig Config, string Path) Load(string text)
    {
        string path = Path.Combine(DiscImage.Temp(), "config.ini");
        File.WriteAllText(path, text);
        return (new GameConfig(path), path);
    }

    [Fact]
    public void SetReplacesOnlyItsLineAndAddsMissingKeysAndSections()
    {
        // The note after path is dropped on replace, volume goes after speed but ahead of the two
        // blank lines, and the new audio section is added last after one blank line.
        var (config, path) = Load("# top\n[game]\npath = old # note\nspeed = 2\n\n\n[video]\nscale = 1\n");
        config.Set("game", "path", "new");
        config.Set("game", "volume", "5");
        config.Set("audio", "mute", "true");
        config.Save();
        Assert.Equal("# top\n[game]\npath = new\nspeed = 2\nvolume = 5\n\n\n[video]\nscale = 1\n\n[audio]\nmute = true\n",
            File.ReadAllText(path).Replace("\r\n", "\n"));
    }

    [Fact]
    public void GetIgnoresCommentsAndStripsMatchingQuotes()
    {
        var (config, _) = Load("[game]\na = \"one\" # note\nb = 'two'\nc = \"three'\n# d = 4\n");
        Assert.Equal("one", config.Get("game", "a"));
        Assert.Equal("two", config.Get("game", "b"));
        // Quotes that do not match stay part of the value.
        Assert.Equal("\"three'", config.Get("game", "c"));
        Assert.Null(config.Get("game", "d"));
        Assert.Null(config.Get("video", "a"));
    }

    [Fact]
    public void SetStringQuotesBackslashesSingly()
    {
        var (config, path) = Load("");
        // The value with backslashes is written in single quotes, the plain one in double quotes,
        // and Get gives the backslashes back unchanged.
        config.SetString("game", "path", @"C:\games\scooby");
        config.SetString("game", "name", "Scooby");
        config.Save();
        Assert.Equal("[game]\npath = 'C:\\games\\scooby'\nname = \"Scooby\"\n", File.ReadAllText(path).Replace("\r\n", "\n"));
        Assert.Equal(@"C:\games\scooby", config.Get("game", "path"));
    }

    [Fact]
    public void RemoveThenSaveIntoAMissingFolder()
    {
        // The new subfolder does not exist yet, so Save has to create it.
        string path = Path.Combine(DiscImage.Temp(), "new", "config.ini");
        var config = new GameConfig(path);
        config.Set("game", "path", "x");
        config.Set("game", "speed", "2");
        config.Remove("game", "path");
        config.Save();
        Assert.Equal("[game]\nspeed = 2\n", File.ReadAllText(path).Replace("\r\n", "\n"));
    }
}
