namespace ScoobyReMasked;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // Handled before ApplicationConfiguration.Initialize, so this mode never opens a window.
        // Exit codes: 0 done, 1 error, 2 holes left, 3 disc refused.
        if (args.Length == 3 && args[0] == "--extract")
        {
            // Background mode started by the launcher: fill the game folder from
            // the user's own copy of the disc. A log next to the game data records
            // what happened, since the returning launcher has no console.
            var log = new List<string>();
            try
            {
                using var disc = GcDisc.Open(args[1]);
                log.Add($"game {disc.GameId} rev {disc.Revision} \"{disc.Title}\" problem=\"{disc.Problem()}\"");
                // The log is written before returning so the launcher can show the problem as its
                // last line.
                if (disc.Problem().Length > 0) { Write(args[2], log); return 3; }
                int n = disc.Extract(args[2], (done, total, name) =>
                {
                    // Keeps the log short, with one line whenever done is a multiple of 500.
                    if (done % 500 == 0) log.Add($"{done}/{total} {name}");
                }, default);
                log.Add($"extracted {n} files, holes {disc.Holes}");
                Write(args[2], log);
                return disc.Holes == 0 ? 0 : 2;
            }
            catch (Exception e) { log.Add("ERROR " + e); Write(args[2], log); return 1; }
        }

        ApplicationConfiguration.Initialize();

        int si = Array.IndexOf(args, "--shots");
        string? shots = si >= 0 && si + 1 < args.Length ? args[si + 1] : null;
        var form = new MainForm(shots);
        // `--selftest`: open, let the surface paint once, close.
        if (args.Contains("--selftest"))
            form.Shown += (_, _) => form.Close();
        Application.Run(form);
        return 0;
    }

    static void Write(string dir, List<string> log)
    {
        Directory.CreateDirectory(dir);
        File.WriteAllLines(Path.Combine(dir, "extract.log"), log);
    }
}
