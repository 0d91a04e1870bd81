/*
 * Keeps a fixed table of seven AppProfile regions built from resolved strings, and sorts
 * ServerProfile objects into built-in or custom by an id prefix. FindRegion scans the table for an
 * exact, case-sensitive Id match and returns null for an empty or unknown id. IsCustom is just the
 * negation of IsBuiltIn, so a null profile, or one whose id is null or empty, counts as custom.
 */
using System;

public static class RegionCatalog
{
    public static readonly AppProfile[] Regions = new AppProfile[]
    {
        new AppProfile(StringDecoder2.ResolveString(1901982763), StringDecoder2.ResolveString(1901982783)),
        new AppProfile(StringDecoder2.ResolveString(1901982798), StringDecoder2.ResolveString(1901982800)),
        new AppProfile(StringDecoder2.ResolveString(1901982822), StringDecoder2.ResolveString(1901983113)),
        new AppProfile(StringDecoder2.ResolveString(1901983128), StringDecoder2.ResolveString(1901983139)),
        new AppProfile(StringDecoder2.ResolveString(1901983153), StringDecoder2.ResolveString(1901983181)),
        new AppProfile(StringDecoder2.ResolveString(1901983197), StringDecoder2.ResolveString(1901983209)),
        new AppProfile(StringDecoder2.ResolveString(1901983225), StringDecoder2.ResolveString(1901982987))
    };

    public static bool IsBuiltIn(ServerProfile p1)
    {
        // Uses ordinal comparison, so the prefix must match byte for byte, with case and culture
        // ignored. Profiles built by the two-argument constructors have a null id and are never
        // built-in.
        return p1 != null && !string.IsNullOrEmpty(p1.id) && p1.id.StartsWith(StringDecoder2.ResolveString(1901982964), StringComparison.Ordinal);
    }

    public static bool IsCustom(ServerProfile p1)
    {
        return !IsBuiltIn(p1);
    }

    public static AppProfile FindRegion(string p1)
    {
        if (string.IsNullOrEmpty(p1))
        {
            return null;
        }

        foreach (AppProfile region in Regions)
        {
            // Returns the first region whose Id equals p1 exactly.
            if (region.Id == p1)
            {
                return region;
            }
        }
        return null;
    }
}
