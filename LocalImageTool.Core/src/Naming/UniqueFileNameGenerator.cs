namespace LocalImageTool.Core.Naming;

/// <summary>
/// Hands out file names that are neither among the existing names nor handed out before, ignoring
/// case: "a.jpg", then "a (2).jpg", "a (3).jpg"…; the stem is shortened to fit the length limit.
/// </summary>
public sealed class UniqueFileNameGenerator
{
    private readonly HashSet<string> _usedNames;
    private readonly int _maximumFileNameLength;

    public UniqueFileNameGenerator()
        : this([], 255)
    {
    }

    public UniqueFileNameGenerator(IEnumerable<string> existingNames, int maximumFileNameLength)
    {
        ArgumentNullException.ThrowIfNull(existingNames);
        if (maximumFileNameLength < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumFileNameLength));
        }
        _usedNames = new HashSet<string>(existingNames, StringComparer.OrdinalIgnoreCase);
        _maximumFileNameLength = maximumFileNameLength;
    }

    public string Generate(string fileName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        var extension = Path.GetExtension(fileName);
        var stem = Path.GetFileNameWithoutExtension(fileName);
        for (var number = 1; ; number++)
        {
            var suffix = number == 1 ? string.Empty : $" ({number})";
            var candidate = Fit(stem, suffix + extension);
            if (_usedNames.Add(candidate))
            {
                return candidate;
            }
        }
    }

    private string Fit(string stem, string ending)
    {
        var room = _maximumFileNameLength - ending.Length;
        if (room < 1)
        {
            throw new PathTooLongException("ファイル名を保存先の長さ制限に収められません。");
        }
        if (stem.Length > room)
        {
            // A surrogate pair is never split.
            stem = stem.Substring(0, char.IsHighSurrogate(stem[room - 1]) ? room - 1 : room).TrimEnd(' ', '.');
        }
        return stem + ending;
    }
}
