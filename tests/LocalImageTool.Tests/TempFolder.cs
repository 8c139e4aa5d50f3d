/*
 * Creates a uniquely named folder under the system temp path, lets a test write files of a given
 * size into it, and deletes the whole tree on dispose.
 */
namespace LocalImageTool.Tests;

/// <summary>
/// A folder of its own for one test, deleted afterwards.
/// </summary>
internal sealed class TempFolder : IDisposable
{
    public TempFolder()
    {
        // The "N" format gives 32 hex digits without dashes, so parallel tests never share a
        // folder.
        Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "lit-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path);
    }

    public string Path { get; }

    /// <summary>
    /// Creates any missing subfolders and fills the file with bytes counting up from 0, wrapping
    /// after 255 through the byte cast.
    /// </summary>
    public string File(string relativePath, int length = 100)
    {
        var path = System.IO.Path.Combine(Path, relativePath);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllBytes(path, Enumerable.Range(0, length).Select(value => (byte)value).ToArray());
        return path;
    }

    public void Dispose()
    {
        try
        {
            // A file still held open would make the delete throw an IOException; ignoring it keeps
            // cleanup from failing a test that otherwise passed.
            Directory.Delete(Path, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}
