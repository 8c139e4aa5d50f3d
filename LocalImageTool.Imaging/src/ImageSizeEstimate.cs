/*
 * Immutable record holding one image's estimated output size, chosen quality, target-size check
 * and any error.
 */
namespace LocalImageTool.Imaging;

public sealed record ImageSizeEstimate(
    string SourcePath,
    bool Succeeded,
    long? EstimatedBytes,
    int? EffectiveQuality,
    bool QualityProtectionApplied,
    long? TargetBytes,
    bool TargetCapacityMet,
    string? ErrorMessage);
