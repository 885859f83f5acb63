using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace ScoobyReMasked;

/// <summary>
/// WinForms defaults to double buffering off, which repaints straight onto the
/// window and shows as flicker on every repaint. Both surfaces here are custom,
/// so they opt in.
/// </summary>
sealed class BufferedPanel : Panel
{
    /// <summary>
    /// ResizeRedraw repaints the whole surface on resize, so the gradient is redrawn to the new
    /// size.
    /// </summary>
    public BufferedPanel() { DoubleBuffered = true; ResizeRedraw = true; }
}

sealed class BufferedFlow : FlowLayoutPanel
{
    public BufferedFlow() { DoubleBuffered = true; ResizeRedraw = true; }
}

/// <summary>The launcher: installs the re-master's base game into the game folder from the user's own disc image.
/// The extraction runs in the program's background mode, so the window stays responsive while it works.
/// </summary>
sealed class MainForm : Form
{
    private readonly GameConfig config = new(Path.Combine(AppContext.BaseDirectory, "config.ini"));
    private readonly string folder;
    private readonly BufferedPanel surface = new() { Dock = DockStyle.Fill };
    private readonly BufferedFlow bar = new() { Dock = DockStyle.Bottom, Height = 48, Padding = new Padding(8) };
    private readonly Button choose = new() { Text = "Choose disc image…", AutoSize = true };
    public string State { get; private set; }

    public MainForm(string? shots)
    {
        Text = "Scooby ReMasked";
        ClientSize = new Size(640, 360);
        folder = config.Get("game", "path") ?? Path.Combine(AppContext.BaseDirectory, "game");
        // A main.dol under sys marks a finished install.
        State = File.Exists(Path.Combine(folder, "sys", "main.dol"))
            ? "The game is installed in " + folder + "."
            : "Choose your Scooby-Doo! Unmasked (USA) disc image (.iso or .ciso) to install the game.";
        surface.Paint += PaintSurface;
        choose.Click += async (_, _) =>
        {
            using var dialog = new OpenFileDialog { Filter = "GameCube disc image (*.iso;*.ciso)|*.iso;*.ciso" };
            if (dialog.ShowDialog(this) == DialogResult.OK)
                await Install(dialog.FileName);
        };
        bar.Controls.Add(choose);
        // Docking runs from the last-added control back, so the bar claims the bottom first and
        // the surface fills what remains.
        Controls.Add(surface);
        Controls.Add(bar);
        if (shots != null)
            Shown += (_, _) => SaveShot(shots);
    }

    /// <summary>Checks the disc, then fills the game folder from it in the background mode and reports its log.</summary>
    public async Task Install(string disc)
    {
        try
        {
            using var image = GcDisc.Open(disc);
            string problem = image.Problem();
            if (problem.Length > 0)
            {
                ShowState(problem);
                return;
            }
            ShowState($"Found {image.Title} ({image.GameId}, revision {image.Revision}): installing into {folder}…");
        }
        catch (Exception e)
        {
            ShowState("That file can't be read as a disc image: " + e.Message);
            return;
        }

        // Kept off until the child exits, so a second install cannot start into the same folder.
        choose.Enabled = false;
        // The program starts itself in its background mode, and the exit codes it returns are
        // mapped below.
        var start = new ProcessStartInfo(typeof(Program).Assembly.Location, $"--extract \"{disc}\" \"{folder}\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        int code;
        using (Process extract = Process.Start(start)!)
        {
            // WaitForExit blocks, so it runs on a pool thread. The await resumes on the UI thread,
            // where the control updates below have to happen.
            await Task.Run(extract.WaitForExit);
            code = extract.ExitCode;
        }
        string logFile = Path.Combine(folder, "extract.log");  // missing when the background mode died before writing it
        string[] log = File.Exists(logFile) ? File.ReadAllLines(logFile) : [$"no log (exit code {code})"];
        if (code == 0)
        {
            // The background mode returns 0 only after writing its "extracted" line, so Last finds
            // one.
            ShowState($"The game is installed in {folder} ({log.Last(l => l.StartsWith("extracted "))}).");
            config.SetString("game", "path", folder);
            config.Save();
        }
        else if (code == 2)
            ShowState($"The disc image is cut short ({log[^1]}): dump the disc again.");
        else
            ShowState("The game could not be installed: " + log[^1]);
        choose.Enabled = true;
    }

    private void ShowState(string text)
    {
        State = text;
        surface.Invalidate();
    }

    private void PaintSurface(object? sender, PaintEventArgs e)
    {
        Rectangle r = surface.ClientRectangle;
        if (r.Width == 0 || r.Height == 0)
            return;  // minimized: a gradient needs an area
        using var back = new LinearGradientBrush(r, Color.FromArgb(36, 24, 72), Color.FromArgb(214, 110, 32), LinearGradientMode.Vertical);
        using var title = new Font(Font.FontFamily, 26, FontStyle.Bold);
        e.Graphics.FillRectangle(back, r);
        e.Graphics.DrawString("Scooby ReMasked", title, Brushes.White, 24, 24);
        // The text box keeps 24 px at the sides and 12 below, starting under the title. On the 640
        // by 312 surface it is 592 by 216.
        e.Graphics.DrawString(State, Font, Brushes.White, new RectangleF(24, 84, r.Width - 48, r.Height - 96));
    }

    // Mono's Form.DrawToBitmap paints only the form's background, so each control is drawn on its own.
    private void SaveShot(string dir)
    {
        Directory.CreateDirectory(dir);
        using var shot = new Bitmap(ClientSize.Width, ClientSize.Height);
        using (Graphics g = Graphics.FromImage(shot))
            foreach (Control c in Controls)
                Draw(c, g, c.Location);
        shot.Save(Path.Combine(dir, "launcher.png"), ImageFormat.Png);
    }

    /// <summary>
    /// Child locations are relative to their parent, so offsets add up down the tree. Children are
    /// drawn after their parent, on top of it.
    /// </summary>
    private static void Draw(Control c, Graphics g, Point at)
    {
        using (var part = new Bitmap(c.Width, c.Height))
        {
            c.DrawToBitmap(part, new Rectangle(Point.Empty, c.Size));
            g.DrawImage(part, at);
        }
        foreach (Control child in c.Controls)
            Draw(child, g, at + (Size)child.Location);
    }
}
