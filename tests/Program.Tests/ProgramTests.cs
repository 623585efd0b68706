/*
 * Drives the built exe and its classes from outside: two tests run Program.exe under mono with
 * command-line switches and check the files it leaves, one serves a manifest from an HttpListener
 * on the loopback address to UpdateService, and one builds a FloatingBar with no images. The
 * file-based tests each get a fresh temp folder from NewFolder, so runs share no files. RunExe
 * waits up to a minute and returns the exit code, failing the test if the process is still
 * running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// Runs the built exe the way a user does, UpdateService against a local server, and the toolbar
/// under Mono (the whole run is under xvfb-run).
/// </summary>
public class ProgramTests {
    private static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Program.exe");

    private static string NewFolder() {
        string folder = Path.Combine(Path.GetTempPath(), "program-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    private static int RunExe(params string[] args) {
        // Each argument is wrapped in double quotes so a path with spaces stays one argument.
        ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Exe + "\" \"" + string.Join("\" \"", args) + "\"") { UseShellExecute = false };
        using (Process process = Process.Start(start)) {
            Assert.True(process.WaitForExit(60000), "the exe did not end");
            return process.ExitCode;
        }
    }

    [Fact]
    public void ApplyUpdateReplacesTargetAfterOldProcessAndStartsIt() {
        string folder = NewFolder();
        string source = Path.Combine(folder, "new-version");
        string target = Path.Combine(folder, "installed");
        string started = Path.Combine(folder, "started.txt");
        // The new version is a shell script that writes its arguments to started.txt, which shows
        // how Apply started it.
        File.WriteAllText(source, "#!/bin/sh\necho \"$@\" > '" + started + "'\n");
        File.WriteAllText(target, "old version");
        Process.Start("chmod", "+x '" + source + "' '" + target + "'").WaitForExit();
        // sleep 1 plays the old process; RunExe returns only after Apply has waited for it, so it
        // must have exited by the next assertion.
        using (Process old = Process.Start("sleep", "1")) {
            Assert.Equal(0, RunExe("--apply-update", old.Id.ToString(), source, target));
            Assert.True(old.HasExited, "the update did not wait for the old process");
        }
        Assert.Equal(File.ReadAllText(source), File.ReadAllText(target));
        // The copied target starts without being waited on, so this polls for up to about ten
        // seconds (100 × 100 ms).
        for (int wait = 0; wait < 100 && !File.Exists(started); wait++) Thread.Sleep(100);
        // echo joins the arguments with spaces, giving the switch and the source path on one line.
        Assert.Equal("--update-started " + source, File.ReadAllText(started).Trim());
    }

    [Fact]
    public void UpdateCheckDownloadsOnlyANewerVersion() {
        string folder = NewFolder();
        string manifest = null;
        // A random port from 20000 to 59999 lowers the chance of clashing with another listener.
        int port = new Random().Next(20000, 60000);
        using (HttpListener listener = new HttpListener()) {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() => {
                try {
                    while (true) {
                        HttpListenerContext context = listener.GetContext();
                        // Every path except /manifest.json gets the fake exe body; manifest is
                        // read per request, so the test can change it between checks.
                        byte[] body = Encoding.UTF8.GetBytes(context.Request.Url.AbsolutePath == "/manifest.json" ? manifest : "new exe");
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                } catch (Exception) { }
            }) { IsBackground = true }.Start();
            UpdateService.Initialize("{\"ManifestUrl\":\"http://127.0.0.1:" + port + "/manifest.json\"}", folder, Path.Combine(folder, "Program.exe"));
            // A manifest naming exactly the running version is not newer (CheckAsync compares with
            // <=), so it returns null and downloads nothing.
            manifest = "{\"Version\":\"" + typeof(UpdateService).Assembly.GetName().Version + "\",\"Url\":\"files/Program.exe\"}";
            Assert.Null(UpdateService.CheckAsync().Result);
            Assert.False(File.Exists(UpdateService.DownloadPath));
            // The relative Url resolves against the manifest URL to /files/Program.exe, whose body
            // lands in update under the folder.
            manifest = "{\"Version\":\"99.0.0.0\",\"Url\":\"files/Program.exe\"}";
            Assert.Equal("99.0.0.0", UpdateService.CheckAsync().Result);
            Assert.Equal("new exe", File.ReadAllText(Path.Combine(folder, "update", "Program.exe")));
        }
    }

    [Fact]
    public void SelfTestSeedsDataFolderAndReportsTheStandIn() {
        string folder = NewFolder();
        File.WriteAllText(Path.Combine(folder, "glossary.txt"), "kept=as is");
        // The existing glossary.txt must survive the seeding; the self-test is expected to exit
        // with 1 and write its findings to self-test.txt.
        Assert.Equal(1, RunExe("--self-test", folder));
        byte[] config = File.ReadAllBytes(Path.Combine(folder, "config.json"));
        // config.json must begin with the UTF-8 byte order mark.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, new[] { config[0], config[1], config[2] });
        Assert.Contains("\"TargetLanguage\": \"th\"", Encoding.UTF8.GetString(config));
        Assert.Equal("kept=as is", File.ReadAllText(Path.Combine(folder, "glossary.txt")));
        Assert.Contains("Windows PowerShell", File.ReadAllText(Path.Combine(folder, "self-test.txt")));
    }

    [Fact]
    public void ToolbarKeepsCloseButtonAtRightEndAndSwitchesModes() {
        using (FloatingBar bar = new FloatingBar(null, null, null)) {
            GlyphButton star = bar.AddButton("Star", "donate");
            bar.AddButton("Eye", "dim");
            bar.CreateControl();
            // Repeated folding must keep putting the close button back at the right end.
            for (int turn = 0; turn < 3; turn++) {
                bar.Fold(true);
                Assert.False(bar.CloseButton.Visible);
                // Folded, ClientSize is BarHeight by BarHeight.
                Assert.Equal(bar.ClientSize.Height, bar.ClientSize.Width);
                bar.Fold(false);
                Assert.Equal(bar.ClientSize.Width - bar.CloseButton.Width - 1, bar.CloseButton.Left);
                Assert.True(star.Right <= bar.CloseButton.Left);
            }
            bar.SetInteractive(true);
            Assert.True(bar.InteractiveMode);
            bar.SetInteractive(false);
            Assert.False(bar.InteractiveMode);
            bar.Dimmed = true;
            Assert.True(bar.Opacity < 1);
            bar.Dimmed = false;
            Assert.Equal(1.0, bar.Opacity);
        }
    }
}
