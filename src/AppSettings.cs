using System;
using System.IO;
using Newtonsoft.Json;

/// <summary>
/// Holds per-user window placement and the last chosen OU as JSON under LocalApplicationData. Load
/// and Save never throw.
/// </summary>
public class AppSettings
{
    // -------------------------------------------------------------
    // Speicherort im Benutzerprofil des aktuellen Benutzers
    // -------------------------------------------------------------
    private static string SettingsDir
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PrepareADUsers"
        );

    /// <summary>Pfad zur settings.json</summary>
    public static string SettingsPath
        => Path.Combine(SettingsDir, "settings.json");

    /// <summary>Lädt Werte oder neue Defaults</summary>
    public static AppSettings Load()
    {
        // Any read or parse failure falls back to defaults, so a corrupt or locked file never
        // blocks startup.
        try
        {
            if (File.Exists(SettingsPath))
            {
                string json = File.ReadAllText(SettingsPath);
                // A file holding just "null" deserializes to null, hence the fallback instance.
                return JsonConvert.DeserializeObject<AppSettings>(json)
                       ?? new AppSettings();
            }
        }
        catch { /* bei Fehlern neue Defaults */ }

        return new AppSettings();
    }

    /// <summary>Speichert diese Instanz in %LOCALAPPDATA%\PrepareADUsers\settings.json</summary>
    public void Save()
    {
        try
        {
            // Creates the folder on first save. An existing folder is left as it is.
            Directory.CreateDirectory(SettingsDir);
            string json = JsonConvert.SerializeObject(this, Formatting.Indented);
            File.WriteAllText(SettingsPath, json);
        }
        catch { /* Fehler ignorieren – Settings sind nicht kritisch */ }
    }

    // ---------------------------------------------------------------------
    // Alle gewünschten Einstellungen
    // ---------------------------------------------------------------------
    public double WindowTop { get; set; } = Double.NaN;
    /// <summary>
    /// Position and size default to NaN until a value has been saved.
    /// </summary>
    public double WindowLeft { get; set; } = Double.NaN;
    public double WindowWidth { get; set; } = Double.NaN;
    public double WindowHeight { get; set; } = Double.NaN;

    /// <summary>Zuletzt gewählte OU (DistinguishedName). Kann null sein.</summary>
    public string SelectedOu { get; set; } = null;
}
