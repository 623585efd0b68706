using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

/// <summary>
/// Finds, downloads and installs a newer version. The manifest at ManifestUrl is JSON of the form
/// {"Version":"x.y.z.w","Url":"..."}.
/// </summary>
public static class UpdateService {
    private static string dataRoot;
    private static string exePath;

    public static string ManifestUrl { get; private set; }

    /// <summary>
    /// Where a downloaded version waits: update\ in the data folder, under the exe's own file name.
    /// </summary>
    public static string DownloadPath {
        get { return Path.Combine(dataRoot, "update", Path.GetFileName(exePath)); }
    }

    /// <summary>
    /// Reads ManifestUrl from update-settings.json and keeps the data folder and the exe path.
    /// </summary>
    public static void Initialize(string settingsJson, string root, string exe) {
        Dictionary<string, object> settings = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(settingsJson);
        object url;
        ManifestUrl = settings.TryGetValue("ManifestUrl", out url) ? url as string : null;
        dataRoot = root;
        exePath = exe;
    }

    /// <summary>
    /// Downloads the manifest's version when it is newer than the running exe and gives that
    /// version; gives null when there is nothing newer.
    /// </summary>
    public static async Task<string> CheckAsync() {
        using (WebClient web = new WebClient()) {
            Dictionary<string, object> manifest = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(await web.DownloadStringTaskAsync(ManifestUrl));
            Version latest = new Version((string)manifest["Version"]);
            if (latest <= Assembly.GetExecutingAssembly().GetName().Version) return null;
            Directory.CreateDirectory(Path.GetDirectoryName(DownloadPath));
            await web.DownloadFileTaskAsync(new Uri(new Uri(ManifestUrl), (string)manifest["Url"]), DownloadPath);
            return latest.ToString();
        }
    }

    /// <summary>
    /// Starts the downloaded copy to replace this exe once this process has ended; the caller then
    /// closes.
    /// </summary>
    public static void Install() {
        Start(DownloadPath, "--apply-update " + Process.GetCurrentProcess().Id + " \"" + DownloadPath + "\" \"" + exePath + "\"");
    }

    /// <summary>
    /// Waits for the old process to end, copies source over target, retrying while the file is
    /// locked, then starts target with --update-started source.
    /// </summary>
    public static void Apply(int processId, string source, string target) {
        try {
            using (Process old = Process.GetProcessById(processId)) {
                // Polled: Mono's WaitForExit does not wait for a process that it did not start.
                while (!old.HasExited) Thread.Sleep(200);
            }
        } catch (ArgumentException) {
            // The process has already ended.
        }
        for (int attempt = 1; ; attempt++) {
            try {
                File.Copy(source, target, true);
                break;
            } catch (Exception error) when ((error is IOException || error is UnauthorizedAccessException) && attempt < 50) {
                Thread.Sleep(200);
            }
        }
        Start(target, "--update-started \"" + source + "\"");
    }

    private static void Start(string file, string arguments) {
        Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false }).Dispose();
    }
}
