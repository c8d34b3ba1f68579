using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Globalization;
using System.Runtime;

namespace PrepareADUsers
{
    public partial class MainWindow : Window
    {

        // Update-Manifest-URL
        private const string ManifestUrl = "https://download.example/updates/PrepareADUsers/manifest.json";

        private List<Dictionary<string, string>> _csvRows;
        /// <summary>
        /// Source for the running import. Cancel_Click cancels it, and the import handler resets it
        /// to null when done, so cancelling between imports does nothing.
        /// </summary>
        private CancellationTokenSource _cts;
        private AppSettings _settings;
        /// <summary>
        /// Per-user file under the local application data folder. LogSkipped appends one line for
        /// each CSV row dropped because its bPK is already in the directory.
        /// </summary>
        private static readonly string SkipLogPath =
    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                 "PrepareADUsers", "skipped_entries.log");

        public MainWindow()
        {
            // Settings are loaded before anything else because LoadOuList, called below, falls
            // back on the stored OU.
            _settings = AppSettings.Load();
            InitializeComponent();
            // A NaN value is skipped, so the size and centred start position from the XAML stay in
            // force.
            if(!double.IsNaN(_settings.WindowTop)) Top = _settings.WindowTop;
            if(!double.IsNaN(_settings.WindowLeft)) Left = _settings.WindowLeft;
            if(!double.IsNaN(_settings.WindowWidth)) Width = _settings.WindowWidth;
            if(!double.IsNaN(_settings.WindowHeight)) Height = _settings.WindowHeight;
            // The update check runs on Loaded rather than here, so its message box can be owned by
            // a visible window.
            Loaded += MainWindow_Loaded;
            // Needs InitializeComponent first, since it fills OuSelector.
            LoadOuList();
            // The stored OU is selected only if the directory still lists it.
            if(!string.IsNullOrWhiteSpace(_settings.SelectedOu) && OuSelector.Items.Contains(_settings.SelectedOu))
            {
                OuSelector.SelectedItem = _settings.SelectedOu;
            }
        }

        // ────────────────── Update-Prüfung beim Start ──────────────────
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any failure of the check, whether network or manifest, lands in the catch below
                // and only goes to debug output. Startup never stops because of it.
                var info = await UpdaterClient.TryGetUpdateInfoAsync(ManifestUrl);
                if (info.UpdateAvailable && info.Manifest != null)
                {
                    var msg = "Ein Update ist verfügbar.\n\n" +
                              $"Aktuelle Version: {info.LocalVersion}\n" +
                              $"Neue Version:     {info.RemoteVersion}\n\n" +
                              "Das Programm wird beendet, aktualisiert und neu gestartet.\n\nBitte haben Sie etwas Geduld! \nFortfahren?";
                    var res = MessageBox.Show(this, msg, "Update verfügbar",
                                              MessageBoxButton.OKCancel, MessageBoxImage.Information);

                    if (res == MessageBoxResult.OK)
                    {
                        var appExe = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
                        await UpdaterClient.StartUpdateAsync(appExe, info.Manifest, info.RemoteVersion);
                        // The finally block below still runs on this return.
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
              System.Diagnostics.Debug.WriteLine("Updateprüfung (Loaded) Fehler: " + ex);
            }
            finally
            {
                // Statusleiste ggf. leeren
                try { StatusText.Text = ""; } catch { }
            }

        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Settings are written on every close, also when a Closing handler cancelled it.
            base.OnClosing(e);
            // While minimized, Top and Left hold off-screen values; RestoreBounds keeps the normal
            // position and size.
            bool minimized = WindowState == WindowState.Minimized;
            _settings.WindowTop = minimized ? RestoreBounds.Top : Top;
            _settings.WindowLeft = minimized ? RestoreBounds.Left : Left;
            _settings.WindowWidth = minimized ? RestoreBounds.Width : Width;
            _settings.WindowHeight = minimized ? RestoreBounds.Height : Height;
            // An empty selection keeps the previously stored OU.
            if(OuSelector.SelectedItem != null) _settings.SelectedOu = OuSelector.SelectedItem.ToString();
            _settings.Save();
        }

        /// <summary>
        /// Writes one line per skipped row, such as "timestamp | CSV: first last | BPK: value |
        /// AD-match: DN". Any I/O failure is swallowed.
        /// </summary>
        private void LogSkipped(string csvName, string csvBpk, string adDn)
        {
            try
            {
                string dir = Path.GetDirectoryName(SkipLogPath);
                // Does nothing when the folder already exists.
                Directory.CreateDirectory(dir);
                File.AppendAllText(
                    SkipLogPath,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} | CSV: {csvName} | BPK: {csvBpk} | AD-match: {adDn}\r\n");
            }
            catch
            {
                // Logging darf den Hauptprozess nicht stören
            }
        }

        /// <summary>Anzahl der Zeilen ohne AD-Zuordnung</summary>
        private int CountUnassigned(DataTable table)
        {
            // A row counts as unassigned unless ExistsInAD holds boolean true, so DBNull counts as
            // unassigned too. The ExistsInAD column must exist.
            return table.Rows.OfType<DataRow>().Count(r => !(r["ExistsInAD"] is bool b && b));
        }
        private void LoadOuList()
        {
            try
            {
                using(DirectoryEntry root = new DirectoryEntry("LDAP://RootDSE"))
                {
                    // RootDSE without a server name binds to the default domain. Its naming
                    // context is the search base for all OUs.
                    string defaultNc = root.Properties["defaultNamingContext"].Value.ToString();
                    using(DirectoryEntry domainEntry = new DirectoryEntry("LDAP://" + defaultNc))
                    using(var searcher = new DirectorySearcher(domainEntry))
                    {
                        // DirectorySearcher searches the subtree by default, so nested OUs are
                        // listed too, in the order the server returns them.
                        searcher.Filter = "(objectClass=organizationalUnit)";
                        searcher.PropertiesToLoad.Add("distinguishedName");
                        foreach(SearchResult result in searcher.FindAll())
                        {
                            // The full DN is the combo box item. It later becomes the container of
                            // a PrincipalContext, so it must stay unchanged.
                            string dn = result.Properties["distinguishedName"][0].ToString();
                            OuSelector.Items.Add(dn);
                        }
                    }
                }

                // Nach dem Befüllen: zuletzt genutzte OU auswählen, wenn vorhanden
                string preferredOu = _settings.SelectedOu ?? "OU=Schueler_individuell,OU=Benutzer,OU=Schule,DC=schule,DC=aps";
                if(OuSelector.Items.Contains(preferredOu))
                {
                    OuSelector.SelectedItem = preferredOu;
                }
                else
                {
                    if(OuSelector.Items.Count > 0)
                        OuSelector.SelectedIndex = 0;
                }
            }
            catch(Exception ex)
            {
                // The selector may then be empty or partly filled. With no selection, later
                // lookups get a null container and cover the whole domain.
                MessageBox.Show("Fehler beim Lesen der OUs: " + ex.Message);
            }
        }

        /// <summary>Liefert alle bereits zugewiesenen AD‑Benutzernamen (UPN / SamAccountName).</summary>
        private HashSet<string> GetAssignedAdUsers(DataTable table)
        {
            // Only rows with ExistsInAD true and a non-blank name count. Comparison ignores case,
            // matching how LoadAdCandidates checks login names.
            return new HashSet<string>(
                table.Rows.OfType<DataRow>()
                     .Where(r => (r["ExistsInAD"] is bool b) && b)
                     .Select(r => (r["ADBenutzername"] ?? "").ToString())
                     .Where(s => !string.IsNullOrWhiteSpace(s)),
                StringComparer.OrdinalIgnoreCase);
        }
        // ---------------------------------------------------------------------
        // ░░░  NAME‑NORMALISIERUNG UND FUZZY‑MATCH  ░░░
        // ---------------------------------------------------------------------
        private static string NormalizeName(string input)
        {
          // Example: "  Anna–Maria   Müller " becomes "anna maria muller". Blank input gives "".
          // "ß" has no decomposition and stays as it is.
          if(string.IsNullOrWhiteSpace(input)) return string.Empty;

          // 1) Leerzeichen am Anfang/Ende entfernen
          string s = input.Trim();

          // 2) Alle Bindestriche (- – — ‑ ‑ etc.) in normale ASCII-Bindestriche umwandeln
          // Um sicherzugehen, ersetzen wir alle möglichen Bindestrich-Variationen:
          s = s.Replace('‐', '-');
          s = s.Replace('‑', '-');
          s = s.Replace('‒', '-');
          s = s.Replace('–', '-');
          s = s.Replace('—', '-');
          s = s.Replace('―', '-');

          // 3) Bindestriche durch Leerzeichen ersetzen (damit aus "Anna-Maria" wird "Anna Maria")
          s = s.Replace("-", " ");

          // 4) Mehrfache Leerzeichen auf ein einzelnes Leerzeichen reduzieren
          s = System.Text.RegularExpressions.Regex.Replace(s, @"\s+", " ");

          // 5) Akzente entfernen (z. B. ä → a, é → e)
          s = RemoveDiacritics(s);

          // 6) Alles in Kleinbuchstaben konvertieren
          return s.ToLowerInvariant();
        }


    /// <summary>
    /// Unlike NormalizeName this keeps the hyphen, so SplitLastNameParts can still split double
    /// names. Example: " Huber – Müller " becomes "huber-muller".
    /// </summary>
    private static string NormalizeLastName(string input)
    {
        if (string.IsNullOrWhiteSpace(input)) return string.Empty;

        // 1) Trimmen
        string s = input.Trim();

        // 2) Alle Bindestrich-/Strich-Zeichen vereinheitlichen:
        s = s.Replace('‐', '-');   // U+2010 HYPHEN
        s = s.Replace('‑', '-');   // U+2011 NON-BREAKING HYPHEN
        s = s.Replace('‒', '-');   // U+2012 FIGURE DASH
        s = s.Replace('–', '-');   // U+2013 EN DASH
        s = s.Replace('—', '-');   // U+2014 EM DASH
        s = s.Replace('―', '-');   // U+2015 HORIZONTAL BAR

        // 3) Bindestrich ohne Leerzeichen, aber mehrere Leerzeichen um den Bindestrich → ein einzelner Bindestrich
        s = System.Text.RegularExpressions.Regex.Replace(s, @"\s*-\s*", "-");

        // 4) Mehrfaches Leerzeichen auf ein einziges reduzieren:
        s = System.Text.RegularExpressions.Regex.Replace(s, @"\s+", " ");

        // 5) Akzente entfernen (z. B. ä → a, é → e)
        s = RemoveDiacritics(s);

        // 6) In Kleinbuchstaben umwandeln
        return s.ToLowerInvariant();
    }
        /// <summary>
        /// Yields the whole normalized name first, then each hyphen part. "Huber-Müller" gives
        /// "huber-muller", "huber", "muller". Without a hyphen only the whole name is yielded, and
        /// blank input yields "" once.
        /// </summary>
        private static IEnumerable<string> SplitLastNameParts(string lastName)
        {
            string normalized = NormalizeLastName(lastName);
            yield return normalized;
            if(normalized.Contains("-"))
            {
                var parts = normalized.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
                foreach(var p in parts)
                    yield return p.Trim();
            }
        }

        private static bool LastNameMatches(string csvLast, string adLast)
        {
            string adLastN = NormalizeLastName(adLast);
            // The parts are already normalized, so normalizing again leaves them unchanged.
            var csvParts = SplitLastNameParts(csvLast).Select(NormalizeLastName).ToList();
            // Checks run from strictest to loosest and stop at the first hit.
            if(csvParts.Contains(adLastN)) return true;
            // This is a substring test in both directions, so AD "Ber" matches CSV "Huber". An
            // empty AD surname normalizes to "", which every part contains, so it always matches
            // here.
            if(csvParts.Any(p => p.Contains(adLastN))) return true;
            if(csvParts.Any(p => adLastN.Contains(p))) return true;
            // One edit is allowed, e.g. "maier" against "meier".
            if(csvParts.Any(p => LevenshteinDistance(p, adLastN) <= 1)) return true;
            return false;
        }
        /// <summary>
        /// "é" decomposes into "e" plus a combining accent, a NonSpacingMark, which is dropped.
        /// FormC recomposes what is left. Letters without a decomposition, such as "ß" or "ø", pass
        /// through unchanged.
        /// </summary>
        private static string RemoveDiacritics(string text)
        {
            // 1) In die jeweilige „Decomposed“-Form bringen (FormD)
            string normalized = text.Normalize(NormalizationForm.FormD);

            var sb = new StringBuilder();
            foreach(char c in normalized)
            {
                UnicodeCategory uc = CharUnicodeInfo.GetUnicodeCategory(c);
                // Alles außer NonSpacingMark (sind die Akzent-Zeichen) behalten:
                if(uc != UnicodeCategory.NonSpacingMark)
                    sb.Append(c);
            }

            // wieder in FormC (Composed) zusammensetzen
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }
        /// <summary>
        /// Extrahiert das erste Vorname‑Token aus einem AD‑Vornamen.
        /// Normalisiert alle Bindestriche/Akzente und entfernt überflüssige Leerzeichen.
        /// </summary>
        private static string ExtractPrimaryFirstname(string firstname)
        {
            // Example: "Anna-Maria Luise" becomes "anna". Blank input gives "".
            string normalized = NormalizeName(firstname);                 // enthält bereits Diacritics‑Removal
            string[] parts = normalized.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // parts is empty only when normalized is "", so the fallback returns "".
            return parts.Length > 0 ? parts[0] : normalized;
        }
        // ---------------------------------------------------------------------
        // ░░░  AGGRESSIVER FUZZY‑MATCH (nur Nachname + Vorname)  ░░░
        // ---------------------------------------------------------------------

        private static int LevenshteinDistance(string s, string t)
        {
            // An empty or null side gives the other side's length, e.g. ("", "lea") = 3. Null on
            // both sides gives 0.
            if(string.IsNullOrEmpty(s)) return t?.Length ?? 0;
            if(string.IsNullOrEmpty(t)) return s.Length;

            // Die üblichen Distanz‑Matrix initialisieren
            int[,] d = new int[s.Length + 1, t.Length + 1];
            // Example: "lena" vs "lea" is 1 (one deletion), and "maier" vs "meier" is 1 (one
            // substitution).
            for(int i = 0; i <= s.Length; i++) d[i, 0] = i;
            for(int j = 0; j <= t.Length; j++) d[0, j] = j;

            for(int i = 1; i <= s.Length; i++)
            {
                for(int j = 1; j <= t.Length; j++)
                {
                    // Characters compare ordinally, so callers normalize case and accents first.
                    int cost = (s[i - 1] == t[j - 1]) ? 0 : 1;
                    d[i, j] = Math.Min(
                        Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1),
                        d[i - 1, j - 1] + cost);
                }
            }
            return d[s.Length, t.Length];
        }


        /// <summary>
        /// Prüft, ob csvVorname/csvNachname (CSV) und adVorname/adNachname (AD)
        /// zueinander passen – Nachname muss stark übereinstimmen,
        /// Vorname muss „primär“ passen (erstes Token im CSV‑Feld ⇆ erstes Token im AD‑Feld).
        /// </summary>
        private static bool FuzzyMatch(
            string csvFirst, string csvLast,
            string adFirst, string adLast,
            int typoTolerance = 2)
        {
            // 1) Nachname: genau wie in LastNameMatches (exakt, Split, Levenshtein ≤1 …)
            if(!LastNameMatches(csvLast, adLast))
                return false;

            // 2) Vorname: Split CSV‑Feld in Tokens
            var csvFirstTokens = NormalizeName(csvFirst)
                                     .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            // 3) Erstes Vorname‑Token des AD‑Feldes extrahieren
            string adFirstPrimary = ExtractPrimaryFirstname(adFirst);

            // 4) Definiere zunächst „exakte“ bzw. „präfix“ Matches mit dem adPrimary
            if(csvFirstTokens.Any(tok => tok == adFirstPrimary))
                return true;

            // "max" matches "maximilian" here. An empty adFirstPrimary is a prefix of every token,
            // so an AD account without a given name matches any CSV first name once the surname
            // has passed. Beyond this, up to typoTolerance (default 2) edits are accepted.
            if(csvFirstTokens.Any(tok => adFirstPrimary.StartsWith(tok) || tok.StartsWith(adFirstPrimary)))
                return true;

            // 5) Tippfehler‑Toleranz: erstes Token im CSV‑Feld vs. adFirstPrimary
            if(csvFirstTokens.Any(tok => LevenshteinDistance(tok, adFirstPrimary) <= typoTolerance))
                return true;

            // alle Checks sind fehlgeschlagen → kein Fuzzy‑Match auf Vorname
            return false;
        }


        /// <summary>
        /// The selected OU DN becomes the container, limiting searches to that subtree. Without a
        /// selection the whole domain is searched.
        /// </summary>
        private PrincipalContext CreateContext()
        {
            string ouDn = OuSelector.SelectedItem?.ToString();
            if(!string.IsNullOrWhiteSpace(ouDn))
                return new PrincipalContext(ContextType.Domain, null, ouDn);
            else
                return new PrincipalContext(ContextType.Domain);
        }


        /// <summary>
        /// Query by example: only the properties set on the principal become filter terms, here
        /// given name and surname. The first hit is enough.
        /// </summary>
        private bool UserExistsInAD(string vorname, string nachname)
        {
            using(var context = CreateContext())
            using(var up = new UserPrincipal(context))
            {
                up.GivenName = vorname;
                up.Surname = nachname;
                using(var searcher = new PrincipalSearcher(up))
                {
                    var result = searcher.FindOne();
                    return result != null;
                }
            }
        }
      // ---------------------------------------------------------------------
      // Fuzzy-Match für Vorname + Nachname
      // ---------------------------------------------------------------------

      /// <summary>
      /// Fuzzy-Suche nach einem Benutzer anhand CSV-Vorname + CSV-Nachname.
      /// 1) Exaktes AD-Query (GivenName+Surname)
      /// 2) Fuzzy-Match über alle Benutzer mit Surname = CSV-Nachname
      /// </summary>
      private bool UserExistsInAD_Fuzzy(string csvVorname, string csvNachname, out bool exactMatch)
      {
        // exactMatch becomes true only when step 1 found the exact pair.
        exactMatch = false;

        // 1) Exakter Match wie vorher
        if(UserExistsInAD(csvVorname, csvNachname))
        {
          exactMatch = true;
          return true;
        }

        // Without a surname the fuzzy step has nothing to filter on and stops here.
        if(string.IsNullOrWhiteSpace(csvNachname))
          return false;

        // 2) Fuzzy-Match: alle Objekte mit Surname = CSV-Nachname
        using(var ctx = new PrincipalContext(ContextType.Domain))
        using(var up = new UserPrincipal(ctx))
        {
          // This context has no container. Unlike the exact step, which uses the selected OU, the
          // fuzzy step covers the whole domain.
          up.Surname = csvNachname;              // nur nach Nachname filtern

          using(var searcher = new PrincipalSearcher(up))
          {
            foreach(UserPrincipal candidate in searcher.FindAll().OfType<UserPrincipal>())
            {
              string adFirst = candidate.GivenName ?? string.Empty;
              string adLast = candidate.Surname ?? string.Empty;

              // The first candidate passing FuzzyMatch wins; there is no ranking here.
              if(FuzzyMatch(csvVorname, csvNachname, adFirst, adLast))
              {
                return true;
              }
            }
          }
        }

        return false;
      }



      /// <summary>
      /// Sucht im übergebenen PrincipalContext (gefiltert auf StartOU) nach einem Benutzer mit
      /// Vorname (GivenName) = csvVorname UND Nachname (Surname) = csvNachname.
      /// Zuerst wird exakt nach diesem Paar gesucht. Findet sich nichts, wird nach Surname
      /// = csvNachname gefiltert, und dann aggressiv alle zurückgelieferten Patterns auf
      /// Levenshtein-Distanz zum CSV-Vorname geprüft.
      /// </summary>
      private bool TryFindAdUserWithContext(
          PrincipalContext context,
          string csvVorname,
          string csvNachname,
          out string adUserName,
          out string adFirstName,
          out string adLastName,
          out bool exactMatch)
      {
        // All outputs are reset, so a false return always leaves them null or false.
        adUserName = null;
        adFirstName = null;
        adLastName = null;
        exactMatch = false;

        // ----------------------------
        // 1) Exakte Suche: GivenName UND Surname
        // ----------------------------
        using(var exactFilter = new UserPrincipal(context))
        {
          exactFilter.GivenName = csvVorname;
          exactFilter.Surname = csvNachname;

          using(var exactSearcher = new PrincipalSearcher(exactFilter))
          {
            // FindOne takes the first exact hit; further accounts with the same name pair are not
            // considered.
            var found = exactSearcher.FindOne() as UserPrincipal;
            // The name falls back from UPN to sAMAccountName, display name and DN. This string is
            // later passed to FindByIdentity when writing.
            if(found != null)
            {
              // Hier wurde beides exakt in AD gefunden
              adUserName = found.UserPrincipalName
                           ?? found.SamAccountName
                           ?? found.DisplayName
                           ?? found.DistinguishedName;
              adFirstName = found.GivenName ?? string.Empty;
              adLastName = found.Surname ?? string.Empty;
              exactMatch = true;
              return true;
            }
          }
        }

        // Wenn Nachname in der CSV leer ist, kann man natürlich nicht nach Surname filtern.
        // Ohne Vorname gäbe es nichts zu vergleichen, und jeder Namensträger würde passen.
        if(string.IsNullOrWhiteSpace(csvNachname) || string.IsNullOrWhiteSpace(csvVorname))
          return false;

        // ----------------------------
        // 2) Fuzzy-Suche, gefiltert nur nach Surname
        // ----------------------------
        using(var fuzzyFilter = new UserPrincipal(context))
        {
          // The directory compares surnames without regard to case. The normalized comparison
          // below narrows the candidates further.
          fuzzyFilter.Surname = csvNachname;   // nur nach CSV-Nachname

          using(var fuzzySearcher = new PrincipalSearcher(fuzzyFilter))
          {
            UserPrincipal bestCandidate = null;
            // Lower distance wins. Because the comparison below is strict, ties keep the candidate
            // seen first in search order.
            int minDistance = int.MaxValue;

            // Die csvPrimaryFirst ist das erste Token des CSV-Vornamens
            string csvPrimaryFirst = ExtractPrimaryFirstname(csvVorname);
            // Normalized the same way as the AD surname below, so both sides get identical
            // treatment.
            string csvNormLast = NormalizeName(csvNachname);

            // Nur Objekte holen, die Surname = CSV-Nachname haben
            foreach(var candidateObj in fuzzySearcher.FindAll().OfType<UserPrincipal>())
            {
              string rawAdFirst = candidateObj.GivenName ?? "";
              string rawAdLast = candidateObj.Surname ?? "";

              // 1) Prüfe, ob der ADSurname tatsächlich = unser CSV-Surname (inkl. Normalisierung) ist
              string adNormLast = NormalizeName(rawAdLast);
              // Candidates whose normalized surname differs are dropped, so this step never
              // tolerates surname typos.
              if(adNormLast != csvNormLast)
                continue;  // Zur Sicherheit, falls LDAP-Matching-Rule zu locker ist

              // 2) Vorname‑Fuzzy: wir wollen wirklich, dass das erste Token des AD-Vornamens
              //    und das erste Token des CSV-Vornamens übereinstimmen bzw. sehr ähnlich sind.
              string adPrimaryFirst = ExtractPrimaryFirstname(rawAdFirst);
              // Example: "lena" vs "lea" gives 1. After the prefix rule, "max" vs "maximilian"
              // (distance 7) also counts as 1. A blank CSV first name never gets here.
              int d = LevenshteinDistance(csvPrimaryFirst, adPrimaryFirst);

              // 3) Falls eines der Tokens ein Präfix des anderen ist, markieren wir d = 1
              if(csvPrimaryFirst.StartsWith(adPrimaryFirst) || adPrimaryFirst.StartsWith(csvPrimaryFirst))
                d = Math.Min(d, 1);

              // wenn das schlechteste zulässige d > 2 ist, überspringen wir
              if(d > 2)
                continue;

              // 4) Falls dieser Kandidat eine bessere (kleiner) Distanz hat, merken wir ihn
              if(d < minDistance)
              {
                // Distance 0 cannot be beaten later, but the loop still runs through all
                // candidates.
                bestCandidate = candidateObj;
                minDistance = d;
              }
            }

            // exactMatch stays false here, which the caller records as IsFuzzy.
            if(bestCandidate != null)
            {
              adUserName = bestCandidate.UserPrincipalName
                           ?? bestCandidate.SamAccountName
                           ?? bestCandidate.DisplayName
                           ?? bestCandidate.DistinguishedName;
              adFirstName = bestCandidate.GivenName ?? string.Empty;
              adLastName = bestCandidate.Surname ?? string.Empty;
              return true;
            }
          }
        }

        // alle Checks fehlgeschlagen
        return false;
      }
      private static string EscapeLdapFilter(string input)
      {
        // Null passes through as null. Example: "a*b(c)" becomes "a\2ab\28c\29".
        if (input == null) return null;

        // Muster nach RFC 4515:
        return input
            .Replace("\\", "\\5c")  // erst Backslash, sonst würden nachfolgende Ersetzungen das doppelt escapen
            .Replace("*", "\\2a")   // Star
            .Replace("(", "\\28")   // Linke Klammer
            .Replace(")", "\\29")   // Rechte Klammer
            .Replace("\0", "\\00"); // NUL-Byte
      }

      /// <summary>
      /// Entfernt aus dem übergebenen DataTable alle Zeilen, deren 
      /// Spalte „Rolle“ den Wert „Lehrer/in“ oder „Direktor/in“ enthält.
      /// </summary>
      /// <param name="table">Das DataTable, das bereits synchron zu CsvGrid.ItemsSource ist.</param>
      private void RemoveRowsWithTeacherRole(System.Data.DataTable table)
      {
        // Sammeln wir die zu löschenden DataRows
        var toRemove = new System.Collections.Generic.List<System.Data.DataRow>();

        // Wir holen uns eine Kopie der Zeilen in eine IEnumerable, 
        // um während der Aufzählung die Rows an sich problemlos löschen zu dürfen.
        foreach (DataRow row in table.Rows.Cast<DataRow>().ToList())
        {
          // Angenommen, die Spalte heißt exakt "Rolle".
          // In der CSV steht dort etwa „Schüler/in“, „Lehrer/in“ oder „Direktor/in“.
          if (row.Table.Columns.Contains("Rolle"))
          {
            // A DBNull cell turns into "". The match is a case-insensitive substring test, so
            // "Lehrer/in, Klassenvorstand" is removed as well. A table without a "Rolle" column
            // keeps all rows.
            string rolleValue = row["Rolle"]?.ToString() ?? "";
            // Groß-/Kleinschreibung ignorieren:
            if (rolleValue.IndexOf("Lehrer/in", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                rolleValue.IndexOf("Direktor/in", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
              // Rows are only collected here and removed after the loop.
              toRemove.Add(row);
            }
          }
        }

        // Nachdem wir die Liste haben, löschen wir sie aus dem DataTable
        foreach (var r in toRemove)
          table.Rows.Remove(r);

        // Geänderten Zustand übernehmen
        table.AcceptChanges();
      }
      /// <summary>
      /// Entfernt aus CsvGrid.ItemsSource (weil im DataTable) alle Zeilen,
      /// bei denen im Active Directory bereits im Attribut „title“ 
      /// eine Employee-ID existiert, die mit dem CSV-Eintrag (bPK:BF) übereinstimmt.
      /// </summary>
      private void RemoveRowsWithExistingEmployeeId(System.Data.DataTable table, string startOu)
      {
        // Runs on the UI thread after the import's await, with one directory query per row that
        // has a bPK.
        var toRemove = new System.Collections.Generic.List<System.Data.DataRow>();

        foreach (DataRow row in table.Rows.Cast<DataRow>().ToList())
        {
          // Employee-ID (bPK:BF) aus der CSV holen:
          string csvBpk = "";
          // "bPK-BF" wins when both columns exist, the same order used when writing. DataTable
          // column names compare without case.
          if (row.Table.Columns.Contains("bPK-BF"))
            csvBpk = row["bPK-BF"]?.ToString() ?? "";
          else if (row.Table.Columns.Contains("bPK:BF"))
            csvBpk = row["bPK:BF"]?.ToString() ?? "";

          // Rows without a bPK stay in the table, and the write step skips them later.
          if (string.IsNullOrWhiteSpace(csvBpk))
          {
            // leere/unbrauchbare CSV-Werte überspringen
            continue;
          }

          // Im AD nach diesem „title“ suchen:
          try
          {
              // The search base is the domain root, not the selected OU, so an account anywhere in
              // the domain holding this bPK removes the row. A failed query leaves the row in
              // place without any message.
              using (var rootEntry = new System.DirectoryServices.DirectoryEntry("LDAP://RootDSE"))
              {
                  string defaultNc = rootEntry.Properties["defaultNamingContext"].Value.ToString();
                  using (var domainEntry = new System.DirectoryServices.DirectoryEntry($"LDAP://{defaultNc}"))
                  using (var searcher = new System.DirectoryServices.DirectorySearcher(domainEntry))
                  {
                      // Escaped so characters like "*" or "(" in the value are matched literally
                      // instead of acting as filter syntax.
                      searcher.Filter = $"(&(objectClass=user)(title={EscapeLdapFilter(csvBpk)}))";
                      searcher.PropertiesToLoad.Add("distinguishedName");
                      searcher.SearchScope = System.DirectoryServices.SearchScope.Subtree;
                      searcher.PageSize = 500;

                      // One existing holder is enough to drop the row.
                      var found = searcher.FindOne();
                      if (found != null)
                      {
                          // Es gibt im AD bereits einen User mit genau diesem bPK:BF
                          toRemove.Add(row);

                          // Loggen: DN des AD-Users und Inhalte der CSV-Zeile
                          string adDn = found.Properties["distinguishedName"]?.Count > 0
                                        ? found.Properties["distinguishedName"][0].ToString()
                                        : "(unknown DN)";
                          string csvName = "";
                          // Both columns are needed for the name; otherwise the log line gets an
                          // empty name.
                          if (table.Columns.Contains("Vorname") && table.Columns.Contains("Nachname"))
                          {
                              csvName = row["Vorname"]?.ToString() + " " + row["Nachname"]?.ToString();
                          }
                          LogSkipped(csvName, csvBpk, adDn);
                      }
                  }
              }
          }
          catch
          {
            // Falls AD-Query scheitert, einfach ignorieren (keine weiteren Schritte)
          }
        }

        // Die gefundenen Duplikat-Zeilen aus der DataTable entfernen
        foreach (var r in toRemove)
          table.Rows.Remove(r);

        // Den geänderten Zustand übernehmen (damit CsvGrid.ItemsSource.View neu gerendert wird)
        table.AcceptChanges();
      }


      /// <summary>
      /// Liest die CSV-Datei, blendet Spalten aus excludedColumns aus, fügt die Spalten 
      /// ExistsInAD, IsFuzzy, ADBenutzername, ADVorname, ADNachname hinzu und 
      /// sucht anschließend nach exakten und fuzzy AD-Matches.
      /// </summary>
      private DataTable BuildTableAndCheckAd(
          string path,
          HashSet<string> excludedColumns,
          IProgress<string> progress,
          CancellationToken token,
          string startOu)
      {
        // Cancellation is checked before reading, for each header column, for each line and before
        // each AD lookup.
        token.ThrowIfCancellationRequested();
        progress?.Report("CSV einlesen…");

        // ReadAllLines detects a BOM and otherwise reads UTF-8. The whole file is held in memory.
        string[] lines = File.ReadAllLines(path);
        // An empty file gives a table without columns or rows, which the caller treats as nothing
        // left.
        if(lines.Length == 0)
          return new DataTable();

        // Header-Zeile splitten & bereinigen
        string[] origHeaders = lines[0]
            .Split(',')
            .Select(h => h.Trim().Trim('"'))
            .ToArray();

        // → Prüfung der erforderlichen Spalten
        bool hasVorname = origHeaders.Contains("Vorname", StringComparer.OrdinalIgnoreCase);
        // Header names compare without case. Later DataTable lookups by column name also ignore
        // case.
        bool hasNachname = origHeaders.Contains("Nachname", StringComparer.OrdinalIgnoreCase);
        bool hasBpk = origHeaders.Contains("bPK-BF", StringComparer.OrdinalIgnoreCase)
                        || origHeaders.Contains("bPK:BF", StringComparer.OrdinalIgnoreCase);

        // The returned table has no rows, so the caller shows its "nothing left" message.
        if(!hasVorname || !hasNachname || !hasBpk)
        {
          MessageBox.Show(
              "Die CSV-Datei enthält nicht alle erforderlichen Spalten:\n\n" +
              "- Vorname\n" +
              "- Nachname\n" +
              "- bPK-BF oder bPK:BF\n\n" +
              "Die Verarbeitung wird abgebrochen.",
              "Fehlende Spalten",
              MessageBoxButton.OK,
              MessageBoxImage.Warning);
          return new DataTable();
        }

        // DataTable erzeugen (ohne excluded Columns)
        DataTable table = new DataTable();
        // Excluded columns leave gaps. For example, with "#" at position 0 excluded, origIndex 1
        // maps to column 0.
        var includeIndices = new Dictionary<int, int>(); // origIndex → DataColumn index
        for(int i = 0; i < origHeaders.Length; i++)
        {
          token.ThrowIfCancellationRequested();
          var colName = origHeaders[i];

          // Spalten in excludedColumns werden komplett übersprungen
          if(excludedColumns.Contains(colName))
            continue;

          // A header repeated in the file throws DuplicateNameException here. An empty header gets
          // an automatic name such as "Column1".
          table.Columns.Add(colName, typeof(string));
          includeIndices[i] = table.Columns.Count - 1;
        }

        // Spalten für AD-Ergebnis anhängen
        table.Columns.Add("ExistsInAD", typeof(bool));
        table.Columns.Add("IsFuzzy", typeof(bool));
        table.Columns.Add("ADBenutzername", typeof(string));
        table.Columns.Add("ADVorname", typeof(string));
        table.Columns.Add("ADNachname", typeof(string));

        // Zeilen einlesen (aus CSV-Datei)
        var dataLines = lines.Skip(1);
        foreach(var line in dataLines)
        {
          token.ThrowIfCancellationRequested();
          // Blank lines are skipped and never become rows.
          if(string.IsNullOrWhiteSpace(line))
            continue;

          // Every comma splits a field and quotes are only trimmed from the ends, so values must
          // not contain commas.
          string[] parts = line
              .Split(',')
              .Select(v => v.Trim().Trim('"'))
              .ToArray();

          DataRow row = table.NewRow();
          foreach(var kvp in includeIndices)
          {
            int origIndex = kvp.Key;
            int tableIdx = kvp.Value;
            // Short lines leave the missing cells DBNull; extra fields are ignored.
            if(origIndex < parts.Length)
              row[tableIdx] = parts[origIndex];
          }
          // Explicit defaults make ExistsInAD a boolean in every row, which CountUnassigned and
          // the assigned-user checks rely on.
          row["ExistsInAD"] = false;
          row["IsFuzzy"] = false;
          row["ADBenutzername"] = string.Empty;
          row["ADVorname"] = string.Empty;
          row["ADNachname"] = string.Empty;
          table.Rows.Add(row);
        }

        // AD-Prüfung je Zeile (exakt + fuzzy)
        progress?.Report("AD-Prüfung starten…");
        // The lookup ignores case, so a "vorname" header is found too.
        int vornameColIndex = table.Columns.IndexOf("Vorname");
        int nachnameColIndex = table.Columns.IndexOf("Nachname");

        // One context serves all rows. A null startOu means the whole domain.
        using(var context = new PrincipalContext(ContextType.Domain, null, startOu))
        {
          int total = table.Rows.Count;
          int done = 0;
          foreach(DataRow r in table.Rows.Cast<DataRow>().ToList())
          {
            token.ThrowIfCancellationRequested();

            string vName = (vornameColIndex >= 0) ? r[vornameColIndex]?.ToString() ?? "" : "";
            string nName = (nachnameColIndex >= 0) ? r[nachnameColIndex]?.ToString() ?? "" : "";

            // Übergabe des auf die Start-OU gefilterten context an TryFindAdUserWithContext
            bool exists = TryFindAdUserWithContext(
                context,
                vName,
                nName,
                out string adUser,
                out string adFirst,
                out string adLast,
                out bool isExact
            );

            r["ExistsInAD"] = exists;
            // IsFuzzy is true only for matches from the fuzzy step.
            r["IsFuzzy"] = (exists && !isExact);
            r["ADBenutzername"] = exists ? adUser : "";
            r["ADVorname"] = exists ? adFirst : "";
            r["ADNachname"] = exists ? adLast : "";

            done++;
            // Progress is reported every 20 rows. With 45 rows the status shows 20/45 and 40/45,
            // and the caller then replaces it.
            if(done % 20 == 0)
              progress?.Report($"AD-Prüfung… {done}/{total}");
          }
        }

        return table;
      }

      /// <summary>
      /// Ruft CSV → DataTable → Grid → AD-Check auf.
      /// ExistsInAD / IsFuzzy / ADBenutzername / ADVorname / ADNachname werden in diesem Schritt gesetzt.
      /// Anschließend wird erneut (im UI-Thread) gezählt, wie viele Zeilen noch ExistsInAD=false haben, und in den Status-Text geschrieben.
      /// </summary>
      private async void ImportCSV_Click(object sender, RoutedEventArgs e)
      {
        var ofd = new Microsoft.Win32.OpenFileDialog
        {
          Title = "CSV-Datei auswählen",
          Filter = "CSV-Dateien (*.csv)|*.csv|Alle Dateien (*.*)|*.*",
          Multiselect = false
        };
        if(ofd.ShowDialog() != true)
          return;

        // UI-Lock
        ImportCSV.IsEnabled = false;
        StatusText.Text = "Lade CSV…";
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var token = _cts.Token;

        try
        {
          // Names ignore case. These columns never enter the table, so they are neither shown nor
          // written.
          var excludedColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
          {
            "Anmeldename",
            "Geburtsdatum",
            "Kinderschutz",
            "Webfilter",
            "App-Store-Block",
            "Priv. Apple Account Block",
            "#",
            "E-Mail-Adresse"
          };

          // Created on the UI thread, so reports from the worker are posted back there and may
          // arrive after the worker has finished.
          var progress = new Progress<string>(msg => StatusText.Text = msg);

          // 1) CSV einlesen + AD-Checks in Background-Thread
          string selectedOu = OuSelector.SelectedItem?.ToString();
          // The token passed to Task.Run only prevents a start after cancellation; the worker
          // checks it itself while running.
          DataTable table = await Task.Run(() =>
              BuildTableAndCheckAd(ofd.FileName, excludedColumns, progress, token, selectedOu), token);

          // Alle Zeilen entfernen, bei denen in AD bereits ein bPK-BF existiert
          RemoveRowsWithExistingEmployeeId(table, selectedOu);
          RemoveRowsWithTeacherRole(table);

          // Falls nach beiden Schritten nichts mehr übrig ist, dem Benutzer mitteilen
          if (table.Rows.Count == 0)
          {
            MessageBox.Show(
                "Alle Einträge wurden übersprungen, da im Active Directory bereits alle bPK-BF gesetzt sind.",
                "Hinweis",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            // Gitter leeren
            StatusText.Text = "Alle Einträge bereits gesetzt.";
            // Clears a previous import from the grid.
            CsvGrid.ItemsSource = null;

            return;
          }
          // 2) Grid binden
          CsvGrid.ItemsSource = table.DefaultView;


          // Hidden columns keep their values, so counting is unaffected by the hiding below.
          int unassigned = CountUnassigned(table);
          StatusText.Text = $"Fertig – {unassigned} nicht zugeordnet.";

          // Alle Spalten ausblenden, deren Header in {"ExistsInAD", "IsFuzzy"} steht
          foreach(var column in CsvGrid.Columns)
          {
            string header = column.Header?.ToString();
            if(string.Equals(header, "ExistsInAD", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(header, "IsFuzzy", StringComparison.OrdinalIgnoreCase))
            {
              column.Visibility = Visibility.Collapsed;
            }
          }
        }
        catch(OperationCanceledException)
        {
          // Cancellation only stops the background build; the grid keeps its previous content.
          StatusText.Text = "Abgebrochen.";
        }
        catch(Exception ex)
        {
          StatusText.Text = "Fehler";
          MessageBox.Show("Fehler beim Verarbeiten:\n" + ex.Message,
                          "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
          ImportCSV.IsEnabled = true;
          // From here until the next import, Cancel_Click does nothing.
          _cts = null;
        }
      }

      private void Cancel_Click(object sender, RoutedEventArgs e)
      {
        _cts?.Cancel();
      }

    // ---------------------------------------------------------------------
    // Doppelklick – Manuelle AD‑Zuordnung
    // ---------------------------------------------------------------------

    /// <summary>
    /// Liefert alle AD‑Nutzer im Gesamtbaum (er‑filtert) als List<UserPrincipal>.
    /// </summary>
    private List<UserPrincipal> GetAdCandidates()
    {
        var list = new List<UserPrincipal>();
        using (var ctx = new PrincipalContext(ContextType.Domain))
        using (var filter = new UserPrincipal(ctx))
        using (var searcher = new PrincipalSearcher(filter))
        {
            foreach (UserPrincipal p in searcher.FindAll().OfType<UserPrincipal>())
            {
                list.Add(p);
            }
        }
        return list;

    }

    private List<UserPrincipal> GetUnassignedAdUsers(DataTable table)
    {
        // 1) Alle bereits zugeordneten AD‑UPNs/Usernames holen
        HashSet<string> assigned = new HashSet<string>(
            table.Rows.OfType<DataRow>()
                 .Where(r => (r["ExistsInAD"] is bool b && b))
                 .Select(r => (r["ADBenutzername"] ?? "").ToString()),
            StringComparer.OrdinalIgnoreCase);

        // 2) Alle AD-User suchen und filtern
        List<UserPrincipal> candidates = new List<UserPrincipal>();
        using (var ctx = new PrincipalContext(ContextType.Domain))
        using (var filter = new UserPrincipal(ctx))
        using (var searcher = new PrincipalSearcher(filter))
        {
            foreach (var up in searcher.FindAll().OfType<UserPrincipal>())
            {
                string upn = up.UserPrincipalName ?? up.SamAccountName;
                if (!assigned.Contains(upn))
                    candidates.Add(up);
            }
        }
        return candidates;
    }

    /// <summary>
    /// Lädt alle AD-Benutzer der Start-OU, die noch keinen „title“ haben und
    /// noch nicht zugeordnet sind, als leichtgewichtige DTOs.
    /// </summary>
    public List<AdUserDto> LoadAdCandidates(string startOu, HashSet<string> assigned)
    {
        // Runs on a worker thread and reads only its arguments, not the window.
        var list = new List<AdUserDto>();

        using (var ctx = new System.DirectoryServices.AccountManagement.PrincipalContext(
                   System.DirectoryServices.AccountManagement.ContextType.Domain, null, startOu))
        using (var filter = new System.DirectoryServices.AccountManagement.UserPrincipal(ctx))
        using (var searcher = new System.DirectoryServices.AccountManagement.PrincipalSearcher(filter))
        using (var results = searcher.FindAll())
        {
            foreach (System.DirectoryServices.AccountManagement.UserPrincipal up in results.OfType<System.DirectoryServices.AccountManagement.UserPrincipal>())
            {
                string upn = up.UserPrincipalName;
                string sam = up.SamAccountName;


          // Versuche, das LDAP-Attribut "title" zu lesen (Employee-ID)
          try
            {
                // title is read from the underlying DirectoryEntry. If reading fails, the account
                // stays in the list.
                System.DirectoryServices.DirectoryEntry entry =
                    (System.DirectoryServices.DirectoryEntry)up.GetUnderlyingObject();
                string existingTitle = entry.Properties["title"]?.Value?.ToString() ?? "";

                // Wenn schon ein Wert vorhanden ist, diesen AD-User überspringen
                if (!string.IsNullOrWhiteSpace(existingTitle))
                {
                    // Accounts that already carry a title are excluded, so the dialog never offers
                    // an account that is already tagged.
                    up.Dispose();
                    continue;
                }
            }
            catch
            {
                // Falls das Lesen des Attributs scheitert, ignorieren und weiter prüfen
            }
            // UPN first, then sAMAccountName, the same order the double-click handler stores, so
            // the assigned check finds manual picks.
            string loginName = upn ?? sam;
          
          // Falls kein UPN/SamAccountName da → überspringen
          if (string.IsNullOrWhiteSpace(loginName))
            {
                up.Dispose();
                continue;
            }

            // Bereits zugewiesenen überspringen
            if (assigned.Contains(loginName))
            {
              up.Dispose();
              continue;
            }

                list.Add(new AdUserDto
                {
                    DisplayName = up.DisplayName,
                    UserPrincipalName = upn,
                    SamAccountName = sam,
                    GivenName = up.GivenName,
                    Surname = up.Surname,
                    DistinguishedName = up.DistinguishedName
                });

                // The DTO holds copies only, so the principal can be disposed here.
                up.Dispose();   // ← freigeben, spart Speicher!
            }
        }
        return list;
    }


    /// <summary>Doppelklick auf beliebiges Grid‑Row öffnet Auswahl.</summary>
    private async void CsvGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Without a selected row nothing happens.
        var rowView = CsvGrid.SelectedItem as DataRowView;
        if(rowView == null)
            return;

        // ItemsSource is a DataView whenever a row is selected, since only the import binds it.
        DataTable table = ((DataView)CsvGrid.ItemsSource).Table;

        // bereits zugeordnete AD‑Nutzer ermitteln
        var assigned = GetAssignedAdUsers(table);

        // Read before the await, while still on the UI thread.
        string startOu = OuSelector.SelectedItem?.ToString();   // LDAP‑DN

        // AD‑Abfrage im Hintergrund-Thread
        List<AdUserDto> candidates;
        try
        {
            candidates = await Task.Run(() => LoadAdCandidates(startOu, assigned));
        }
        catch(Exception ex)
        {
            MessageBox.Show("Fehler beim Lesen der AD-Benutzer: " + ex.Message);
            return;
        }


        // Auswahldialog öffnen
        var dialog = new ManualSelectionWindow(candidates);
        if(dialog.ShowDialog() == true && dialog.SelectedUser != null)
        {
            var su = dialog.SelectedUser;
            // Stored in the same UPN-then-sAM order LoadAdCandidates uses for its assigned check.
            rowView.Row["ADBenutzername"] = su.UserPrincipalName ?? su.SamAccountName ?? "";
            rowView.Row["ADVorname"] = su.GivenName ?? "";
            rowView.Row["ADNachname"] = su.Surname ?? "";
            // A manual pick counts as a confirmed match, so IsFuzzy is cleared.
            rowView.Row["ExistsInAD"] = true;
            rowView.Row["IsFuzzy"] = false;

            int unassigned = CountUnassigned(table);
            StatusText.Text = $"{unassigned} nicht zugeordnet";
        }

    }
    // ---------------------------------------------------------------------

    private void ClearAssignmentBtn_Click(object sender, RoutedEventArgs e)
    {
      var rowView = CsvGrid.SelectedItem as DataRowView;
      if(rowView == null)
        return;

      var result = MessageBox.Show(
          "Zuordnung dieser Zeile wirklich löschen?",
          "Bestätigung",
          MessageBoxButton.YesNo,
          MessageBoxImage.Question);
      if(result != MessageBoxResult.Yes)
        return;

      // The column guards let this work on any table the grid shows.
      var row = rowView.Row;
      if(row.Table.Columns.Contains("ExistsInAD")) row["ExistsInAD"] = false;
      if(row.Table.Columns.Contains("IsFuzzy")) row["IsFuzzy"] = false;
      // With an empty name the write step skips this row.
      if(row.Table.Columns.Contains("ADBenutzername")) row["ADBenutzername"] = string.Empty;
      if(row.Table.Columns.Contains("ADVorname")) row["ADVorname"] = string.Empty;
      if(row.Table.Columns.Contains("ADNachname")) row["ADNachname"] = string.Empty;

      DataTable table = ((DataView)CsvGrid.ItemsSource).Table;
      int unassigned = CountUnassigned(table);
      StatusText.Text = $"{unassigned} nicht zugeordnet";
    }

    // ---------------------------------------------------------------------
    // Write Back to AD
    // ---------------------------------------------------------------------
    /// <summary>
    /// Write <c>bPK-BF</c> as the <c>title</c> attribute.
    /// </summary>
    private void WriteFieldsToAd(string userPrincipalName, string employeeIdValue, string startOu)
{
    // The identity must lie inside startOu. An account outside it throws "not found", which the
    // caller collects as an error.
    using(var ctx = new PrincipalContext(ContextType.Domain, null, startOu))
    using(var up = UserPrincipal.FindByIdentity(ctx, userPrincipalName))
    {
      if(up == null)
        throw new Exception("AD-Benutzer nicht gefunden: " + userPrincipalName);
      DirectoryEntry userEntry = (DirectoryEntry)up.GetUnderlyingObject();
      // A blank value leaves title unchanged, yet CommitChanges still runs.
      if(!string.IsNullOrWhiteSpace(employeeIdValue))
        userEntry.Properties["title"].Value = employeeIdValue;
      // An existing title value is overwritten.
      userEntry.CommitChanges();
    }
}


    private async void WriteAllToAdBtn_Click(object sender, RoutedEventArgs e)
    {
      if(CsvGrid.ItemsSource == null)
      {
        MessageBox.Show("Keine Daten geladen.");
        return;
      }

      // Disabled until the write finishes, so it cannot start twice.
      WriteAllToAdBtn.IsEnabled = false;
      StatusText.Text = "Übertrage Daten an AD…";

      DataTable table = ((DataView)CsvGrid.ItemsSource).Table;
      string startOu = OuSelector.SelectedItem?.ToString();

      List<string> errorList = new List<string>();
      int written = 0;
      int skipped = 0;

      // The loop reads the DataTable on a worker thread. written, skipped and errorList are read
      // again only after the await.
      await Task.Run(() =>
      {
        foreach(DataRow row in table.Rows)
        {
          try
          {
            string adUpn = (row["ADBenutzername"] ?? "").ToString();
            if(string.IsNullOrWhiteSpace(adUpn))
            {
              // Rows without an AD account count as skipped, not as errors.
              skipped++;
              continue;
            }

            // CSV-Wert holen
            string value = "";
            // "bPK-BF" wins over "bPK:BF", the same order used when checking for existing values.
            if(row.Table.Columns.Contains("bPK-BF"))
              value = row["bPK-BF"]?.ToString() ?? "";
            else if(row.Table.Columns.Contains("bPK:BF"))
              value = row["bPK:BF"]?.ToString() ?? "";

            if(string.IsNullOrWhiteSpace(value))
            {
              skipped++;
              continue;
            }

            // Each row opens its own context and commits separately, so a failure affects only
            // that row and the loop continues.
            WriteFieldsToAd(adUpn, value, startOu);
            written++;
          }
          catch(Exception ex)
          {
            errorList.Add(ex.Message);
          }
        }
      });

      // Every row lands in exactly one counter. For example, 30 rows with 2 unassigned and 1
      // failing give 27, 2 and 1.
      StatusText.Text = $"Fertig – Erfolgreich: {written}, Übersprungen: {skipped}, Fehler: {errorList.Count}";
      WriteAllToAdBtn.IsEnabled = true;

      if(errorList.Count > 0)
      {
        // All error messages are shown in one box, one per line.
        MessageBox.Show("Fehler beim AD-Schreiben:\n\n" + string.Join("\n", errorList));
      }
    }
    // ---------------------------------------------------------------------

    private void CsvGrid_KeyDown(object sender, KeyEventArgs e)
    {
      // Delete goes through the same confirmation as the button.
      if(e.Key == Key.Delete && ClearAssignmentBtn.IsEnabled)
      {
        ClearAssignmentBtn_Click(sender, e);
        e.Handled = true;
      }
    }

    private void CsvGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
      // Enabled only while a data row is selected, which the Delete key also depends on.
      ClearAssignmentBtn.IsEnabled = CsvGrid.SelectedItem is DataRowView;
    }
    // ─────────── About‑Dialog ────────────

    private void BRATEVELLogo_MouseUp(object sender, MouseButtonEventArgs e)
    {
      About about = new About();
      // Shown modally with this window as owner.
      about.Owner = this;
      about.ShowDialog();
    }
    private void Beenden_Click(object sender, RoutedEventArgs e)
    {
      Close();
    }

  }
}
