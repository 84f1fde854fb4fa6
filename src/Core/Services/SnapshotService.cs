namespace Raven.Core.Services;

public class SnapshotService : IDisposable
{
    private readonly string _snapshotDirectory;
    /// <summary>
    /// Age ordering for cleanup comes only from this map. Files on disk that are not listed here
    /// are neither counted toward the limit nor pruned by it.
    /// </summary>
    private readonly Dictionary<string, DateTime> _snapshotTimestamps = new();
    private const int MaxSnapshotsToKeep = 20;
    private const long MaxSnapshotSizeBytes = 40L * 1024 * 1024; // 40MB
    private const long MaxTotalSnapshotSizeBytes = 400L * 1024 * 1024; // 400MB total

    public SnapshotService()
    {
        _snapshotDirectory = Path.Combine(Path.GetTempPath(), "RavenDocumentSnapshots");
        // The folder sits under the system temp path and is shared by every instance. Snapshots
        // left from earlier sessions are reloaded below.
        Directory.CreateDirectory(_snapshotDirectory);

        // Load existing snapshot timestamps
        LoadExistingSnapshots();
    }

    /// <summary>
    /// Load timestamps for existing snapshot files
    /// </summary>
    private void LoadExistingSnapshots()
    {
        var snapshotFiles = Directory.GetFiles(_snapshotDirectory);
        foreach (var filePath in snapshotFiles)
        {
            var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(filePath);
            // Only files named by a GUID are tracked. The extension is not checked at load time,
            // so any GUID-named file in the folder counts toward the 20-file limit.
            if (Guid.TryParse(fileNameWithoutExtension, out _))
            {
                _snapshotTimestamps[fileNameWithoutExtension] = File.GetCreationTimeUtc(filePath);
            }
        }

        // Clean up old snapshots immediately
        CleanupOldSnapshots();
    }

    public string StoreSnapshot(byte[] data)
    {
        if (data == null || data.Length == 0)
            throw new ArgumentException("Snapshot data cannot be null or empty.", nameof(data));

        // Validate snapshot size
        if (data.Length > MaxSnapshotSizeBytes)
            throw new ArgumentException($"Snapshot data too large ({data.Length:N0} bytes). Max allowed: {MaxSnapshotSizeBytes:N0} bytes. Skipping to prevent crashes.", nameof(data));

        // Check total snapshot storage
        var currentTotalSize = GetTotalSnapshotSize();
        // The oldest tracked snapshots make room first, as they do for the count limit.
        foreach (var oldest in _snapshotTimestamps.OrderBy(kvp => kvp.Value).Select(kvp => kvp.Key).ToList())
        {
            if (currentTotalSize + data.Length <= MaxTotalSnapshotSizeBytes)
                break;
            if (DeleteSnapshot(oldest))
                currentTotalSize = GetTotalSnapshotSize();
        }
        // The total counts every .snapshot file in the folder, including untracked ones. When the
        // folder cannot be read, the total is treated as 0 and the limit is not enforced.
        if (currentTotalSize + data.Length > MaxTotalSnapshotSizeBytes)
            throw new InvalidOperationException($"Total snapshot storage would exceed limit ({currentTotalSize + data.Length:N0} bytes). Max allowed: {MaxTotalSnapshotSizeBytes:N0} bytes. Clean up old snapshots first.");

        var fileId = Guid.NewGuid().ToString();
        var filePath = Path.Combine(_snapshotDirectory, $"{fileId}.snapshot");

        try
        {
            File.WriteAllBytes(filePath, data);
            _snapshotTimestamps[fileId] = DateTime.UtcNow;

            // Clean up old snapshots after storing new one
            CleanupOldSnapshots();

            return fileId;
        }
        catch (IOException)
        {
            // Clean up partial file on error
            if (File.Exists(filePath))
            {
                try
                {
                    File.Delete(filePath);
                }
                catch { }
            }

            throw;
        }
    }

    public byte[] RestoreSnapshot(string fileId)
    {
        if (string.IsNullOrWhiteSpace(fileId))
            throw new ArgumentException("File ID cannot be null or whitespace.", nameof(fileId));

        var filePath = Path.Combine(_snapshotDirectory, $"{fileId}.snapshot");

        // A missing snapshot returns null and does not throw.
        if (!File.Exists(filePath))
            return null;

        // Validate file size before reading
        var fileInfo = new FileInfo(filePath);
        // The same 40 MB cap as on store also rejects files that grew, or were placed here,
        // outside StoreSnapshot.
        if (fileInfo.Length > MaxSnapshotSizeBytes)
            throw new InvalidOperationException($"Snapshot file too large ({fileInfo.Length:N0} bytes). Max allowed: {MaxSnapshotSizeBytes:N0} bytes. Skipping to prevent crashes.");

        try
        {
            var data = File.ReadAllBytes(filePath);
            return data;
        }
        catch (IOException)
        {
            // Re-throw IO exceptions
            throw;
        }
    }

    public bool DeleteSnapshot(string fileId)
    {
        if (string.IsNullOrWhiteSpace(fileId))
            return false;

        var filePath = Path.Combine(_snapshotDirectory, $"{fileId}.snapshot");

        if (!File.Exists(filePath))
            return false;

        try
        {
            File.Delete(filePath);
            _snapshotTimestamps.Remove(fileId);
            return true;
        }
        catch (IOException)
        {
            // Only IOException is turned into false; other exceptions, such as access denied,
            // still propagate.
            return false;
        }
    }

    /// <summary>
    /// Clean up old snapshots to prevent storage bloat
    /// </summary>
    private void CleanupOldSnapshots()
    {
        // For example, with 23 tracked entries the 3 oldest are deleted. A failed delete leaves
        // its entry in place, so it is tried again on the next cleanup.
        if (_snapshotTimestamps.Count <= MaxSnapshotsToKeep)
            return;

        // Sort by timestamp and keep only the most recent
        var oldestSnapshots = _snapshotTimestamps
            .OrderBy(kvp => kvp.Value)
            .Take(_snapshotTimestamps.Count - MaxSnapshotsToKeep)
            .ToList();

        foreach (var snapshot in oldestSnapshots)
        {
            DeleteSnapshot(snapshot.Key);
        }
    }

    /// <summary>
    /// Get total size of all snapshot files
    /// </summary>
    private long GetTotalSnapshotSize()
    {
        long totalSize = 0;
        try
        {
            var snapshotFiles = Directory.GetFiles(_snapshotDirectory, "*.snapshot");
            foreach (var file in snapshotFiles)
            {
                var info = new FileInfo(file);
                totalSize += info.Length;
            }
        }
        catch (Exception)
        {
            // If we can't read the directory, assume 0
        }
        return totalSize;
    }

    /// <summary>
    /// Dispose method to clean up resources
    /// </summary>
    public void Dispose()
    {
        // Don't clean up snapshots on dispose - they should persist across plugin sessions
    }

    /// <summary>
    /// Forces cleanup of ALL snapshots regardless of count - use with caution
    /// </summary>
    public void ClearAllSnapshots()
    {
        foreach (var fileId in _snapshotTimestamps.Keys.ToList())
        {
            DeleteSnapshot(fileId);
        }

        _snapshotTimestamps.Clear();

        // Recreate the snapshot directory empty
        try
        {
            // Deleting and recreating the folder also removes files the map never tracked. If the
            // recreate fails after the delete, later writes fail until the service is constructed
            // again.
            if (Directory.Exists(_snapshotDirectory))
            {
                Directory.Delete(_snapshotDirectory, true);
                Directory.CreateDirectory(_snapshotDirectory);
            }
        }
        catch (IOException)
        {
            // Ignore cleanup errors
        }
    }
}
