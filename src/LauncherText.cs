/*
 * Loads the launcher's interface strings for one language from an embedded JSON resource and
 * returns them by key, formatted under that language's culture. Use must run before lookups: both
 * tables start empty, so until then T returns every key unchanged. Saved picks a language from the
 * shared file or the UI culture, Save writes the choice back, and Use loads the tables and sets
 * the culture.
 */
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace QuaneRa;

/// <summary>The launcher's own interface strings, read from the launcher section of the
/// embedded language resources. English stands in for a missing or empty key, and a key
/// missing from both shows its own name rather than a blank.</summary>
static class LauncherText
{
    public const string Section = "launcher";
    /// <summary>
    /// Use and Saved accept only the ids listed here. The id also selects the resource file, and
    /// the culture name feeds Culture.
    /// </summary>
    public static readonly (string Id, string Native, string Culture)[] Languages =
    [
        ("lg_english", "English", "en-GB"),
        ("lg_portuguese", "Português-BR", "pt-BR"),
        ("lg_polish", "Polski", "pl-PL"),
        ("lg_spanish", "Español", "es-419"),
    ];
    /// <summary>The file that remembers the chosen language.</summary>
    public static readonly string SharedFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Telredor", "language.txt");
    /// <summary>
    /// Use loads this once and keeps it as the fallback table; when English is chosen, current
    /// refers to this same dictionary.
    /// </summary>
    static Dictionary<string, string> english = new();
    static Dictionary<string, string> current = new();

    public static string Language { get; private set; } = "lg_english";
    public static CultureInfo Culture { get; private set; } = CultureInfo.GetCultureInfo("en-GB");
    /// <summary>
    /// First cannot throw here, because Use swaps any unlisted id for lg_english.
    /// </summary>
    public static string LanguageName =>
        Languages.First(l => l.Id == Language).Native;

    /// <summary>
    /// An empty string in the current language counts as missing, but an empty English value is
    /// returned as it is.
    /// </summary>
    public static string T(string key) =>
        current.TryGetValue(key, out string value) && value.Length > 0 ? value
        : english.TryGetValue(key, out string fallback) ? fallback : key;
    /// <summary>
    /// If the pattern does not fit its arguments, such as {2} with two arguments, the unformatted
    /// text is returned instead.
    /// </summary>
    public static string F(string key, params object[] args)
    {
        try { return string.Format(Culture, T(key), args); }
        catch (FormatException) { return T(key); }
    }

    public static void Use(string id)
    {
        if (!Languages.Any(l => l.Id == id)) id = "lg_english";
        // If the English resource is absent, the table stays empty and is read again on every
        // call.
        if (english.Count == 0) english = Read("lg_english");
        current = id == "lg_english" ? english : Read(id);
        Language = id;
        string culture = Languages.First(l => l.Id == id).Culture;
        // Mono knows no es-419, so a region it lacks falls back to the language alone.
        try { Culture = CultureInfo.GetCultureInfo(culture); }
        catch (CultureNotFoundException) { Culture = CultureInfo.GetCultureInfo(culture.Split('-')[0]); }
    }

    /// <summary>The shared file, then Windows, then English.</summary>
    public static string Saved()
    {
        try
        {
            if (File.Exists(SharedFile))
            {
                string choice = File.ReadAllText(SharedFile).Trim();
                if (Languages.Any(l => l.Id == choice)) return choice;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        // An unreadable file, or one that names an unlisted id, falls back to the UI culture.
        return FromWindows();
    }

    /// <summary>
    /// This is true whenever the file exists, even if Saved ignores its contents.
    /// </summary>
    public static bool HasSaved => File.Exists(SharedFile);

    public static string FromWindows()
    {
        // Only the two-letter language is compared, so pt-PT and es-ES also map to Portuguese and
        // Spanish.
        return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName switch
        {
            "pt" => "lg_portuguese",
            "pl" => "lg_polish",
            "es" => "lg_spanish",
            _ => "lg_english",
        };
    }

    public static void Save(string id)
    {
        try
        {
            // The folder is created first because WriteAllText does not create it. A failure here
            // leaves the choice unsaved and raises no error.
            Directory.CreateDirectory(Path.GetDirectoryName(SharedFile)!);
            File.WriteAllText(SharedFile, id);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    static Dictionary<string, string> Read(string id)
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        // The first resource whose name ends in .<id>.json is used. If none matches, the table
        // comes back empty.
        string name = assembly.GetManifestResourceNames().FirstOrDefault(
            n => n.EndsWith("." + id + ".json", StringComparison.Ordinal));
        var text = new Dictionary<string, string>();
        if (name == null) return text;
        using Stream stream = assembly.GetManifestResourceStream(name)!;
        using JsonDocument document = JsonDocument.Parse(stream);
        if (document.RootElement.TryGetProperty("sections", out JsonElement sections)
            && sections.TryGetProperty(Section, out JsonElement section))
            foreach (JsonProperty property in section.EnumerateObject())
                if (property.Value.ValueKind == JsonValueKind.String)
                    text[property.Name] = property.Value.GetString();
        return text;
    }
}
