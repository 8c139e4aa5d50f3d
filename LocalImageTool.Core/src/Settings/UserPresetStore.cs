/*
 * Keeps named processing presets as one JSON array in a single file, under local app data or a
 * given root. Save and Delete each load the whole list, change it in memory and hand it to Write,
 * which replaces the file through a temporary file. Preset names match ignoring case.
 */
using System.Text.Json;
using LocalImageTool.Core.Naming;
using LocalImageTool.Core.Processing;

namespace LocalImageTool.Core.Settings;

/// <summary>
/// The serializer options carry no enum converter, so these values are stored as numbers, and
/// reordering or inserting members changes what existing files mean.
/// </summary>
public enum PresetCapacityMode
{
    FixedQuality,
    FileTarget,
    SourceRatio,
    BatchTotal
}

/// <summary>
/// Property names become the JSON keys as written, since no naming policy is set.
/// </summary>
public sealed record SavedProcessingPreset(
    string Name,
    ImageOutputFormat OutputFormat,
    int Quality,
    ImageResizeOptions? Resize,
    ImageMetadataRemoval MetadataRemoval,
    PresetCapacityMode CapacityMode,
    decimal CapacityValue,
    bool QualityProtection,
    bool PhotoNamingEnabled,
    PhotoNamingOptions? PhotoNaming);

/// <summary>
/// Saved presets, kept as JSON in LocalImageTool\presets.json under local app data.
/// </summary>
public sealed class UserPresetStore
{
    private const int MaximumNameLength = 50;
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _path;

    /// <summary>
    /// A null, empty or blank root falls back to the user's local application data folder.
    /// </summary>
    public UserPresetStore(string? localAppData = null)
    {
        var root = string.IsNullOrWhiteSpace(localAppData)
            ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
            : localAppData!;
        _path = Path.Combine(root, "LocalImageTool", "presets.json");
    }

    /// <summary>
    /// A missing file gives an empty list, and so does a file holding JSON null; malformed JSON
    /// makes the deserializer throw.
    /// </summary>
    public IReadOnlyList<SavedProcessingPreset> Load()
        => File.Exists(_path)
            ? JsonSerializer.Deserialize<List<SavedProcessingPreset>>(File.ReadAllText(_path), JsonOptions) ?? []
            : [];

    /// <summary>
    /// A preset with the same name, ignoring case, is replaced.
    /// </summary>
    public void Save(SavedProcessingPreset preset)
    {
        ArgumentNullException.ThrowIfNull(preset);
        if (string.IsNullOrWhiteSpace(preset.Name))
        {
            throw new ArgumentException("プリセット名を入力してください。");
        }
        if (preset.Name.Length > MaximumNameLength)
        {
            throw new ArgumentException($"プリセット名は{MaximumNameLength}文字以内で入力してください。");
        }
        // Removing the old entry and then appending puts a replaced preset at the end of the list,
        // so saving "web" over "Web" leaves just "web".
        var presets = Load().Where(item => !IsSameName(item, preset.Name)).ToList();
        presets.Add(preset);
        Write(presets);
    }

    public bool Delete(string name)
    {
        var presets = Load().ToList();
        if (presets.RemoveAll(item => IsSameName(item, name)) == 0)
        {
            return false;
        }
        Write(presets);
        return true;
    }

    private static bool IsSameName(SavedProcessingPreset preset, string name)
        => string.Equals(preset.Name, name.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Written to a temporary file first and moved over the old one, so a crash never leaves a
    /// half-written file.
    /// </summary>
    private void Write(IReadOnlyList<SavedProcessingPreset> presets)
    {
        var directory = Path.GetDirectoryName(_path)!;
        Directory.CreateDirectory(directory);
        var temporaryPath = SafeOutputFile.CreateTemporaryPath(directory);
        try
        {
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(presets, JsonOptions));
            File.Move(temporaryPath, _path, overwrite: true);
        }
        finally
        {
            SafeOutputFile.DeleteIfExists(temporaryPath);
        }
    }
}
