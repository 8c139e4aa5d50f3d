namespace LocalImageTool.Core.Licensing;

/// <summary>
/// The edition is fixed when the program is built; MainForm shows its name as the edition label.
/// </summary>
public enum ProductEdition
{
    Free,
    Standard,
    Pro
}

public enum LicenseKind
{
    Shared = 1,
    Purchaser = 2
}

public sealed record EditionCapabilities(
    bool SupportsPhotoNaming,
    bool SupportsAdvancedNaming,
    bool SupportsRecursiveFolders,
    bool SupportsMultipleJobQueue,
    bool SupportsCsvReports,
    bool SupportsPresetSaving,
    bool SupportsPerformanceOptimization);

public static class EditionPolicy
{
    /// <summary>
    /// Every edition names photos; folder processing, presets, CSV reports, parallel processing and
    /// custom naming patterns are Pro only.
    /// </summary>
    public static EditionCapabilities GetCapabilities(ProductEdition edition)
    {
        var pro = edition == ProductEdition.Pro;
        return new EditionCapabilities(true, pro, pro, pro, pro, pro, pro);
    }
}
