using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.Kernel;

namespace Raven.Core.Services
{
    /// <summary>
    /// Service for loading GHX files into Grasshopper documents
    /// </summary>
    public class GhxLoaderService
    {
        /// <summary>
        /// Static, so every instance of the service shares one set of upload sessions, keyed by
        /// upload id.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ChunkedUpload> _activeUploads = new();

        /// <summary>
        /// 12 * 1024 * 1024 = 12,582,912 bytes. The string overload also applies this limit to the
        /// UTF-8 size of its text.
        /// </summary>
        private const int MaxGhxFileSizeBytes = 12 * 1024 * 1024;
        private const int MaxDocumentObjectCount = 5000;
        private const int MaxChunkedUploadSizeBytes = 12 * 1024 * 1024;
        private const int MaxChunkCount = 2000;

        /// <summary>
        /// Load a GHX file into a Grasshopper document
        /// </summary>
        /// <param name="doc">Target document</param>
        /// <param name="ghxData">GHX file data as byte array</param>
        /// <param name="clearCanvas">Whether to clear the canvas before loading</param>
        /// <returns>True if successful, false otherwise</returns>
        public bool LoadGhxIntoDocument(GH_Document doc, byte[] ghxData, bool clearCanvas = true)
        {
            if (doc == null)
            {
                Log.Error("[GhxLoaderService] Document cannot be null.");
                return false;
            }

            if (ghxData == null || ghxData.Length == 0)
            {
                Log.Error("[GhxLoaderService] GHX data cannot be null or empty.");
                return false;
            }

            if (ghxData.Length > MaxGhxFileSizeBytes)
            {
                Log.Error(
                    $"[GhxLoaderService] GHX file too large ({ghxData.Length:N0} bytes). Max allowed: {MaxGhxFileSizeBytes:N0} bytes. Skipping to prevent crashes.");
                return false;
            }

            // This counts the objects already in the document before any clearing, so a full
            // canvas is refused even when clearCanvas would have emptied it.
            if (doc.Objects.Count > MaxDocumentObjectCount)
            {
                Log.Error(
                    $"[GhxLoaderService] Document has too many objects ({doc.Objects.Count:N0}). Max allowed: {MaxDocumentObjectCount:N0}. Skipping to prevent blocking.");
                return false;
            }

            try
            {
                // Create archive from byte array
                var archive = new GH_Archive();
                if (!archive.Deserialize_Binary(ghxData))
                {
                    Log.Error("[GhxLoaderService] Failed to deserialize GHX data.");
                    return false;
                }

                // The document is disabled while objects are removed and added, and its previous
                // state is restored in the finally block, even on the early return when extraction
                // fails.
                bool docEnabled = doc.Enabled;
                doc.Enabled = false;

                try
                {
                    // Clear canvas if requested
                    if (clearCanvas)
                    {
                        // ToList takes a snapshot, because removing objects while enumerating
                        // doc.Objects directly would change the collection during the loop.
                        foreach (var obj in doc.Objects.ToList())
                        {
                            doc.RemoveObject(obj, false);
                        }
                    }

                    // The canvas has already been cleared at this point, so a failed extraction
                    // leaves the document empty instead of restoring the old objects.
                    if (!archive.ExtractObject(doc, "Definition"))
                    {
                        Log.Error("[GhxLoaderService] Failed to extract document definition from archive.");
                        return false;
                    }

                    Log.Debug("[GhxLoaderService] Successfully loaded GHX file into document.");
                    return true;
                }
                finally
                {
                    doc.Enabled = docEnabled;
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged and false is returned, so callers never see the
                // exception itself.
                Log.Error("[GhxLoaderService] Error loading GHX file: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Load a GHX file into a Grasshopper document from an XML string or a base64-encoded string
        /// </summary>
        /// <param name="doc">Target document</param>
        /// <param name="data">GHX file data as XML string or base64 string (will be decoded)</param>
        /// <param name="clearCanvas">Whether to clear the canvas before loading</param>
        /// <returns>True if successful, false otherwise</returns>
        public bool LoadGhxIntoDocument(GH_Document doc, string data, bool clearCanvas = true)
        {
            if (string.IsNullOrWhiteSpace(data))
            {
                Log.Error("[GhxLoaderService] Data cannot be null or empty.");
                return false;
            }

            // The limit is measured in UTF-8 bytes, not characters. Base64 text that passes it
            // decodes to about three quarters of its size, so 12 MiB of base64 gives about 9 MiB
            // of binary, which is also within the binary overload's limit.
            var dataBytesSize = System.Text.Encoding.UTF8.GetByteCount(data);
            if (dataBytesSize > MaxGhxFileSizeBytes)
            {
                Log.Error(
                    $"[GhxLoaderService] Data string too large ({dataBytesSize:N0} bytes). Max allowed: {MaxGhxFileSizeBytes:N0} bytes. Skipping to prevent crashes.");
                return false;
            }

            try
            {
                // Check for both XML (.ghx) and binary (.gh) formats
                string trimmed = data.TrimStart();
                
                // GHX format (XML) starts with "<?xml" or "<Archive"
                if (trimmed.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase) ||
                    trimmed.StartsWith("<Archive", StringComparison.OrdinalIgnoreCase))
                {
                    Log.Debug("[GhxLoaderService] Detected XML format (.ghx), deserializing from XML.");
                    return LoadGhxFromXmlString(doc, data, clearCanvas);
                }
                else
                {
                    // Assume binary format (.gh) - base64 encoded
                    Log.Debug("[GhxLoaderService] Detected base64 data, decoding as binary (.gh).");
                    // Any text that does not start like XML is treated as base64. Text that is
                    // neither throws FormatException, which is caught below. Exceptions from the
                    // binary load are handled inside that overload.
                    byte[] ghxData = System.Convert.FromBase64String(data);
                    return LoadGhxIntoDocument(doc, ghxData, clearCanvas);
                }
            }
            catch (FormatException ex)
            {
                Log.Error("[GhxLoaderService] Invalid data format: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Load a GHX file into a Grasshopper document from an XML string (GHX format)
        /// </summary>
        /// <param name="doc">Target document</param>
        /// <param name="xmlData">GHX file data as XML string</param>
        /// <param name="clearCanvas">Whether to clear the canvas before loading</param>
        /// <returns>True if successful, false otherwise</returns>
        private bool LoadGhxFromXmlString(GH_Document doc, string xmlData, bool clearCanvas = true)
        {
            // The string overload does not check doc itself, so this guard is the only null check
            // on the XML path.
            if (doc == null)
            {
                Log.Error("[GhxLoaderService] Document cannot be null.");
                return false;
            }

            if (string.IsNullOrWhiteSpace(xmlData))
            {
                Log.Error("[GhxLoaderService] XML data cannot be null or empty.");
                return false;
            }

            try
            {
                // Create archive and deserialize from XML string
                var archive = new GH_Archive();
                if (!archive.Deserialize_Xml(xmlData))
                {
                    Log.Error("[GhxLoaderService] Failed to deserialize XML data.");
                    return false;
                }

                // This is the same disable-and-restore sequence as the binary path: the previous
                // Enabled state is restored on every exit.
                bool docEnabled = doc.Enabled;
                doc.Enabled = false;

                try
                {
                    // Clear canvas if requested
                    if (clearCanvas)
                    {
                        foreach (var obj in doc.Objects.ToList())
                        {
                            doc.RemoveObject(obj, false);
                        }
                    }

                    // Extract document definition from archive
                    if (!archive.ExtractObject(doc, "Definition"))
                    {
                        Log.Error("[GhxLoaderService] Failed to extract document definition from archive.");
                        return false;
                    }

                    Log.Debug("[GhxLoaderService] Successfully loaded XML file into document.");
                    return true;
                }
                finally
                {
                    doc.Enabled = docEnabled;
                }
            }
            catch (Exception ex)
            {
                Log.Error("[GhxLoaderService] Error loading XML file: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Initiate a chunked upload session
        /// </summary>
        /// <param name="uploadId">Unique identifier for this upload session</param>
        /// <param name="totalChunks">Total number of chunks expected</param>
        /// <returns>True if session initiated successfully</returns>
        public bool InitiateChunkedUpload(string uploadId, int totalChunks)
        {
            // totalChunks must be between 1 and MaxChunkCount (2000), and the id must contain
            // non-whitespace text.
            if (string.IsNullOrWhiteSpace(uploadId) || totalChunks <= 0)
            {
                Log.Error("[GhxLoaderService] Invalid upload parameters.");
                return false;
            }

            if (totalChunks > MaxChunkCount)
            {
                Log.Error(
                    $"[GhxLoaderService] Too many chunks ({totalChunks}). Max allowed: {MaxChunkCount}. Skipping to prevent memory issues.");
                return false;
            }

            // Clean up old sessions
            CleanupOldUploads();

            var session = new ChunkedUpload(totalChunks);
            // TryAdd fails on a duplicate id and leaves the existing session unchanged.
            if (_activeUploads.TryAdd(uploadId, session))
            {
                Log.Debug($"[GhxLoaderService] Initiated chunked upload {uploadId} with {totalChunks} chunks.");
                return true;
            }
            else
            {
                Log.Error("[GhxLoaderService] Upload ID " + uploadId + " already exists.");
                return false;
            }
        }

        /// <summary>
        /// Upload a chunk of GHX data
        /// </summary>
        /// <param name="uploadId">Upload session identifier</param>
        /// <param name="chunkIndex">Index of the chunk (0-based)</param>
        /// <param name="chunkData">Base64 encoded chunk data</param>
        /// <returns>True if chunk received successfully</returns>
        public bool UploadChunk(string uploadId, int chunkIndex, string chunkData)
        {
            // A session removed by cleanup, completion or cancellation is reported here as not
            // found.
            if (!_activeUploads.TryGetValue(uploadId, out var session))
            {
                Log.Error("[GhxLoaderService] Upload ID " + uploadId + " not found.");
                return false;
            }

            // Indexes are 0-based and must be below TotalChunks. For 3 chunks, only 0, 1 and 2 are
            // accepted.
            if (chunkIndex < 0 || chunkIndex >= session.TotalChunks)
            {
                Log.Error($"[GhxLoaderService] Invalid chunk index {chunkIndex}.");
                return false;
            }

            // Empty chunks are rejected, so every non-null slot holds at least one character.
            if (string.IsNullOrEmpty(chunkData))
            {
                Log.Error($"[GhxLoaderService] Chunk {chunkIndex} data is null or empty.");
                return false;
            }

            // Sending the same index again overwrites the earlier chunk. Chunks may arrive in any
            // order.
            session.Chunks[chunkIndex] = chunkData;
            // The log shows a 1-based position, so index 0 of 3 appears as 1/3.
            Log.Debug($"[GhxLoaderService] Received chunk {chunkIndex + 1}/{session.TotalChunks} for upload {uploadId} (length: {chunkData.Length}).");
            return true;
        }

        /// <summary>
        /// Complete a chunked upload and load the GHX file
        /// </summary>
        /// <param name="doc">Target document</param>
        /// <param name="uploadId">Upload session identifier</param>
        /// <param name="clearCanvas">Whether to clear canvas</param>
        /// <returns>True if successful</returns>
        public bool CompleteChunkedUpload(GH_Document doc, string uploadId, bool clearCanvas = true)
        {
            // The session is removed before validation, so an incomplete or failed upload is
            // consumed and must be started again with a new initiation.
            if (!_activeUploads.TryRemove(uploadId, out var session))
            {
                Log.Error("[GhxLoaderService] Upload ID " + uploadId + " not found.");
                return false;
            }

            // Completion requires every slot to be filled. The chunk count alone is not enough.
            if (!session.IsComplete())
            {
                Log.Error("[GhxLoaderService] Upload " + uploadId + " is incomplete. Missing chunks.");
                return false;
            }

            try
            {
                // Combine all chunks
                string combinedData = session.GetCombinedData();
                
                // Debug logging
                Log.Debug($"[GhxLoaderService] Combined {session.TotalChunks} chunks, total length: {combinedData.Length}");
                // Chunks can contain only whitespace, which passes the per-chunk check but is
                // caught here once they are combined.
                if (string.IsNullOrWhiteSpace(combinedData))
                {
                    Log.Error("[GhxLoaderService] Combined data is empty.");
                    return false;
                }

                // The combined limit equals MaxGhxFileSizeBytes, and the string overload checks
                // the same size again.
                var combinedDataSize = System.Text.Encoding.UTF8.GetByteCount(combinedData);
                if (combinedDataSize > MaxChunkedUploadSizeBytes)
                {
                    Log.Error(
                        $"[GhxLoaderService] Combined chunked data too large ({combinedDataSize:N0} bytes). Max allowed: {MaxChunkedUploadSizeBytes:N0} bytes. Skipping to prevent crashes.");
                    return false;
                }
                
                // Log first and last few characters for debugging
                int previewLength = System.Math.Min(50, combinedData.Length);
                Log.Debug($"[GhxLoaderService] First {previewLength} chars: {combinedData.Substring(0, previewLength)}");
                if (combinedData.Length > previewLength)
                {
                    Log.Debug($"[GhxLoaderService] Last {previewLength} chars: {combinedData.Substring(combinedData.Length - previewLength)}");
                }

                // Load using LoadGhxIntoDocument (handles both XML and base64 detection)
                return LoadGhxIntoDocument(doc, combinedData, clearCanvas);
            }
            catch (Exception ex)
            {
                Log.Error("[GhxLoaderService] Error completing chunked upload: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Cancel a chunked upload session
        /// </summary>
        /// <param name="uploadId">Upload session identifier</param>
        public void CancelChunkedUpload(string uploadId)
        {
            if (_activeUploads.TryRemove(uploadId, out _))
            {
                Log.Debug("[GhxLoaderService] Cancelled upload " + uploadId + ".");
            }
        }

        /// <summary>
        /// Clean up old upload sessions
        /// </summary>
        private void CleanupOldUploads()
        {
            // Age is measured from session creation, not from the last chunk received, so an
            // upload still in progress for more than five minutes is discarded.
            var cutoff = DateTime.UtcNow.AddMinutes(-5);
            // ToList takes a snapshot of the keys first, so removal does not run against a live
            // enumeration of the dictionary.
            var oldUploads = _activeUploads.Where(kvp => kvp.Value.CreatedAt < cutoff).Select(kvp => kvp.Key).ToList();
            
            foreach (var uploadId in oldUploads)
            {
                // TryRemove may fail if another call already removed this id, and that is not
                // treated as an error.
                if (_activeUploads.TryRemove(uploadId, out _))
                {
                    Log.Debug("[GhxLoaderService] Cleaned up old upload " + uploadId + ".");
                }
            }
        }

        /// <summary>
        /// Represents a chunked upload session
        /// </summary>
        private class ChunkedUpload
        {
            public string[] Chunks { get; set; }
            public int TotalChunks { get; set; }
            public DateTime CreatedAt { get; set; }

            public ChunkedUpload(int totalChunks)
            {
                TotalChunks = totalChunks;
                Chunks = new string[totalChunks];
                CreatedAt = DateTime.UtcNow;
            }

            public bool IsComplete()
            {
                // This returns true only when every slot is non-null. Because UploadChunk rejects
                // empty data, every filled slot is non-empty.
                return Chunks.All(c => c != null);
            }

            public string GetCombinedData()
            {
                // Chunks are joined in index order with no separator, regardless of the order in
                // which they arrived.
                return string.Join("", Chunks);
            }
        }
    }
}
