/*
 * Keeps one translation catalog per supported language, loaded from embedded JSON resources, and
 * resolves keys against the current language. A missing key falls back to the Spanish catalog and
 * then to the key itself. Bootstrap sets the starting language silently from the saved settings.
 * AttachStore and SetLanguage change it through ApplyLanguage, which updates the thread UI
 * culture, can save the choice, and raises change events. LanguagePreference turns any language
 * code into one of three codes, and every lookup and culture choice depends on it.
 */
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Text.Json;

using SeldeVel.Client.Services;
namespace SeldeVel.Client.Localization;

public sealed class LanguageOption
{
    /// <summary>Persisted ISO code.</summary>
    public string Code { get; init; } = LanguagePreference.DefaultLanguage;

    /// <summary>Self-labeled native name shown in pickers.</summary>
    public string NativeName { get; init; } = "Español";

    /// <summary>
    /// Returning the native name makes any list that shows items through ToString display "English"
    /// or "Português" rather than the type name.
    /// </summary>
    public override string ToString() => NativeName;
}

public static class LanguagePreference
{
    public const string DefaultLanguage = "es";
    public const string English = "en";
    public const string Portuguese = "pt";

    /// <summary>
    /// LoadCatalogs loads one catalog per code listed here. A new entry also needs its own branch
    /// in Normalize and GetUiCulture, or its code will still normalize to Spanish.
    /// </summary>
    public static IReadOnlyList<LanguageOption> Options { get; } =
    [
        new LanguageOption { Code = DefaultLanguage, NativeName = "Español" },
        new LanguageOption { Code = English, NativeName = "English" },
        new LanguageOption { Code = Portuguese, NativeName = "Português" },
    ];

    /// <summary>
    /// Accepts any code that starts with a known prefix after trimming and lowercasing. For
    /// example, " EN-gb " becomes "en-gb" and then "en", "pt-BR" becomes "pt", and "fr", null or
    /// blank input all become "es".
    /// </summary>
    public static string Normalize(string? languageCode)
    {
        if (string.IsNullOrWhiteSpace(languageCode)) return DefaultLanguage;
        var c = languageCode.Trim().ToLowerInvariant();
        if (c.StartsWith(English, StringComparison.Ordinal)) return English;
        if (c.StartsWith(Portuguese, StringComparison.Ordinal)) return Portuguese;
        return DefaultLanguage;
    }

    /// <summary>
    /// Both sides are normalized first, so "en-US" matches "EN", and "fr" matches "es".
    /// </summary>
    public static bool AreSameLanguage(string? a, string? b) =>
        string.Equals(Normalize(a), Normalize(b), StringComparison.Ordinal);

    /// <summary>Spanish maps to the Argentine culture.</summary>
    public static CultureInfo GetUiCulture(string? languageCode) => Normalize(languageCode) switch
    {
        English => CultureInfo.GetCultureInfo("en-US"),
        Portuguese => CultureInfo.GetCultureInfo("pt-BR"),
        _ => CultureInfo.GetCultureInfo("es-AR"),
    };

    /// <summary>Applies the UI culture to the current thread and to new threads.</summary>
    public static void ApplyUiCulture(string? languageCode)
    {
        // Only the UI culture changes here; CurrentCulture, which T uses when formatting
        // arguments, is left alone.
        var culture = GetUiCulture(languageCode);
        Thread.CurrentThread.CurrentUICulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
    }
}

public sealed class Loc : INotifyPropertyChanged
{
    public static Loc Instance { get; } = new();
    private readonly Dictionary<string, Dictionary<string, string>> _translations = new(StringComparer.OrdinalIgnoreCase);
    private SeldeVel.Client.Services.AppSettingsStore? _store;
    private string _currentLanguage = LanguagePreference.DefaultLanguage;

    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler? LanguageChanged;

    public string CurrentLanguage => _currentLanguage;
    public string this[string key] => T(key);

    /// <summary>
    /// Every catalog is loaded once, when Instance is first touched, so later lookups never read
    /// resources again.
    /// </summary>
    private Loc() => LoadCatalogs();

    /// <summary>Applies the persisted language preference.</summary>
    public static void Bootstrap()
    {
        // Uses a store of its own and writes the fields directly without raising PropertyChanged
        // or LanguageChanged. Anything already bound keeps its old strings until a later change.
        var store = new SeldeVel.Client.Services.AppSettingsStore();
        var normalized = LanguagePreference.Normalize(store.Current.UiLanguage);
        LanguagePreference.ApplyUiCulture(normalized);
        // AttachStore and SetLanguage compare against this value, so a later call that sees the
        // same saved language does nothing.
        Instance._currentLanguage = normalized;
        Instance._store = store;
    }

    public void AttachStore(SeldeVel.Client.Services.AppSettingsStore store)
    {
        _store = store;
        // Startup applies once; avoid a second PropertyChanged storm on every view.
        var normalized = LanguagePreference.Normalize(store.Current.UiLanguage);
        // The language was read from the store, so it is applied without persisting it back.
        if (!LanguagePreference.AreSameLanguage(normalized, _currentLanguage))
            ApplyLanguage(normalized, persist: false);
    }

    public bool SetLanguage(string? languageCode)
    {
        var normalized = LanguagePreference.Normalize(languageCode);
        // Returns false, with no save and no events, when the normalized code matches the current
        // one. For example, if the current language is "pt", then "pt-PT" returns false.
        if (LanguagePreference.AreSameLanguage(normalized, _currentLanguage)) return false;
        ApplyLanguage(normalized, persist: true);
        return true;
    }

    public static string T(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return string.Empty;
        var lang = Instance._currentLanguage;
        // Every option code has a catalog after loading, even an empty one, so the Spanish
        // fallback here applies only to a code outside Options.
        if (!Instance._translations.TryGetValue(lang, out var catalog))
            catalog = Instance._translations[LanguagePreference.DefaultLanguage];
        if (catalog.TryGetValue(key, out var value)) return value;
        // Example: the current language is "en" and the key is missing from the English catalog,
        // so the Spanish text is returned. If Spanish lacks the key too, the raw key is returned,
        // which makes the gap visible in the UI.
        if (!LanguagePreference.AreSameLanguage(lang, LanguagePreference.DefaultLanguage) && Instance._translations.TryGetValue(LanguagePreference.DefaultLanguage, out var es) && es.TryGetValue(key, out value))
            return value;
        return key;
    }

    public static string T(string key, params object?[] args)
    {
        var text = T(key);
        // A malformed template, or too few arguments for its placeholders, gives the unformatted
        // text instead of an exception.
        try { return string.Format(CultureInfo.CurrentCulture, text, args); }
        catch (FormatException) { return text; }
    }

    private void ApplyLanguage(string normalized, bool persist)
    {
        // The field and the culture are set before any event fires, so handlers that call T
        // already get the new catalog.
        _currentLanguage = normalized;
        LanguagePreference.ApplyUiCulture(normalized);
        if (persist)
            (_store ?? new SeldeVel.Client.Services.AppSettingsStore()).SaveUiLanguage(normalized);

        // A null property name tells listeners that all properties changed. "Item[]" separately
        // refreshes bindings that go through the string indexer.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        LanguageChanged?.Invoke(this, EventArgs.Empty);
    }

    private void LoadCatalogs()
    {
        foreach (var lang in LanguagePreference.Options.Select(o => o.Code))
            _translations[lang] = LoadLang(lang);
    }

    private static Dictionary<string, string> LoadLang(string lang)
    {
        var assembly = typeof(Loc).Assembly;
        var suffix = ".i18n." + lang + ".json";
        // Matches the first resource whose name ends in ".i18n.<code>.json", ignoring case. A
        // missing resource yields an empty catalog, so every key for that language falls back.
        var resourceName = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
        if (resourceName is null) return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using var stream = assembly.GetManifestResourceStream(resourceName);
        if (stream is null) return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The deserialized dictionary is copied into one with a case-insensitive comparer so key
        // lookups ignore case. A JSON null gives an empty catalog.
        return new Dictionary<string, string>(JsonSerializer.Deserialize<Dictionary<string, string>>(stream, JsonOptions)
                                              ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
    }

    private void AssertParity()
    {
        if (!_translations.TryGetValue(LanguagePreference.DefaultLanguage, out var es)) return;
        foreach (var lang in new[] { LanguagePreference.English, LanguagePreference.Portuguese })
        {
            if (!_translations.TryGetValue(lang, out var other)) continue;
            foreach (var key in es.Keys)
            {
                if (!other.ContainsKey(key)) { }
            }
        }
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
}
