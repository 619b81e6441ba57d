// Stand-in for the localization companion mod's API: per-mod text tables loaded from JSON and
// looked up in the game's current language.
using Shared.Text;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace RomesteadLocalizationAPI.Api;

public static class RomesteadLocalization
{
    private static readonly Dictionary<string, RomesteadLocalizer> Localizers = new();

    public static RomesteadLocalizer For(string id)
    {
        if (!Localizers.TryGetValue(id, out var localizer))
            Localizers[id] = localizer = new RomesteadLocalizer();
        return localizer;
    }
}

public sealed class RomesteadLocalizer
{
    private const string FallbackLocale = "en";
    private readonly Dictionary<string, Dictionary<string, string>> _textsByLocale = new();

    public string CurrentLocale => LocalizationManager.CurrentLocale;

    /// <summary>
    /// Reads { "&lt;locale&gt;": { "&lt;key&gt;": "&lt;text&gt;" } } and adds it to the texts already
    /// registered, replacing keys that repeat.
    /// </summary>
    public void RegisterJson(string path)
    {
        var locales = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(path))!;
        foreach (var (locale, texts) in locales)
        {
            if (!_textsByLocale.TryGetValue(locale, out var known))
                _textsByLocale[locale] = known = new Dictionary<string, string>();
            foreach (var (key, text) in texts)
                known[key] = text;
        }
    }

    public string Text(string key)
        => Lookup(CurrentLocale, key) ?? Lookup(FallbackLocale, key) ?? key;

    private string? Lookup(string locale, string key)
        => _textsByLocale.TryGetValue(locale, out var texts) && texts.TryGetValue(key, out var text) ? text : null;
}
