using System;
using System.Linq;
using System.Windows.Media;

/// <summary>Country display names and badges, from ServerListForm's country table.</summary>
internal static class CountryNames
{
    /// <summary>The table's keys, matched without regard to case, in the table's order.</summary>
    internal static int IndexOf(string country)
    {
        string key = (country ?? string.Empty).Trim();
        return ServerListForm.countryNames.Keys.ToList().FindIndex(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The table's name for the lower-case country key, or the key itself.</summary>
    public static string GetDisplayName(string country)
    {
        int index = IndexOf(country);
        string name = index >= 0 ? ServerListForm.countryNames.Values.ElementAt(index) : null;
        return !string.IsNullOrEmpty(name) ? name : (country ?? string.Empty).Trim().ToLowerInvariant();
    }

    /// <summary>The text shown where a country has no flag image: its code in capitals.</summary>
    public static string GetBadge(string country)
    {
        return (country ?? string.Empty).Trim().ToUpperInvariant();
    }
}

/// <summary>The order of country groups: the table's order, then countries it lacks, then none.</summary>
internal static class CountryRanker
{
    public static int GetRank(string country)
    {
        if (string.IsNullOrWhiteSpace(country))
        {
            return int.MaxValue;
        }
        int index = CountryNames.IndexOf(country);
        return index >= 0 ? index : ServerListForm.countryNames.Count;
    }
}

/// <summary>Country flags for the WPF views, from the same images ServerListForm shows.</summary>
internal static class CountryFlags
{
    /// <summary>The flag of the lower-case country key, or null when there is no image for it.</summary>
    public static ImageSource GetFlag(string country)
    {
        string key = (country ?? string.Empty).Trim().ToLowerInvariant();
        return key.Length == 0 ? null : ImageLoader.GetImageFromResource("manufacture_" + key);
    }
}
