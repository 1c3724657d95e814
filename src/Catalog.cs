/*
 * Reads the background library's manifest.json from the content folder once per process and caches
 * the result. The entries are plain data objects with a text match used for filtering. A failed
 * read or parse is logged and replaced by an empty manifest, which is cached too, so later calls
 * never retry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelveRix.Screensaver;

/// <summary>One entry from the library manifest: a background the player can show.</summary>
internal sealed class BackgroundEntry
{
    /// <summary>URL-safe slug, which is also the folder name under <c>_pool/</c>.</summary>
    public string Slug { get; set; } = "";

    public string Title { get; set; } = "";
    public string Pattern { get; set; } = "";
    public string Tech { get; set; } = "";
    public string TechLabel { get; set; } = "";
    public string Weight { get; set; } = "";
    public string Palette { get; set; } = "";
    public List<string> Tags { get; set; } = new();

    public override string ToString()
    {
        return $"{Title}  ·  {TechLabel}  ·  {Weight}";
    }

    /// <summary>
    /// An empty needle matches every entry. Otherwise it does a case-insensitive substring search
    /// over title, pattern, palette, slug and each tag, so "blu" matches a palette of "Blue".
    /// </summary>
    internal bool Matches(string needle)
    {
        return needle.Length == 0
            || Title.Contains(needle, StringComparison.OrdinalIgnoreCase)
            || Pattern.Contains(needle, StringComparison.OrdinalIgnoreCase)
            || Palette.Contains(needle, StringComparison.OrdinalIgnoreCase)
            || Slug.Contains(needle, StringComparison.OrdinalIgnoreCase)
            || Tags.Any(t => t.Contains(needle, StringComparison.OrdinalIgnoreCase));
    }
}

internal sealed class Manifest
{
    public string Revision { get; set; } = "";
    public int Count { get; set; }
    public List<BackgroundEntry> Backgrounds { get; set; } = new();
}

internal static class Catalog
{
    /// <summary>
    /// Holds the first Load result, real or fallback, for the rest of the process.
    /// </summary>
    private static Manifest? _cached;

    internal static Manifest Load()
    {
        if (_cached != null)
        {
            return _cached;
        }

        try
        {
            var raw = File.ReadAllText(Path.Combine(Host.ContentDir, "manifest.json"));
            // JSON names match regardless of case, and Count may arrive quoted, such as "12".
            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                NumberHandling = JsonNumberHandling.AllowReadingFromString,
            };
            // A JSON literal null deserializes to null, so it becomes an empty manifest instead.
            _cached = JsonSerializer.Deserialize<Manifest>(raw, options) ?? new Manifest();
        }
        catch (Exception ex)
        {
            Host.Log("manifest load failed: " + ex.Message);
            _cached = new Manifest();
        }

        return _cached;
    }
}
