/*
 * Immutable record of one suit's settings: all ten fields are readonly and are set only by the
 * constructor.
 */
using System;

namespace LGUEmotes;

/// <summary>
/// Declarative description of a suit: store entry, config keys, asset bundle and body replacement.
/// </summary>
internal sealed class SuitDefinition
{
    internal readonly string StoreName;
    internal readonly string ConfigSection;
    internal readonly string EnableKey;
    internal readonly string EnableDescription;
    internal readonly string PriceDescription;
    internal readonly int DefaultPrice;
    internal readonly string BundleFilename;
    internal readonly string PrefabName;
    internal readonly string RackMaterialName;
    /// <summary>
    /// Holds a System.Type rather than an instance of the body replacement.
    /// </summary>
    internal readonly Type BodyReplacement;

    /// <summary>
    /// Arguments map by position to the fields in the same order, and eight of them are strings, so
    /// swapping two of those still compiles.
    /// </summary>
    internal SuitDefinition(
        string storeName,
        string configSection,
        string enableKey,
        string enableDescription,
        string priceDescription,
        int defaultPrice,
        string bundleFilename,
        string prefabName,
        string rackMaterialName,
        Type bodyReplacement)
    {
        // Values are stored exactly as passed, with no checks for null strings or a null type.
        StoreName = storeName;
        ConfigSection = configSection;
        EnableKey = enableKey;
        EnableDescription = enableDescription;
        PriceDescription = priceDescription;
        DefaultPrice = defaultPrice;
        BundleFilename = bundleFilename;
        PrefabName = prefabName;
        RackMaterialName = rackMaterialName;
        BodyReplacement = bodyReplacement;
    }
}
