/*
 * Shows a fixed-size window where the user picks a client folder and runs one of three jobs on it:
 * install then update, update alone, or play. Each button hands its job to Run. Run disables every
 * button, runs the job on a pool thread with the shared closing token, and shows the job's
 * returned text or its exception message on the status line. Progress reports from all jobs go
 * through one Progress instance, which carries them back to the bar and the status line. The
 * verified field keeps the manifest from the last successful update until the folder changes, so
 * Play can skip a fresh update.
 */
using DormeTia.Update;

namespace DormeTia.Launcher;

/// <summary>The launcher window: the client folder and the library's jobs (install, check / update, play).</summary>
public sealed class LauncherForm : Form
{
    readonly Updater updater; readonly ClientInstaller installer = new(new HttpsClientArchive());
    readonly TextBox folder = new() { ReadOnly = true, Text = ClientInstaller.DefaultDirectory, Bounds = new(12, 32, 430, 23) };
    readonly Button browse = new() { Text = "Browse…", Bounds = new(450, 31, 98, 25) }, install = new() { Text = "Install Client", Bounds = new(12, 68, 140, 30) },
        update = new() { Text = "Check / Update", Bounds = new(160, 68, 140, 30) }, play = new() { Text = "Play", Bounds = new(408, 68, 140, 30) };
    readonly ProgressBar bar = new() { Bounds = new(12, 112, 536, 20) };
    readonly Label status = new() { Text = "Ready.", Bounds = new(12, 140, 536, 40), AutoEllipsis = true };
    /// <summary>
    /// closing is cancelled when the window closes, so a running job sees its token change.
    /// progress is built in the constructor on the UI thread because Progress&lt;T&gt; captures the
    /// synchronization context that is current when it is constructed.
    /// </summary>
    readonly CancellationTokenSource closing = new(); readonly IProgress<UpdateProgress> progress;
    /// <summary>
    /// Holds the manifest returned by the last Update in the current folder. Null means Play must
    /// update before it launches, and Browse resets it to null.
    /// </summary>
    Manifest? verified;

    public LauncherForm(string[] args)
    {
        // The approved paths and the publisher's public key ship beside the program.
        var settings = AppContext.BaseDirectory; var candidate = Array.IndexOf(args, "--candidate");
        // Every non-blank line of managed-files.txt, trimmed, becomes an approved path. If the
        // file is missing, ReadAllLines throws and the form is never built.
        var policy = new Policy(File.ReadAllLines(Path.Combine(settings, "managed-files.txt")).Select(l => l.Trim()).Where(l => l.Length > 0));
        // Example: args ["--candidate", "rel"] gives index 0, and 0 + 1 < 2, so a CandidateFeed is
        // used on the full path of rel. A trailing --candidate with no path after it falls back to
        // HttpsFeed.
        IFeed feed = candidate >= 0 && candidate + 1 < args.Length ? new CandidateFeed(Path.GetFullPath(args[candidate + 1])) : new HttpsFeed();
        updater = new(policy, File.ReadAllText(Path.Combine(settings, "update-key.pem")), feed);
        // Reports that arrive after the window is disposed are dropped. The percent is clamped
        // because ProgressBar.Value throws for values outside its default range of 0 to 100.
        progress = new Progress<UpdateProgress>(p => { if (!IsDisposed) { status.Text = p.Message; bar.Value = Math.Clamp(p.Percent, 0, 100); } });
        Text = "DormeTia Launcher"; ClientSize = new(560, 190); FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
        Controls.AddRange([new Label { Text = "Client folder", Bounds = new(12, 12, 300, 18) }, folder, browse, install, update, play, bar, status]);
        browse.Click += (_, _) => Browse();
        // Install is always followed by a full update, so the status ends with the update's
        // version line and verified is set.
        install.Click += (_, _) => Run(async (root, cancel) =>
        {
            await installer.Install(root, progress, cancel);
            return await Update(root, cancel);
        });
        update.Click += (_, _) => Run(Update);
        play.Click += (_, _) => Run(async (root, cancel) =>
        {
            // With a verified manifest the game starts straight from it. Otherwise UpdateAndLaunch
            // updates and starts the game in one call, and verified is left unchanged.
            var game = verified is { } manifest ? Updater.Launch(root, manifest) : (await updater.UpdateAndLaunch(root, progress, cancel)).Process;
            return $"Game started (process {game.Id}).";
        });
        FormClosing += (_, _) => closing.Cancel();
    }

    async Task<string> Update(string root, CancellationToken cancel)
    {
        // The manifest is stored so that a later Play can launch without running another update.
        var result = await updater.Update(root, progress, cancel); verified = result.Manifest;
        return $"Version {result.Manifest.Version} · {result.ChangedFiles:N0} files changed.";
    }

    void Browse()
    {
        using var dialog = new FolderBrowserDialog { SelectedPath = folder.Text, Description = "Choose the client folder" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var root = dialog.SelectedPath;
        // An accepted or recognised client is taken for updates, an empty folder for Install Client.
        bool fits; try { fits = updater.CanSelect(root) || !Directory.EnumerateFileSystemEntries(root).Any(); } catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException) { fits = false; }
        if (!fits) { status.Text = "This is not a recognised MU Sol client. Choose the accepted installation."; return; }
        // verified is cleared because the stored manifest belonged to the previous folder.
        folder.Text = root; verified = null; status.Text = "Client folder chosen.";
    }

    /// <summary>Runs one job off the UI thread with the buttons disabled; its result or error shows in the status line.</summary>
    async void Run(Func<string, CancellationToken, Task<string>> job)
    {
        Button[] buttons = [browse, install, update, play]; foreach (var b in buttons) b.Enabled = false;
        // The folder text is read here on the UI thread, before Task.Run, because the job runs on
        // a pool thread that must not touch controls.
        var root = folder.Text; string text;
        try { text = await Task.Run(() => job(root, closing.Token)); }
        catch (Exception ex) { text = ex.Message; }
        // If the window closed while the job ran, the controls are gone and are left alone.
        if (IsDisposed) return;
        status.Text = text; foreach (var b in buttons) b.Enabled = true;
    }
}
