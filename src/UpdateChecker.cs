/*
 * Fetches a JSON manifest over HTTP and compares its version with the entry assembly's version. If
 * the manifest is newer, it downloads the MSI to the temp folder and checks the file's SHA-256
 * against the manifest. It then relaunches the app exe with --update-worker arguments and exits.
 * In worker mode the relaunched process waits for the old process id to end and runs msiexec with
 * either the manifest's arguments or a quiet per-user default, always adding verbose logging. It
 * starts the app again when msiexec returns 0 or 3010. TryGetUpdateInfoAsync only reports, while
 * StartUpdateAsync and CheckAndMaybeUpdateAsync perform the hand-off; every step appends to
 * Updater.log under local application data.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

/// <summary>
/// This global-namespace type is the one UpdaterClient deserializes into, since no using brings in
/// the PrepareADUsers type; every property defaults to null, so fields missing from the JSON stay
/// null.
/// </summary>
public sealed class UpdateManifest
{
    public string Version { get; set; }
    public string MsiUrl { get; set; }
    public string MsiSha256 { get; set; }
    public string ProductCode { get; set; }
    public string Arguments { get; set; }
}

/// <summary>
/// Filled by TryGetUpdateInfoAsync; on any early exit the versions stay 0.0 and Manifest may be
/// null, so callers should check UpdateAvailable before using the other values.
/// </summary>
public sealed class UpdateCheckResult
{
    public bool UpdateAvailable { get; set; }
    public Version LocalVersion { get; set; }
    public Version RemoteVersion { get; set; }
    public UpdateManifest Manifest { get; set; }

    public string Details =>
        $"Aktuelle Version: {LocalVersion}\nNeue Version: {RemoteVersion}";
}

/// <summary>
/// Liest aus Manifest-URL Versionsdaten.
/// Vergleicht lokale Assembly-Version mit Remote-Version.
/// Optional: Download MSI & Start des MSI zur Installation (im Hauptthread dann beenden).
/// </summary>
public static class UpdaterClient
{
    // ---- Simple File Logger (UTF8 + Timestamp) ----
    private static readonly string LogFile =
        Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                     "PrepareADUsers", "Updater.log");
    /// <summary>
    /// Serializes appends from concurrent calls within one process only; the worker and the main
    /// app are separate processes and are not covered by this lock.
    /// </summary>
    private static readonly object LogLock = new object();

    private static void Log(string msg)
    {
        lock (LogLock)
        {
            try
            {
                // Creating the directory on every call lets the first log line succeed on a fresh
                // profile; CreateDirectory does nothing if the folder already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
                File.AppendAllText(LogFile,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {msg}\r\n");
            }
            catch { /* Logging darf nie die App killen */ }
        }
    }

    private static void LogException(string title, Exception ex)
    {
        // Records type, message and stack trace, but not inner exceptions.
        Log($"{title}: {ex.GetType().Name} - {ex.Message}\r\n{ex.StackTrace}");
    }

    // ---- Public API: nur prüfen (ohne Download/Install) ----
    public static async Task<UpdateCheckResult> TryGetUpdateInfoAsync(string manifestUrl)
    {
        Log("TryGetUpdateInfoAsync: Lade Manifest…");

        // These defaults are what every early return and the catch hand back: no update, both
        // versions 0.0.
        UpdateCheckResult result = new UpdateCheckResult
        {
            UpdateAvailable = false,
            LocalVersion = new Version(0, 0),
            RemoteVersion = new Version(0, 0),
            Manifest = null
        };

        try
        {
            // Throws on HTTP errors, timeouts or malformed JSON, which the catch below turns into
            // the default result; a body of literal JSON null instead yields null.
            UpdateManifest manifest = await LoadManifestAsync(manifestUrl);

            if (manifest == null)
            {
                Log("Manifest ist null.");
                return result;
            }

            result.Manifest = manifest;

            Version local = GetLocalVersion();
            result.LocalVersion = local;
            Log($"Lokale Version: {local}");

            Version remote;
            // NormalizeVersion strips suffixes, so "1.4.0-beta+abc" parses as 1.4.0; a null
            // manifest Version makes NormalizeVersion throw, ending in the catch.
            if (!Version.TryParse(NormalizeVersion(manifest.Version), out remote))
            {
                Log("Remote-Version aus Manifest ungültig.");
                return result;
            }

            result.RemoteVersion = remote;
            Log($"Remote Version: {remote}");

            result.UpdateAvailable = (remote > local);
            Log(result.UpdateAvailable ? "Update verfügbar." : "Kein Update verfügbar.");

            return result;
        }
        catch (Exception ex)
        {
            LogException("TryGetUpdateInfoAsync Fehler", ex);
            return result;
        }
    }

    // ---- Public API: hat der Benutzer bestätigt -> Worker starten & beenden ----
    public static async Task<bool> StartUpdateAsync(string appExePath, UpdateManifest manifest, Version remoteVersion)
    {
        Log("StartUpdateAsync: Vorbereitung Download + Workerstart…");

        try
        {
            // Ohne SHA256 im Manifest ließe sich die MSI nicht prüfen, daher kein Update.
            if (manifest == null || string.IsNullOrWhiteSpace(manifest.MsiUrl) || string.IsNullOrWhiteSpace(manifest.MsiSha256))
            {
                Log("Kein gültiges Manifest für StartUpdateAsync.");
                return false;
            }

            // Download MSI vorab (so bleibt Worker kurz)
            string tempDir = Path.Combine(Path.GetTempPath(), "MyAppUpdate");
            // Downloads share one temp folder; the version in the file name, e.g.
            // update_1.3.0.msi, keeps different versions apart, while a rerun for the same version
            // overwrites the file.
            Directory.CreateDirectory(tempDir);

            string msiPath = Path.Combine(tempDir, $"update_{remoteVersion}.msi");
            Log($"Download MSI → {msiPath}");

            // Throws on a non-success status, which the catch reports as false without starting
            // the worker.
            await DownloadFileAsync(manifest.MsiUrl, msiPath);
            Log("MSI Download abgeschlossen.");

            if (!string.IsNullOrEmpty(manifest.MsiSha256))
            {
                string actual = await ComputeSha256HexAsync(msiPath);
                Log($"SHA256 erwartet: {manifest.MsiSha256}");
                Log($"SHA256 berechnet: {actual}");

                // Case-insensitive because ComputeSha256HexAsync yields lowercase hex while the
                // manifest may use uppercase; a mismatch throws, so the worker is never started
                // with that file.
                if (!actual.Equals(manifest.MsiSha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("SHA256 mismatch.");
            }

            // The worker receives this id so it can wait for this process to end before running
            // msiexec.
            int pid = System.Diagnostics.Process.GetCurrentProcess().Id;
            Log($"Aktuelle PID: {pid}");

            // Worker starten (benötigt: App.xaml.cs Startup-Switch "--update-worker")
            StringBuilder args = new StringBuilder();
            // Each path is quoted so paths with spaces stay single arguments when the worker's
            // command line is split.
            args.Append("--update-worker ");
            args.Append($"--msi \"{msiPath}\" ");
            args.Append($"--launch \"{appExePath}\" ");
            args.Append($"--pid {pid} ");
            if (!string.IsNullOrEmpty(manifest.Arguments))
            {
                args.Append($"--msiArgs \"");
                // Embedded quotes become \" so the whole manifest argument string arrives at the
                // worker as one value after --msiArgs.
                args.Append(manifest.Arguments.Replace("\"", "\\\""));
                args.Append("\" ");
            }

            Log($"Starte Worker: {args}");

            // The app exe itself acts as the worker; with UseShellExecute true it starts through
            // the shell as a separate process.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = appExePath,
                Arguments = args.ToString(),
                UseShellExecute = true
            });

            Log("Beende Hauptanwendung (Update bestätigt).");
            // Ends this process at once, which lets the worker's wait on the pid finish and the
            // installation begin.
            Environment.Exit(0);

            return true;
        }
        catch (Exception ex)
        {
            LogException("StartUpdateAsync Fehler", ex);
            return false;
        }
    }

    /// <summary>
    /// Prüft auf eine neue Version aus dem Manifest.
    /// Wenn eine neuere Version existiert:
    /// - lädt die MSI in den TEMP-Ordner
    /// - startet den Worker über die App-EXE
    /// - beendet die Anwendung (Exit-Code 0)
    /// </summary>
    public static async Task<bool> CheckAndMaybeUpdateAsync(string manifestUrl, string appExePath)
    {
        Log("--------------------------------------------------");
        Log("UpdaterClient.CheckAndMaybeUpdateAsync gestartet");
        Log("Manifest URL: " + manifestUrl);
        Log("App EXE Pfad: " + appExePath);

        try
        {
            UpdateManifest manifest = await LoadManifestAsync(manifestUrl);
            // This path requires Version, MsiUrl and MsiSha256 up front and returns false without
            // logging which one was missing.
            if (manifest == null ||
                string.IsNullOrWhiteSpace(manifest.Version) ||
                string.IsNullOrWhiteSpace(manifest.MsiUrl) ||
                string.IsNullOrWhiteSpace(manifest.MsiSha256))
            {
                return false;
            }

            Log("Manifest Version: " + manifest.Version);
            Log("Manifest MSI URL: " + manifest.MsiUrl);
            Log("Manifest SHA256: " + manifest.MsiSha256);

            Version local = GetLocalVersion();
            Log($"Lokale Version: {local}");

            Version remote;
            if (!Version.TryParse(NormalizeVersion(manifest.Version), out remote))
                return false;

            Log($"Remote Version: {remote}");

            // Equal or older remote versions stop here, following the same comparison rule as in
            // TryGetUpdateInfoAsync.
            if (remote <= local)
                return false;

            string tempDir = Path.Combine(Path.GetTempPath(), "PrepareADUsersUpdate");
            Directory.CreateDirectory(tempDir);

            // The fixed file name means each run overwrites the previous download.
            string msiPath = Path.Combine(tempDir, "update.msi");

            Log("MSI wird heruntergeladen nach: " + msiPath);
            await DownloadFileAsync(manifest.MsiUrl, msiPath);
            Log("MSI Download abgeschlossen.");

            if (!string.IsNullOrEmpty(manifest.MsiSha256))
            {
                string actual = await ComputeSha256HexAsync(msiPath);

                Log("SHA256 erwartet: " + manifest.MsiSha256);
                Log("SHA256 berechnet: " + actual);

                if (!actual.Equals(manifest.MsiSha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("MSI SHA256 stimmt nicht.");
            }

            int pid = System.Diagnostics.Process.GetCurrentProcess().Id;

            StringBuilder sb = new StringBuilder();
            sb.Append("--update-worker ");
            sb.Append($"--msi \"{msiPath}\" ");
            sb.Append($"--launch \"{appExePath}\" ");
            sb.Append($"--pid {pid} ");

            if (!string.IsNullOrEmpty(manifest.Arguments))
            {
                sb.Append("--msiArgs \"");
                sb.Append(manifest.Arguments.Replace("\"", "\\\""));
                sb.Append("\" ");
            }

            // Same hand-off as StartUpdateAsync, but the worker gets this fixed MSI path.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo
                {
                    FileName = appExePath,
                    Arguments = sb.ToString(),
                    UseShellExecute = true
                }
            );

            Log("Beende Hauptanwendung für Update.");
            Environment.Exit(0);

            return true;
        }
        catch (Exception ex)
        {
            // ToString includes inner exceptions and the full stack trace.
            Log("Updateprüfung fehlgeschlagen: " + ex?.ToString());
            return false;
        }
    }

    // ---- Worker-Modus: wartet, MSI installieren, dann starten ----
    public static async Task RunUpdateWorkerAsync(string[] args)
    {
        Log("--------------------------------------------------");
        Log("Worker-Modus gestartet");
        Log("Worker Args: " + string.Join(" ", args));

        string msiPath = null;
        string launchExe = null;
        string msiArgs = null;
        int parentPid = -1;

        // Unknown tokens, including --update-worker itself, fall through the switch. Each known
        // flag consumes the following token through Next, which throws if the value is missing;
        // that exception leaves this method, as no catch surrounds the loop.
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--msi":
                    msiPath = Next(args, ref i);
                    break;

                case "--launch":
                    launchExe = Next(args, ref i);
                    break;

                case "--pid":
                    // A non-numeric value leaves parentPid at 0, since TryParse sets its out value
                    // to zero on failure; an absent --pid keeps -1.
                    int.TryParse(Next(args, ref i), out parentPid);
                    break;

                case "--msiArgs":
                    msiArgs = Next(args, ref i);
                    break;
            }
        }

        Log("Worker: MSI = " + msiPath);
        Log("Worker: Launch = " + launchExe);
        Log($"Worker: PID = {parentPid}");
        Log("Worker: MSI Args = " + msiArgs);

        // Without an MSI path or an exe to restart, the worker ends here without further logging.
        if (msiPath == null || launchExe == null)
            return;

        // Waits at most 30 seconds; if the old process is still running afterwards, or the pid
        // does not exist, installation proceeds anyway.
        WaitForExit(parentPid, TimeSpan.FromSeconds(30));
        Log("Hauptprozess beendet – beginne Installation.");

        // MSI-Log unter Temp ablegen, damit Windows-Pfad-Fehler entfallen
        string msiLogPath = Path.Combine(
            Path.GetTempPath(),
            "PrepareADUsers_Update_" +
            DateTime.Now.ToString("yyyyMMdd_HHmmss") +
            ".log");

        string finalArgs;

        if (!string.IsNullOrEmpty(msiArgs))
        {
            try
            {
                // msiArgs aus Manifest ggf. von Updater gefüllt:
                //   {msi}     -> kompletter Pfad zur MSI (Dateiname im Temp)
                finalArgs = msiArgs
                    .Replace("{msi}", msiPath);
            }
            catch (Exception ex)
            {
                Log("Fehler beim Ersetzen von {msi}: " + ex.Message);
                finalArgs = null;
            }
        }
        else
        {
            finalArgs = null;
        }

        // Missing manifest arguments, or a failed replacement, select this default command line.
        if (string.IsNullOrEmpty(finalArgs))
        {
            // Fallback: ruhige MSI-Installation nur für aktuellen Benutzer (per-user MSI)
            finalArgs =
                "/i \"" + msiPath + "\" " +
                "/qn " +
                "/norestart " +
                "MSIINSTALLPERUSER=1 " +
                "REBOOT=ReallySuppress";
        }

        // Sicherstellen, dass MSI immer mit aktivem Logging läuft (wichtig für spätere Fehlersuche)
        finalArgs = finalArgs + " /L*V \"" + msiLogPath + "\"";

        Log("Finale msiexec-Argumente: " + finalArgs);

        Log("Starte msiexec: " + finalArgs);

        // Starts at 1 so a failure to launch msiexec counts as a failed update.
        int exitCode = 1;

        try
        {
            System.Diagnostics.ProcessStartInfo psi =
                new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "msiexec.exe",
                    Arguments = finalArgs,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

            // With UseShellExecute false, Start returns the process object; WaitForExit then
            // blocks the calling thread for the whole installation.
            using (System.Diagnostics.Process proc =
                       System.Diagnostics.Process.Start(psi))
            {
                proc.WaitForExit();
                exitCode = proc.ExitCode;
            }
        }
        catch (Exception ex)
        {
            LogException("msiexec Startfehler", ex);
        }

        // Exit codes 0 and 3010 both lead to relaunching the app; any other code is only logged
        // together with the MSI log path.
        if (exitCode == 0 || exitCode == 3010)
        {
            try
            {
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = launchExe,
                        UseShellExecute = true
                    });
            }
            catch (Exception ex)
            {
                LogException("Neustart nach Update fehlgeschlagen", ex);
            }
        }
        else
        {
            Log($"Update fehlgeschlagen (Exitcode {exitCode}). Log: " + msiLogPath);
        }
    }

    // ---- Update-Centralized Functions ----
    private static readonly HttpClient Http =
        new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

    private static async Task<UpdateManifest> LoadManifestAsync(string url)
    {
        Log("Manifest wird geladen von: " + url);

        // The shared client has a 20-second timeout, which surfaces to the caller as an exception.
        using (HttpResponseMessage resp = await Http.GetAsync(url))
        {
            resp.EnsureSuccessStatusCode();

            string json = await resp.Content.ReadAsStringAsync();

            Log("Manifest erfolgreich geladen.");
            // The full manifest text goes into Updater.log.
            Log("Manifest Inhalt: " + json);

            return Newtonsoft.Json.JsonConvert.DeserializeObject<UpdateManifest>(json);
        }
    }

    private static Version GetLocalVersion()
    {
        // Reads the exe that started the process, not necessarily the assembly holding this class;
        // without an entry assembly the version falls back to 0.0.
        Assembly asm = Assembly.GetEntryAssembly();
        return (asm?.GetName().Version) ?? new Version(0, 0);
    }

    /// <summary>
    /// Cuts at '+' first, then at '-', so "2.0.1-rc.1+build.5" becomes "2.0.1-rc.1" and then
    /// "2.0.1".
    /// </summary>
    private static string NormalizeVersion(string v)
    {
        int plus = v.IndexOf('+');
        if (plus >= 0)
            v = v.Substring(0, plus);

        int dash = v.IndexOf('-');
        if (dash >= 0)
            v = v.Substring(0, dash);

        return v;
    }

    private static async Task<string> ComputeSha256HexAsync(string path)
    {
        using (var fs = File.OpenRead(path))
        using (var sha = SHA256.Create())
        {
            // Hashes the stream on the calling thread; each of the 32 hash bytes becomes two
            // lowercase hex digits, giving 64 characters.
            byte[] hash = sha.ComputeHash(fs);
            var sb = new StringBuilder(64);

            foreach (var b in hash)
                sb.Append(b.ToString("x2"));

            return sb.ToString();
        }
    }

    private static async Task DownloadFileAsync(string url, string path)
    {
        // ResponseHeadersRead returns once the headers arrive, so the body is streamed to the file
        // rather than buffered in memory; File.Create overwrites an existing file.
        using (HttpResponseMessage resp =
               await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
        {
            resp.EnsureSuccessStatusCode();

            using (var src = await resp.Content.ReadAsStreamAsync())
            using (var dst = File.Create(path))
                await src.CopyToAsync(dst);
        }
    }

    private static string Next(string[] args, ref int i)
    {
        // Returns the token after args[i] and advances i past it, so the loop skips the value;
        // e.g. for "--pid 42" at i=0 it returns "42" and leaves i at 1.
        if (i + 1 >= args.Length)
            throw new ArgumentException("Fehlender Wert nach " + args[i]);

        return args[++i];
    }

    private static void WaitForExit(int pid, TimeSpan timeout)
    {
        try
        {
            System.Diagnostics.Process proc =
                System.Diagnostics.Process.GetProcessById(pid);

            // Errors from an unknown or already exited pid land in the empty catch, so the worker
            // continues; the 30-second timeout becomes 30000 ms here.
            proc.WaitForExit((int)timeout.TotalMilliseconds);
        }
        catch { }
    }
}
