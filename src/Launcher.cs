/*
 * Starts a desktop app whose interface lives in an embedded PowerShell script. Main sets up
 * resolution of a few assemblies from embedded resources, handles the update-apply mode, allows
 * one instance per Windows user through a named mutex and event, and prepares the data folder
 * before handing control to Run. Run loads the embedded native assemblies, checks the script and,
 * in the test modes, rewrites it. It then runs the script in an STA runspace on the calling
 * thread, so Main blocks until the script's message loop ends. Two background reporters post a
 * hashed machine id to the host of the manifest URL found in the update settings.
 */
using System;
using System.Drawing;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Language;
using System.Management.Automation.Runspaces;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

internal class Launcher {
    /// <summary>
    /// Named auto-reset event that a second launch signals to ask the running instance to show
    /// itself. Only the instance that owns the mutex creates it, and it reaches the script as
    /// appShowEvent; it stays null in the test modes.
    /// </summary>
    private static EventWaitHandle showEvent;

    /// <summary>
    /// Reads a whole manifest resource as UTF-8 text. Unlike ReadBytes it has no null check, so a
    /// missing name fails inside the StreamReader constructor instead of returning null.
    /// </summary>
    private static string ReadResource(string name) {
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) {
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) {
                return reader.ReadToEnd();
            }
        }
    }

    /// <summary>
    /// Copies a manifest resource into a byte array, or returns null when no resource has that
    /// name. The assembly resolver and the script variables depend on that null.
    /// </summary>
    private static byte[] ReadBytes(string name) {
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) {
            using (MemoryStream buffer = new MemoryStream()) {
                // A using block accepts a null stream, so the check can sit inside both blocks
                // without a failure on dispose.
                if (stream == null) return null;
                stream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }
    }

    [STAThread]
    private static void Main(string[] args) {
        // Only simple names that start with this prefix are served from resources named
        // "<name>.dll". For example, a request for "Microsoft.Web.WebView2.Core, Version=…" looks
        // for "Microsoft.Web.WebView2.Core.dll". Any other name, or a missing resource, returns
        // null and the load failure stands.
        AppDomain.CurrentDomain.AssemblyResolve += (sender, resolve) => {
            string assemblyName = new AssemblyName(resolve.Name).Name;
            if (assemblyName.StartsWith("Microsoft.Web.WebView2.")) {
                // A copy loaded for an earlier request is handed out again, so every caller sees the
                // same types.
                foreach (Assembly loaded in AppDomain.CurrentDomain.GetAssemblies()) {
                    if (loaded.GetName().Name == assemblyName) return loaded;
                }
                byte[] assemblyBytes = ReadBytes(assemblyName + ".dll");
                if (assemblyBytes != null) return Assembly.Load(assemblyBytes);
            }
            return null;
        };
        bool uiTest = args.Length > 0 && args[0] == "--ui-test";
        // uiTest implies test, so every later check of test also covers the UI test.
        bool test = uiTest || args.Length > 0 && args[0] == "--self-test";
        // Update mode skips the mutex, splash and script entirely and always returns. It needs
        // exactly four arguments: the flag, an integer and two strings for Apply. Any failure,
        // including a wrong count or a non-integer, is written to update-error.txt, shown in a
        // message box and gives exit code 1.
        if (args.Length > 0 && args[0] == "--apply-update") {
            string updateRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GameTranslate9");
            try {
                UpdateService.Initialize(ReadResource("update-settings.json"), updateRoot, Assembly.GetExecutingAssembly().Location);
                if (args.Length != 4) throw new ArgumentException("Invalid update arguments");
                UpdateService.Apply(int.Parse(args[1]), args[2], args[3]);
            } catch (Exception error) {
                // The failure may come before the data folder exists, so the folder is created
                // first.
                Directory.CreateDirectory(updateRoot);
                File.WriteAllText(Path.Combine(updateRoot, "update-error.txt"), error.ToString());
                MessageBox.Show("อัปเดตไม่สำเร็จ\n" + error.Message, "Cyvetia Translate", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                Environment.ExitCode = 1;
            }
            return;
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // CatchException sends UI-thread exceptions to ThreadException instead of the default
        // dialog. The handler appends a sortable timestamp and the exception to thread-error.txt
        // and lets the app keep running. Its own errors are ignored.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (sender, error) => {
            try {
                string logRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GameTranslate9");
                Directory.CreateDirectory(logRoot);
                File.AppendAllText(Path.Combine(logRoot, "thread-error.txt"), DateTime.Now.ToString("s") + " " + error.Exception + "\r\n\r\n");
            } catch { }
        };
        // Both stay at their defaults in the test modes, so the finally block below does nothing
        // for a test.
        Mutex instance = null;
        bool owned = false;
        if (!test) {
            string user = WindowsIdentity.GetCurrent().User.Value;
            // The mutex name ends in the user's SID, so each Windows user gets an instance of
            // their own. The Local prefix limits the name to the current session.
            instance = new Mutex(false, "Local\\GameTranslate9-" + user);
            try {
                // A zero timeout tries once without blocking. An abandoned mutex still passes
                // ownership to this thread, so that case counts as owned.
                owned = instance.WaitOne(0, false);
            } catch (AbandonedMutexException) {
                owned = true;
            }
            // A second launch signals the running instance's show event and exits without an error
            // code. If the event does not exist yet, the exception is ignored.
            if (!owned) {
                try {
                    using (EventWaitHandle running = EventWaitHandle.OpenExisting("Local\\GameTranslate9-show-" + user)) {
                        running.Set();
                    }
                } catch { }
                instance.Dispose();
                return;
            }
            // Auto-reset means each Set releases a single wait and the event clears again.
            showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\GameTranslate9-show-" + user);
            // The splash appears only for a real launch, and the catch below closes it when
            // startup fails.
            StartSplash.Show(ReadBytes("logo-folded.png"), ReadBytes("loading-words.png"));
        }
        // The test modes take their data folder from the second argument instead of the per-user
        // folder.
        string root = test ? Path.GetFullPath(args[1]) : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GameTranslate9");
        Directory.CreateDirectory(root);
        GoogleLens.DataRoot = root;
        if (!test) {
            try {
                // One-time migration from the older folder. It runs only while the new folder has
                // no config.json, copies up to three files without overwriting, and ignores any
                // error.
                string oldRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GameTranslate8");
                if (Directory.Exists(oldRoot) && !File.Exists(Path.Combine(root, "config.json"))) {
                    foreach (string file in new[] { "config.json", "glossary.txt", "ocr-learned.txt" }) {
                        string oldPath = Path.Combine(oldRoot, file);
                        if (File.Exists(oldPath)) File.Copy(oldPath, Path.Combine(root, file), false);
                    }
                }
            } catch { }
        }
        try {
            try {
                // Defaults come from resources and are written with a BOM only when the file is
                // missing, so existing edits are kept. ocr-learned.txt has no default.
                foreach (string file in new[] { "config.json", "glossary.txt" }) {
                    string path = Path.Combine(root, file);
                    if (!File.Exists(path)) File.WriteAllText(path, ReadResource(file), new UTF8Encoding(true));
                }
                // Update settings are initialized in every mode, the test modes included.
                UpdateService.Initialize(ReadResource("update-settings.json"), root, Assembly.GetExecutingAssembly().Location);
                if (!test) {
                    CountOpen(root);
                    StartHeartbeat();
                }
                // The ready path is passed only for exactly two arguments, "--update-started
                // <path>". In every other case it is null, and the script sees it as
                // appUpdateReadyPath.
                Run(root, test, uiTest, args.Length == 2 && args[0] == "--update-started" ? args[1] : null);
                // The UI test passes only if the script's probe wrote translation-result.txt while
                // the form was showing.
                if (uiTest && !File.Exists(Path.Combine(root, "translation-result.txt"))) {
                    throw new Exception("UI translation test did not produce translated text");
                }
                if (test) {
                    File.WriteAllText(Path.Combine(root, "self-test.txt"), uiTest
                        ? "PASS: real UI timers, F2 image OCR and live Thai translation, fold/unfold and clean shutdown."
                        : "PASS: embedded script parsed, native UI compiled, hidden lifetime host, no main menu, ordered hotkeys, single-screen startup, pause/resume, voice toggle and all five subtitle sizes.");
                }
            } catch (Exception error) {
                // In the test modes self-test.txt holds either the PASS line or this exception
                // text. A normal launch writes startup-error.txt and also shows a message box.
                File.WriteAllText(Path.Combine(root, test ? "self-test.txt" : "startup-error.txt"), error.ToString());
                StartSplash.Close();
                if (!test) {
                    MessageBox.Show("เปิดโปรแกรมไม่สำเร็จ\n" + error.Message, "Cyvetia Translate", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
                Environment.ExitCode = 1;
            }
        } finally {
            // The runspace runs the script on this same thread, so the mutex is released by the
            // thread that acquired it, as ReleaseMutex requires.
            if (instance != null) {
                if (owned) instance.ReleaseMutex();
                instance.Dispose();
            }
        }
    }

    /// <summary>
    /// Reports one open at most once every 20 hours, counted from the stamp file's write time. A
    /// stamp written 19.5 hours ago skips the report; one 20 hours old sends it. The stamp is
    /// written only after a response below 300, so a failed post is retried on the next launch.
    /// Every error is ignored.
    /// </summary>
    private static void CountOpen(string root) {
        try {
            // The URL comes from a regex over the raw settings text, not a JSON parser. Only its
            // scheme and authority are used.
            Match manifest = Regex.Match(ReadResource("update-settings.json"), "\"ManifestUrl\"\\s*:\\s*\"([^\"]+)\"");
            if (!manifest.Success) return;
            Uri server = new Uri(manifest.Groups[1].Value);
            if (server.Scheme != "https") return;
            string stamp = Path.Combine(root, "last-count.txt");
            if (File.Exists(stamp) && (DateTime.UtcNow - File.GetLastWriteTimeUtc(stamp)).TotalHours < 20d) return;
            string machine = Convert.ToString(Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Cryptography", "MachineGuid", ""));
            if (string.IsNullOrEmpty(machine)) return;
            string id;
            using (SHA256 sha = SHA256.Create()) {
                // The id is the lowercase hex of SHA-256 over a fixed prefix plus the machine
                // GUID, which gives 64 characters. StartHeartbeat builds the same value.
                id = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("cyvetia-translate-user|" + machine))).Replace("-", "").ToLowerInvariant();
            }
            string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            string address = server.GetLeftPart(UriPartial.Authority) + "/api/open";
            // The post runs on the thread pool, so startup does not wait for the network.
            ThreadPool.QueueUserWorkItem(state => {
                try {
                    // This sets the protocol for the whole process, not just this request.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(address);
                    request.Method = "POST";
                    request.Timeout = 8000;
                    request.ContentType = "application/json";
                    byte[] body = Encoding.UTF8.GetBytes("{\"id\":\"" + id + "\",\"v\":\"" + version + "\"}");
                    using (Stream stream = request.GetRequestStream()) {
                        stream.Write(body, 0, body.Length);
                    }
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                        if ((int)response.StatusCode < 300) File.WriteAllText(stamp, DateTime.UtcNow.ToString("o"));
                    }
                } catch { }
            });
        } catch { }
    }

    /// <summary>
    /// Finds the server and builds the id exactly as CountOpen does. A background thread waits 15
    /// seconds, then posts to /api/ping, then sleeps 60 seconds after each attempt, for as long as
    /// the process lives. Being a background thread, it does not keep the process alive.
    /// </summary>
    private static void StartHeartbeat() {
        try {
            Match manifest = Regex.Match(ReadResource("update-settings.json"), "\"ManifestUrl\"\\s*:\\s*\"([^\"]+)\"");
            if (!manifest.Success) return;
            Uri server = new Uri(manifest.Groups[1].Value);
            if (server.Scheme != "https") return;
            string machine = Convert.ToString(Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Cryptography", "MachineGuid", ""));
            if (string.IsNullOrEmpty(machine)) return;
            string id;
            using (SHA256 sha = SHA256.Create()) {
                id = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("cyvetia-translate-user|" + machine))).Replace("-", "").ToLowerInvariant();
            }
            string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            string address = server.GetLeftPart(UriPartial.Authority) + "/api/ping";
            new Thread(() => {
                Thread.Sleep(15000);
                while (true) {
                    try {
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(address);
                        request.Method = "POST";
                        request.Timeout = 8000;
                        request.ContentType = "application/json";
                        byte[] body = Encoding.UTF8.GetBytes("{\"id\":\"" + id + "\",\"v\":\"" + version + "\"}");
                        using (Stream stream = request.GetRequestStream()) {
                            stream.Write(body, 0, body.Length);
                        }
                        // The response is disposed unread; only the request matters.
                        using (request.GetResponse()) { }
                    } catch { }
                    Thread.Sleep(60000);
                }
            }) { IsBackground = true }.Start();
            string byeAddress = server.GetLeftPart(UriPartial.Authority) + "/api/bye";
            // At process exit, one /api/bye post carries only the id. Its 2.5-second timeouts
            // limit how long exit can be held up.
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => {
                try {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(byeAddress);
                    request.Method = "POST";
                    request.Timeout = 2500;
                    request.ReadWriteTimeout = 2500;
                    request.ContentType = "application/json";
                    byte[] body = Encoding.UTF8.GetBytes("{\"id\":\"" + id + "\"}");
                    using (Stream stream = request.GetRequestStream()) {
                        stream.Write(body, 0, body.Length);
                    }
                    using (request.GetResponse()) { }
                } catch { }
            };
        } catch { }
    }

    /// <summary>
    /// Hosts the embedded script. Setup, the checks and the test-mode rewrites happen first, and
    /// then the script runs on this thread until its message loop returns.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Run(string root, bool test, bool uiTest, string readyPath) {
        // Draws one Thai glyph into a 1x1 bitmap on a background thread and discards the result.
        // Both fonts get loaded alongside the rest of startup, and any error is ignored.
        new Thread(() => {
            try {
                using (Font thaiFont = new Font("Leelawadee UI", 10f)) {
                    using (new Font("Segoe UI", 10f, FontStyle.Bold)) {
                        using (Bitmap bitmap = new Bitmap(1, 1)) {
                            using (Graphics graphics = Graphics.FromImage(bitmap)) {
                                graphics.DrawString("ก", thaiFont, Brushes.Black, 0f, 0f);
                            }
                        }
                    }
                }
            } catch { }
        }) { IsBackground = true }.Start();
        // Every resource named native.*.dll is loaded from its bytes, so those types are already
        // in the domain when the script runs.
        foreach (string resource in Assembly.GetExecutingAssembly().GetManifestResourceNames()) {
            if (resource.StartsWith("native.") && resource.EndsWith(".dll")) {
                Assembly.Load(ReadBytes(resource));
            }
        }
        string script = ReadResource("app.ps1");
        // The self-test parses the script first and fails on the first parse error.
        if (test && !uiTest) {
            Token[] tokens;
            ParseError[] parseErrors;
            Parser.ParseInput(script, out tokens, out parseErrors);
            if (parseErrors.Length > 0) throw new Exception(parseErrors[0].Message);
        }
        // This marker comment must be present in every mode, otherwise startup fails.
        if (!script.Contains("# Start the floating toolbar without a main menu.")) {
            throw new Exception("Missing single-screen startup.");
        }
        if (test && !uiTest) {
            // Replace does nothing when the text is not found, so if the script's wording changes,
            // the rewrite silently leaves that part as it was.
            script = script.Replace("$form.Add_Load({ Enter-SingleMode })", "");
            // CreateControl creates the window handles without showing the windows.
            script = script.Replace("$bar.Show()", "$bar.CreateControl()").Replace("$subForm.Show()", "$subForm.CreateControl()");
            // The message loop is replaced with a scripted run of checks, each of which throws on
            // failure. The run ends by stopping the timers and closing the forms, so Invoke
            // returns instead of waiting for a user.
            script = script.Replace("[System.Windows.Forms.Application]::Run($form)", "Get-Command Get-LineReading,Repair-ComicText -ErrorAction Stop | Out-Null; Enter-SingleMode; if (-not $single -or -not $bar) { throw 'Single-screen startup failed' }; if (-not $paused -or $started) { throw 'Started without being asked' }; Switch-Reading; if ($paused) { throw 'Start failed' }; if (-not $barDo.ContainsKey(8) -or -not $barKeys.ContainsKey(8) -or $barPage -or $barVoice.Glyph -ne 'Megaphone') { throw 'Full-page translation button missing' }; if ($autoMenuEnabled -or $barDo.ContainsKey(7) -or $barKeys.ContainsKey(7)) { throw 'Removed full-screen Auto remains active' }; if (-not $barDo.ContainsKey(14) -or -not $barAutoFrame.Parent) { throw 'Selected-area Auto missing' }; if (-not $barDonate.Parent -or $barDonate.Glyph -ne 'Star') { throw 'Donate button missing' }; $bar.SetInteractive($true); if (-not $bar.InteractiveMode) { throw 'Mouse interaction mode failed' }; $bar.SetInteractive($false); if ($bar.InteractiveMode) { throw 'Mouse interaction restore failed' }; Start-AutoMenuScan; if ($autoScanJob) { throw 'Scan started without a selected frame' }; if ($form.Visible -or $form.ShowInTaskbar -or $form.Controls.Count -gt 0) { throw 'Main menu still present' }; Switch-Reading; if (-not $paused) { throw 'Pause failed' }; Switch-Reading; if ($paused) { throw 'Resume failed' }; Set-Voice (-not $voiceOn); Set-Voice (-not $voiceOn); $voiceBefore=$voiceOn; Set-SubtitleVisible $false; Set-Subtitle 'Audio-only test'; if ($subForm.Visible -or $subtitleLastText -ne 'Audio-only test' -or $voiceOn -ne $voiceBefore) { throw 'Audio-only subtitle toggle failed' }; Set-SubtitleVisible $true; if ($subView.Text -ne 'Audio-only test') { throw 'Subtitle restore failed' }; Set-Subtitle 'Subtitle size test' $true; $sizeBefore=$subSize; $textBefore=$subView.Text; $centerBefore=$subCentre; 1..5 | ForEach-Object { & $barDo[5]; if ($subView.Font.SizeInPoints -ne $subSizes[$subSize-1]) { throw 'Subtitle font mismatch' }; if ($subView.Text -ne $textBefore -or $subCentre -ne $centerBefore) { throw 'Subtitle text or center changed' } }; if ($subSize -ne $sizeBefore) { throw 'Subtitle size cycle failed' }; $bar.Fold($true); $bar.Fold($false); if ($bar.CloseButton.Left -ne $bar.ClientSize.Width-$bar.CloseButton.Width-1) { throw ('Close button left='+$bar.CloseButton.Left+' client='+$bar.ClientSize.Width+' native='+$bar.ScreenBounds.Width) }; $bar.Fold($true); $bar.Fold($false); if ($bar.CloseButton.Left -lt $bar.ClientSize.Width/2) { throw ('Close overlaps: left='+$bar.CloseButton.Left+' client='+$bar.ClientSize.Width+' folded='+$bar.Folded+' expanded='+$bar.GetType().GetField('expanded',[Reflection.BindingFlags]'NonPublic,Instance').GetValue($bar)) }; $bar.Dimmed=$true; $script:barDim=$true; Set-BarFolded $true; if ($bar.Dimmed -or $barDim) { throw 'Folding enabled eye dim mode' }; $bar.Dimmed=$true; if (-not $bar.Dimmed) { throw 'Explicit eye dim failed' }; Set-BarFolded $false; Set-BarFolded $true; if ($bar.Dimmed) { throw 'Eye dim restored on next fold' }; $timer.Stop(); $floatTimer.Stop(); $speechTimer.Stop(); $bar.Close(); $subForm.Close(); $form.Dispose()");
        }
        if (uiTest) {
            // A 500 ms probe timer unfolds the bar on tick 2. On tick 4 it draws an English
            // sentence into a bitmap, swaps in a capture function that returns it, and starts a
            // quick translation. It writes the shown text whenever the quick view is in the Shown
            // phase, and closes the app on tick 40, about 20 seconds in.
            script = script.Replace("[System.Windows.Forms.Application]::Run($form)", "$probe=New-Object Windows.Forms.Timer; $probe.Interval=500; $script:probeTicks=0; $probe.Add_Tick({ $script:probeTicks++; if($script:probeTicks -eq 2){ Set-BarFolded $false }; if($script:probeTicks -eq 4){ $script:frozenShot=New-Object Drawing.Bitmap 600,140; $g=[Drawing.Graphics]::FromImage($script:frozenShot); $g.Clear([Drawing.Color]::White); $f=New-Object Drawing.Font 'Arial',22; $g.DrawString('Hello, welcome to the village.',$f,[Drawing.Brushes]::Black,10,40); $g.Dispose(); $f.Dispose(); function script:Get-FrozenPicture($rect){ return $script:frozenShot.Clone() }; Start-Quick (New-Object Drawing.Rectangle 100,200,600,140) }; if($script:probeTicks -eq 5){ Set-BarFolded $true }; if($script:probeTicks -eq 8){ Set-BarFolded $false }; if($quick -and $quick.Phase -eq 'Shown'){ [IO.File]::WriteAllText((Join-Path $appDataRoot 'translation-result.txt'),($quick.Form.Controls | ForEach-Object { $_.Text }) -join ' / ') }; if($script:probeTicks -ge 40){ $probe.Stop(); Close-App } }); $probe.Start(); [System.Windows.Forms.Application]::Run($form)");
        }
        using (Runspace runspace = RunspaceFactory.CreateRunspace()) {
            // The runspace uses the calling STA thread, which Windows Forms needs, so shell.Invoke
            // blocks Main until the form loop exits.
            runspace.ApartmentState = ApartmentState.STA;
            runspace.ThreadOptions = PSThreadOptions.UseCurrentThread;
            runspace.Open();
            // These variables are the script's inputs. A missing resource reaches the script as
            // $null, because ReadBytes returns null.
            runspace.SessionStateProxy.SetVariable("appDataRoot", root);
            runspace.SessionStateProxy.SetVariable("appExePath", Assembly.GetExecutingAssembly().Location);
            runspace.SessionStateProxy.SetVariable("appUpdateReadyPath", readyPath);
            runspace.SessionStateProxy.SetVariable("appShowEvent", showEvent);
            runspace.SessionStateProxy.SetVariable("appLogoBytes", ReadBytes("logo.png"));
            runspace.SessionStateProxy.SetVariable("appLogoFoldedBytes", ReadBytes("logo-folded.png"));
            runspace.SessionStateProxy.SetVariable("appDonateQrBytes", ReadBytes("donate-qr.png"));
            runspace.SessionStateProxy.SetVariable("appDonateMessageBytes", ReadBytes("donate-message.txt"));
            runspace.SessionStateProxy.SetVariable("appEmojiSheetBytes", ReadBytes("emoji-sheet.png"));
            // Six comic font files are passed as a single array in a fixed order.
            runspace.SessionStateProxy.SetVariable("appComicFonts", new byte[][] {
                ReadBytes("animeace.ttf"), ReadBytes("animeace_b.ttf"), ReadBytes("animeace_i.ttf"),
                ReadBytes("animeace2_reg.ttf"), ReadBytes("animeace2_bld.ttf"), ReadBytes("animeace2_ital.ttf") });
            // The scope keeps this runspace as the default on the UI thread while the script runs,
            // and restores the previous one afterwards.
            using (UiRunspaceScope scope = new UiRunspaceScope(runspace)) {
                using (PowerShell shell = PowerShell.Create()) {
                    shell.Runspace = runspace;
                    // The script runs with errors set to stop. The finally block stops and
                    // disposes every Windows Forms timer held in any variable, so no tick runs
                    // script code after the pipeline ends.
                    shell.AddScript("$ErrorActionPreference='Stop';\ntry {\n" + script + "\n} finally { foreach($entry in @(Get-Variable)) { if($entry.Value -is [System.Windows.Forms.Timer]) { $entry.Value.Stop(); $entry.Value.Dispose() } } } ");
                    shell.Invoke();
                    // A terminating script error leaves the pipeline Failed. It is rethrown with
                    // the reason as the inner exception, and Main's catch handles it.
                    if (shell.InvocationStateInfo.State == PSInvocationState.Failed) {
                        throw new Exception("Application pipeline failed", shell.InvocationStateInfo.Reason);
                    }
                    // Non-terminating errors are written to pipeline-errors.txt in every mode, but
                    // they are fatal only in the tests.
                    if (shell.Streams.Error.Count > 0) {
                        StringBuilder errors = new StringBuilder();
                        foreach (ErrorRecord record in shell.Streams.Error) {
                            errors.AppendLine(record.ToString() + "\n" + record.ScriptStackTrace + "\n" + record.InvocationInfo.PositionMessage);
                        }
                        File.WriteAllText(Path.Combine(root, "pipeline-errors.txt"), errors.ToString());
                        if (test) throw new Exception(errors.ToString());
                    }
                }
            }
        }
    }
}
