/*
 * Keeps a per-user daily usage state in a file under the local application data folder, as JSON
 * encrypted with Windows DPAPI for the current user and a fixed entropy value. Load falls back to
 * an empty state for the given day when the file is missing, unreadable, undecryptable or
 * unparsable. Save writes to a temporary file and then moves it over the target.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LocalImageTool.Core.Processing;
using LocalImageTool.Core.Usage;

namespace LocalImageTool.WinForms;

internal sealed class DpapiDailyUsageStore : IDailyUsageStore
{
    /// <summary>
    /// Protect and Unprotect must use the same entropy. Changing this string makes existing files
    /// fail to decrypt, and Load then resets to empty.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("LocalImageTool.DailyUsage.v1");
    private readonly string _statePath;

    public DpapiDailyUsageStore(string? localAppData = null)
    {
        var root = localAppData ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        _statePath = Path.Combine(root, "LocalImageTool", "daily-usage.dat");
    }

    public DailyUsageState Load(DateOnly today)
    {
        try
        {
            if (!File.Exists(_statePath))
            {
                return Empty(today);
            }

            var protectedBytes = File.ReadAllBytes(_statePath);
            var bytes = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
            // A JSON literal null deserializes to null and also yields an empty state. The stored
            // date is not compared with today here.
            return JsonSerializer.Deserialize<DailyUsageState>(bytes) ?? Empty(today);
        }
        catch (CryptographicException)
        {
            return Empty(today);
        }
        catch (JsonException)
        {
            return Empty(today);
        }
        catch (IOException)
        {
            return Empty(today);
        }
        catch (UnauthorizedAccessException)
        {
            return Empty(today);
        }
    }

    public void Save(DailyUsageState state)
    {
        var directory = Path.GetDirectoryName(_statePath)!;
        Directory.CreateDirectory(directory);
        var temporaryPath = Path.Combine(directory, $"daily-usage-{Guid.NewGuid():N}.tmp");
        try
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(state);
            var protectedBytes = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(temporaryPath, protectedBytes);
            // The target is replaced only after the whole encrypted file has been written.
            File.Move(temporaryPath, _statePath, overwrite: true);
        }
        finally
        {
            // After a successful move there is no temporary file left. On failure this removes the
            // leftover, and the exception still propagates.
            SafeOutputFile.DeleteIfExists(temporaryPath);
        }
    }

    private static DailyUsageState Empty(DateOnly today) => new(today, 0, 0);
}
