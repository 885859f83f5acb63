using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace ScoobyReMasked.Tests;

public class LauncherTests
{
    [Fact]
    public void SelftestSavesAPictureOfTheWindow()
    {
        string shots = Path.Combine(DiscImage.Temp(), "shots");
        Assert.Equal(0, DiscImage.Run($"--selftest --shots \"{shots}\""));
        using var shot = new Bitmap(Path.Combine(shots, "launcher.png"));
        // More than one distinct colour shows the picture is not a blank fill.
        Assert.True(Enumerable.Range(0, shot.Width * shot.Height).Select(i => shot.GetPixel(i % shot.Width, i / shot.Width)).Distinct().Count() > 1);
    }

    [Fact]
    public void InstallChecksTheDiscThenFillsTheGameFolder()
    {
        string dir = DiscImage.Temp(), other = Path.Combine(dir, "other.iso"), empty = Path.Combine(dir, "empty.iso"), disc = Path.Combine(dir, "disc.iso");
        // The launcher uses config.ini and the game folder beside the test assembly, so both are
        // reset here first.
        string game = Path.Combine(AppContext.BaseDirectory, "game"), ini = Path.Combine(AppContext.BaseDirectory, "config.ini");
        File.WriteAllBytes(other, DiscImage.Make("GALE01"));
        File.WriteAllBytes(disc, DiscImage.Make());
        File.WriteAllBytes(empty, []);
        File.WriteAllText(ini, $"[game]\npath = {Path.Combine(disc, "game")}\n");  // under a file: no folder, no log
        if (Directory.Exists(game))
            Directory.Delete(game, true);
        var states = new List<string>();
        var window = new Thread(() =>
        {
            // This form is created while config.ini points under a file. The next is created after
            // the file is deleted and installs into the game folder.
            var blocked = new MainForm(null);
            File.Delete(ini);
            var form = new MainForm(null);
            // Installs run from Shown, so the message loop is already running when each await
            // resumes on the window thread.
            form.Shown += async (_, _) =>
            {
                try
                {
                    await blocked.Install(disc);
                    states.Add(blocked.State);
                    await form.Install(other);
                    states.Add(form.State);
                    await form.Install(empty);
                    // Only the text before the colon is compared.
                    states.Add(form.State.Split(':')[0]);
                    // A refused disc must not create the game folder.
                    states.Add(Directory.Exists(game) ? "started" : "not started");
                    await form.Install(disc);
                    states.Add(form.State);
                }
                finally { form.Close(); }  // a failed step ends the window, not hangs it
            };
            Application.Run(form);
        });
        // Windows Forms windows need a single-threaded apartment thread.
        window.SetApartmentState(ApartmentState.STA);
        window.Start();
        window.Join();
        Assert.Equal(["The game could not be installed: no log (exit code 1)", "That is GALE01 (Scooby-Doo! Unmasked), not Scooby-Doo! Unmasked for the USA (G5DE78).", "That file can't be read as a disc image", "not started",
            $"The game is installed in {game} (extracted 2 files, holes 0)."], states);
        Assert.True(File.Exists(Path.Combine(game, "files", "sub", "b.bin")));
        // A successful install stores the game folder in a new config.ini.
        Assert.Equal(game, new GameConfig(ini).Get("game", "path"));
    }
}
