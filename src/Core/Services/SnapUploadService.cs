using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Eto.Forms;
using Grasshopper.Kernel;
using GH_IO.Serialization;
using Raven.Core.Utils;

namespace Raven.Core.Services
{
    /// <summary>
    /// Exports the active document as scrubbed GHX XML text, Base64-encoded, and posts it to the
    /// files endpoint. Counters are per-thread, so each scrub must run start to finish on one
    /// thread.
    /// </summary>
    public sealed class SnapUploadService
    {
        /// <summary>
        /// Items at or above this size are dropped when their type is a byte array, numeric array,
        /// heavy geometry or not whitelisted. 31,457,280 is 30 × 1024 × 1024.
        /// </summary>
        private const int MaxPersistentItemBytes = 31_457_280; // 30 MiB per item
        /// <summary>
        /// Checked against the UTF-8 byte count of the unscrubbed XML, so a document over 50 MiB is
        /// rejected before scrubbing could shrink it.
        /// </summary>
        private const int MaxDocumentXmlSizeBytes = 52_428_800;
        private const bool LogScrubSummary = true;

        // per-call counters (thread static so no allocations in signatures)
        [ThreadStatic] private static int _totalRemovedItems;
        /// <summary>
        /// Reset at the start of each scrub and read back in the same call; a scrub on another
        /// thread cannot see or disturb these values.
        /// </summary>
        [ThreadStatic] private static long _totalRemovedBytes;

        /// <summary>
        /// Creates a compact GHX: serializes the document, streaming-scrubs heavy/preview payloads,
        /// then Base64-encodes the filtered XML. Returns (success, base64, suggestedFilename, error).
        /// </summary>
        public (bool success, string base64, string suggestedFilename, string error) CreateGhxBase64OfActiveDocument()
        {
            var task = CreateGhxBase64OfActiveDocumentAsync();
            // The export reads the document through work queued to the UI thread, so a caller on
            // that thread keeps its loop turning until the export ends instead of blocking it.
            while (Application.Instance?.IsUIThread == true && !task.IsCompleted)
                Application.Instance.RunIteration();
            return task.ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Returns success, Base64, filename and error rather than throwing. Cancellation is
        /// reported as "Canceled." and any other exception returns its message.
        /// </summary>
        public async Task<(bool success, string base64, string suggestedFilename, string error)> CreateGhxBase64OfActiveDocumentAsync(
            CancellationToken cancellationToken = default)
        {
            try
            {
                // Makes the rest of the method run as a continuation, so a caller on the UI thread
                // gets control back before the document is read.
                await Task.Yield(); // don't block caller

                // --- UI thread: grab doc snapshot (safe read of doc object) ---
                GH_Document doc = await RunOnUiAsync(() => DocumentHelper.GetTopLevelDocument()).ConfigureAwait(false);
                // The top-level document is fetched on the UI thread; null means no document is
                // open, and nothing is serialized.
                if (doc == null)
                    return (false, null, null, "No active Grasshopper document found.");

                // A blank display name falls back to "document". Otherwise invalid filename
                // characters become underscores, so "a/b" yields "a_b.ghx" on systems where '/' is
                // invalid.
                string rawName = string.IsNullOrWhiteSpace(doc.DisplayName) ? "document" : SanitizeFileName(doc.DisplayName);
                string suggestedFilename = $"{rawName}.ghx";

                // --- Heavy op off UI thread; only the archive write below goes back to it ---
                var res = await Task.Run(() =>
                {
                    // Checked once before serialization; after this point the work does not
                    // observe the token.
                    cancellationToken.ThrowIfCancellationRequested();

                    // 1) Serialize to XML text (no base64). This is O(doc_size) but unavoidable.
                    var arch = new GH_Archive();
                    // The document is written into the archive on the UI thread, where edits and
                    // solutions run, so it is not read while it changes; the text is made here.
                    if (!RunOnUiAsync(() => arch.AppendObject(doc, "Definition")).GetAwaiter().GetResult())
                        throw new Exception("Failed to append document to archive.");

                    string docXml = arch.Serialize_Xml();

                    // quick size check to avoid pathological docs
                    long xmlBytes = Encoding.UTF8.GetByteCount(docXml);
                    // This limit is in bytes, not characters; multibyte text can exceed it while
                    // the string length is still below it.
                    if (xmlBytes > MaxDocumentXmlSizeBytes)
                        throw new Exception($"Document XML too large ({xmlBytes:N0} bytes). Max allowed: {MaxDocumentXmlSizeBytes:N0} bytes.");

                    // 2) Streaming scrub: read with XmlReader, write to StringBuilder-backed XmlWriter
                    var (scrubbedXml, removedItems, removedBytes, warn) =
                        TryScrubGhxXmlStreaming(docXml, MaxPersistentItemBytes);

                    // 3) base64 the filtered XML
                    string b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(scrubbedXml));
                    // The scrub's warning travels in the third slot and is logged by the caller. A
                    // scrub failure still reports success, carrying the unscrubbed XML.
                    return (true, b64, warn, removedItems, removedBytes);
                }, cancellationToken).ConfigureAwait(false);

                // optional: breadcrumbs into telemetry/logs
                if (!string.IsNullOrEmpty(res.Item3))
                    SafeLog("[GHX scrub] WARNING: " + res.Item3);

                // Logged on every successful run, even when nothing was removed. When the scrub
                // fell back, both counts are zero.
                SafeLog($"[GHX scrub] removed {res.Item4} item(s), ~{res.Item5:N0} byte(s).");

                // The error text is null whenever the background step returned; failures arrive as
                // exceptions instead.
                return (res.Item1, res.Item2, suggestedFilename, res.Item1 ? null : "Failed to export GHX");
            }
            catch (OperationCanceledException) { return (false, null, null, "Canceled."); }
            catch (Exception ex)
            {
                // Only the message is logged, and the same message becomes the returned error.
                SafeLog("[SnapUploadService] Error: " + ex.Message);
                return (false, null, null, ex.Message);
            }
        }

        /// <summary>Upload Base64 GHX data to the API and return success.</summary>
        public async Task<bool> UploadGhxAsync(string filename, string base64Data, string mimeType = "application/octet-stream", CancellationToken cancellationToken = default)
        {
            // Any exception, including cancellation or a timeout, comes back as false, so callers
            // cannot tell a network failure from a rejection.
            try
            {
                // Allows 10 seconds per upload; a large Base64 payload has to finish within this.
                using (var client = new ApiClient(TimeSpan.FromSeconds(10)))
                {
                    // Property names are lowercase because they become the JSON field names the
                    // endpoint receives.
                    object body = new { filename = filename, mimeType = mimeType, data = base64Data };
                    var response = await client.PostJsonAsync("api/gh/files", body, cancellationToken).ConfigureAwait(false);
                    // The response body is read and discarded; only the status code decides the
                    // result.
                    await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    return response.IsSuccessStatusCode;
                }
            }
            catch (Exception) { return false; }
        }

        // --------------------------------------------------------------------
        // Heavy payload whitelist / blacklist
        // --------------------------------------------------------------------
        private static readonly HashSet<string> _whitelistTypeNames = new(StringComparer.OrdinalIgnoreCase)
        {
            "gh_bool","gh_integer","gh_number","gh_text","gh_string",
            "gh_time","gh_vector","gh_plane","gh_interval",
            "gh_point","gh_line","gh_circle","gh_rectangle","gh_box","gh_arc","gh_polyline"
        };

        /// <summary>
        /// Items with these type names are kept whole unless their serialized size reaches the
        /// per-item limit.
        /// </summary>
        private static readonly HashSet<string> _heavyGeometryTypeNames = new(StringComparer.OrdinalIgnoreCase)
        {
            "gh_mesh","gh_brep","gh_surface","gh_subd","gh_pointcloud"
        };

        // Regexes for length extraction (avoids materializing huge attribute strings)
        private static readonly Regex _reStreamLen =
            new Regex(@"<stream[^>]*\blength\s*=\s*""(?<n>\d+)""", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Captures the declared length attribute of the first bitmap in an item; it is used as the
        /// removal size instead of the XML text size.
        /// </summary>
        private static readonly Regex _reBitmapLen =
            new Regex(@"<bitmap[^>]*\blength\s*=\s*""(?<n>\d+)""", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Matches a bitmap tag anywhere in an item's XML, including nested ones, so the whole item
        /// is dropped.
        /// </summary>
        private static readonly Regex _reHasBitmap =
            new Regex(@"<\s*bitmap\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Streaming scrub of GHX XML. Copies only allowed pieces into the new XML, skipping heavy/thumbnail items.
        /// Returns scrubbed XML plus removal stats. No full-document Base64 until the final string.
        /// </summary>
        private static (string xml, int removedItems, long removedBytes, string warn) TryScrubGhxXmlStreaming(string xml, int maxItemBytes)
        {
            // Any reader or writer exception returns the original XML with zero counts and the
            // message as a warning. Output is never partly scrubbed.
            try
            {
                // Counters are reset here because thread-static fields keep their values between
                // calls on the same thread.
                _totalRemovedItems = 0;
                _totalRemovedBytes = 0;

                // Comments and whitespace are kept so elements that are not dropped pass through
                // unchanged. DTDs are ignored rather than rejected.
                var rs = new XmlReaderSettings
                {
                    IgnoreComments = false,
                    IgnoreWhitespace = false,
                    DtdProcessing = DtdProcessing.Ignore
                };
                var ws = new XmlWriterSettings
                {
                    OmitXmlDeclaration = false,
                    Indent = false,
                    NewLineHandling = NewLineHandling.None
                };

                // Sized at half the input, with at least 1024 characters, on the expectation that
                // scrubbing shrinks the text.
                var sb = new StringBuilder(Math.Max(1024, xml.Length / 2));
                using (var reader = XmlReader.Create(new StringReader(xml), rs))
                using (var writer = XmlWriter.Create(sb, ws))
                {
                    // We’ll do a “depth-aware” stream: we decide per-element whether to emit.
                    bool advanced = false;
                    while (advanced ? !reader.EOF : reader.Read())
                    {
                        advanced = false;
                        switch (reader.NodeType)
                        {
                            // Branches that call ReadOuterXml or WriteNode leave the reader on the
                            // next node and set advanced, so the loop takes that node as it is
                            // instead of reading past it.
                            case XmlNodeType.Element:
                                {
                                    // Names are compared case-insensitively, so "Item" and "ITEM"
                                    // are handled the same way.
                                    string name = reader.LocalName;   // 'item','bitmap','chunk','stream', etc.
                                    // Captured before any ReadOuterXml call, which moves the
                                    // reader past this element.
                                    bool empty = reader.IsEmptyElement;
                                    // Null when the element has no type_name attribute. An item
                                    // without one falls through every rule and is copied.
                                    string typeName = reader.GetAttribute("type_name");

                                    // Drop Thumbnail preview chunks under <chunks><chunk name="Thumbnail">...
                                    if (name.Equals("chunk", StringComparison.OrdinalIgnoreCase))
                                    {
                                        // Only chunks whose name is exactly "Thumbnail" (any case)
                                        // are dropped; other chunks are rebuilt node by node.
                                        string chunkName = reader.GetAttribute("name");
                                        if (!string.IsNullOrEmpty(chunkName) && chunkName.Equals("Thumbnail", StringComparison.OrdinalIgnoreCase))
                                        {
                                            // Read only to measure its size; the text is then
                                            // discarded.
                                            var outer = reader.ReadOuterXml(); // dropped
                                            advanced = true;
                                            CountRemoval(Utf8Bytes(outer));
                                            continue;
                                        }
                                    }

                                    // Drop standalone <bitmap .../> (root-level previews)
                                    if (name.Equals("bitmap", StringComparison.OrdinalIgnoreCase))
                                    {
                                        // A bitmap anywhere outside an item, at any depth, is
                                        // dropped whatever its size.
                                        string outer = reader.ReadOuterXml();
                                        advanced = true;
                                        long approx = TryMatchLength(_reBitmapLen, outer);
                                        // Uses the declared length when present and positive, and
                                        // the XML byte size otherwise.
                                        CountRemoval(approx > 0 ? approx : Utf8Bytes(outer));
                                        continue;
                                    }

                                    // For <item .../> decide by type/children, then skip or copy raw
                                    if (name.Equals("item", StringComparison.OrdinalIgnoreCase))
                                    {
                                        // The whole item is read as text here. Kept items are then
                                        // written raw, so their inner content is never re-parsed.
                                        string outer = reader.ReadOuterXml();
                                        advanced = true;

                                        // 1) BITMAP preview item
                                        if (!string.IsNullOrEmpty(typeName) && typeName.Equals("gh_drawing_bitmap", StringComparison.OrdinalIgnoreCase))
                                        {
                                            // Bitmap items are dropped whatever their size, unlike
                                            // the size-gated rules below.
                                            long approx = TryMatchLength(_reBitmapLen, outer);
                                            CountRemoval(approx > 0 ? approx : Utf8Bytes(outer));
                                            continue;
                                        }

                                        // 2) Item containing nested <bitmap>
                                        if (_reHasBitmap.IsMatch(outer))
                                        {
                                            // Checked before the type rules, so even a whitelisted
                                            // item that contains a bitmap is removed.
                                            long approx = TryMatchLength(_reBitmapLen, outer);
                                            CountRemoval(approx > 0 ? approx : Utf8Bytes(outer));
                                            continue;
                                        }

                                        // 3) gh_bytearray with big <stream length="N"> remove; small keep
                                        if (!string.IsNullOrEmpty(typeName) && typeName.Equals("gh_bytearray", StringComparison.OrdinalIgnoreCase))
                                        {
                                            // The decision uses the declared stream length, not
                                            // the XML size. A missing or unparsable length reads
                                            // as 0, so the item is kept.
                                            long approx = TryMatchLength(_reStreamLen, outer);
                                            // Uses greater-or-equal: an item of exactly 31,457,280
                                            // declared bytes is removed.
                                            if (approx >= maxItemBytes)
                                            {
                                                // Here approx is at least maxItemBytes, which is
                                                // positive, so the fallback to Utf8Bytes is never
                                                // taken.
                                                CountRemoval(approx > 0 ? approx : Utf8Bytes(outer));
                                                continue;
                                            }
                                            else
                                            {
                                                // WriteRaw does no escaping or validation; the text
                                                // goes out exactly as it was read.
                                                writer.WriteRaw(outer);
                                                continue;
                                            }
                                        }

                                        // 4) Raw numeric arrays: remove if large, keep if small
                                        if (!string.IsNullOrEmpty(typeName) &&
                                           (typeName.Equals("gh_doublearray", StringComparison.OrdinalIgnoreCase)
                                         || typeName.Equals("gh_singlearray", StringComparison.OrdinalIgnoreCase)
                                         || typeName.Equals("gh_int32array", StringComparison.OrdinalIgnoreCase)
                                         || typeName.Equals("gh_int64array", StringComparison.OrdinalIgnoreCase)))
                                        {
                                            // Measured as UTF-8 bytes of the serialized XML, which
                                            // includes markup.
                                            long size = Utf8Bytes(outer);
                                            if (size >= maxItemBytes)
                                            {
                                                CountRemoval(size);
                                                continue;
                                            }
                                            else
                                            {
                                                writer.WriteRaw(outer);
                                                continue;
                                            }
                                        }

                                        // 5) Heavy geometry items: remove if large, keep if small
                                        if (!string.IsNullOrEmpty(typeName) && _heavyGeometryTypeNames.Contains(typeName))
                                        {
                                            // Whether an item counts as heavy geometry depends
                                            // only on type_name; the content is not inspected.
                                            long size = Utf8Bytes(outer);
                                            if (size >= maxItemBytes)
                                            {
                                                CountRemoval(size);
                                                continue;
                                            }
                                            else
                                            {
                                                writer.WriteRaw(outer);
                                                continue;
                                            }
                                        }

                                        // 6) Unknown/untrusted item types: remove if large, keep if small
                                        if (!string.IsNullOrEmpty(typeName) && !_whitelistTypeNames.Contains(typeName))
                                        {
                                            // Any type not in the whitelist is treated with the
                                            // same size rule as heavy geometry.
                                            long size = Utf8Bytes(outer);
                                            if (size >= maxItemBytes)
                                            {
                                                CountRemoval(size);
                                                continue;
                                            }
                                            else
                                            {
                                                writer.WriteRaw(outer);
                                                continue;
                                            }
                                        }

                                        // Allowed item — copy as-is (necessary!)
                                        writer.WriteRaw(outer);
                                        // Whitelisted types and items without a type_name are
                                        // always copied, however large.
                                        continue;
                                    }

                                    // Generic element: write start and attributes; children flow through subsequent events.
                                    writer.WriteStartElement(reader.Prefix, reader.LocalName, reader.NamespaceURI);

                                    // Copy attributes (unchanged). This keeps namespaces and xmlns.
                                    if (reader.HasAttributes)
                                        writer.WriteAttributes(reader, defattr: true);

                                    // If original is empty, close immediately.
                                    if (empty)
                                    {
                                        // Empty elements never produce an EndElement event, so
                                        // they must be closed here or the following elements would
                                        // nest inside them.
                                        writer.WriteEndElement();
                                        continue;
                                    }

                                    // Otherwise the element is closed when its EndElement event arrives.
                                }
                                // Reached only for generic elements that are not empty; their
                                // children arrive through later events.
                                break;

                            case XmlNodeType.Text:
                                // WriteString re-escapes characters that the reader unescaped, so
                                // the text keeps its original meaning.
                                writer.WriteString(reader.Value);
                                break;

                            case XmlNodeType.CDATA:
                                writer.WriteCData(reader.Value);
                                break;

                            case XmlNodeType.EndElement:
                                // Always writes a full closing tag, so elements that had content
                                // stay non-empty.
                                writer.WriteFullEndElement();
                                break;

                            case XmlNodeType.Whitespace:
                            case XmlNodeType.SignificantWhitespace:
                                writer.WriteWhitespace(reader.Value);
                                break;

                            default:
                                // comments, PIs, XmlDeclaration etc. can be copied verbatim
                                writer.WriteNode(reader, defattr: true);
                                advanced = true;
                                break;
                        }
                    }
                } // writer flush
                // The writer is disposed before this line, so all output has been flushed into the
                // builder.
                return (sb.ToString(), _totalRemovedItems, _totalRemovedBytes, null);
            }
            catch (Exception ex)
            {
                // On any streaming error, fall back to original XML (safety)
                return (xml, removedItems: 0, removedBytes: 0L, warn: ex.Message);
            }
        }

        /// <summary>
        /// Adds one item and its byte size to this thread's totals; negative sizes count as zero.
        /// </summary>
        private static void CountRemoval(long bytes)
        {
            _totalRemovedItems += 1;
            _totalRemovedBytes += Math.Max(0, bytes);
        }

        /// <summary>
        /// Returns the first captured length, or 0 when there is no match or the number overflows a
        /// long. Callers treat 0 as "unknown".
        /// </summary>
        private static long TryMatchLength(Regex re, string outerXml)
        {
            try
            {
                var m = re.Match(outerXml);
                if (m.Success && long.TryParse(m.Groups["n"].Value, out var n))
                    return n;
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Null or empty strings count as 0 bytes.
        /// </summary>
        private static long Utf8Bytes(string s) => string.IsNullOrEmpty(s) ? 0 : Encoding.UTF8.GetByteCount(s);

        // --------------------------------------------------------------------
        // UI Thread Helpers
        // --------------------------------------------------------------------
        private static Task<T> RunOnUiAsync<T>(Func<T> func)
        {
            // The task completes when the UI-thread delegate runs; its exception is carried to the
            // awaiting caller.
            var tcs = new TaskCompletionSource<T>();
            try
            {
                // AsyncInvoke queues the delegate. If the UI thread never runs it, the returned
                // task never completes.
                Application.Instance.AsyncInvoke(() =>
                {
                    try { tcs.TrySetResult(func()); }
                    catch (Exception ex) { tcs.TrySetException(ex); }
                });
            }
            catch (Exception ex) { tcs.TrySetException(ex); }
            return tcs.Task;
        }

        private static void SafeLog(string message)
        {
            Log.Info(message);
        }

        /// Sanitize a filename to be safe on Windows/macOS/Linux.
        private static string SanitizeFileName(string value)
        {
            // Only invalid characters for the current platform are replaced, so a name may still
            // be invalid on another OS.
            foreach (var c in System.IO.Path.GetInvalidFileNameChars())
                value = value.Replace(c, '_');
            // Trimmed after replacement, so a name made only of spaces becomes empty and yields
            // ".ghx".
            return value.Trim();
        }
    }
}
