/*
 * Exports the active Grasshopper document as Base64 of its binary archive and uploads it. The
 * document is copied through an archive into a fresh GH_Document on the UI thread. On that copy,
 * referenced geometry in parameter persistent data is loaded from the active Rhino document and
 * unlinked, and any parameter whose serialized size passes a limit has its data cleared. The copy
 * is then serialized, checked against a size cap and encoded, and counters go to the log and
 * telemetry. Persistent data is reached by reflection on member names, and the upload posts the
 * Base64 string as JSON and reports the HTTP outcome.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Eto.Forms;
using Grasshopper.Kernel;
using GH_IO;
using GH_IO.Serialization;
using Rhino;
using DH = Raven.Core.Utils.DocumentHelper;

namespace Raven.Core.Services
{
    public sealed class SnapUploadServiceV2
    {
        // Any single param whose serialized size exceeds this has its persistent data cleared.
        private const int MaxPersistentItemBytes = 5 * 1024 * 1024; // 5 MB
        /// <summary>
        /// The cap is checked on the binary bytes before encoding, and Base64 grows them to
        /// 4·ceil(n/3) characters, so a 52,428,800-byte archive becomes a 69,905,068-character
        /// string.
        /// </summary>
        private const int MaxDocumentSizeBytes  = 52_428_800;       // 50 MiB hard cap

        // --------------------------------------------------------------------
        // CREATE GH BASE64
        // --------------------------------------------------------------------
        public (bool success, string base64, string suggestedFilename, string error)
            CreateGhBase64OfActiveDocument()
        {
            // The async method yields before doing any work, so this task comes back unfinished
            // and its remaining steps are queued rather than run here.
            var task = CreateGhBase64OfActiveDocumentAsync();
            // The export runs as work queued to the UI thread, so a caller on that thread keeps
            // its loop turning until the export ends instead of blocking it.
            while (Application.Instance?.IsUIThread == true && !task.IsCompleted)
                Application.Instance.RunIteration();
            // Off the UI thread the loop is skipped and this blocks until the export ends; the
            // async method turns every exception into an error tuple, so this returns rather than
            // throws.
            return task.ConfigureAwait(false).GetAwaiter().GetResult();
        }

        public async Task<(bool success, string base64, string suggestedFilename, string error)>
            CreateGhBase64OfActiveDocumentAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                // Returns control to the caller before the document is touched; the rest resumes
                // through the caller's synchronization context, if there is one.
                await Task.Yield(); // Free the calling thread immediately

                // A null document ends the export here with an error tuple, before any archive is
                // built.
                var doc = await RunOnUiAsync(() => DH.GetTopLevelDocument()).ConfigureAwait(false);
                if (doc == null)
                    return (false, null, null, "No active Grasshopper document found.");

                // Title (no logging)
                string rawName = string.IsNullOrWhiteSpace(doc.DisplayName)
                    ? "document"
                    : SanitizeFileName(doc.DisplayName);

                // Characters invalid in file names become '_' before the extension is added, e.g.
                // "a:b" gives "a_b.gh" on Windows, where ':' is invalid.
                string suggestedFilename = $"{rawName}.gh";

                // Timing starts before the UI callback is queued, so duration_ms includes the wait
                // for the UI thread as well as the work.
                var exportTimer = Stopwatch.StartNew();

                // Copy, scrub and serialization all run in one UI-thread callback, so the document
                // is not read while edits or solutions change it; an exception thrown inside
                // faults the task and reaches the catch blocks below.
                var result = await RunOnUiAsync<(bool success, string base64, string error,
                                                 int strippedItems, long strippedBytes, int paramsWithData,
                                                 int referencedFound, int internalized, int loadFailed, long sizeBytes)>(() =>
                {
                    // Sink counters — no data copied, no data logged
                    int strippedPersistentItems = 0;
                    long strippedPersistentBytes = 0;
                    int paramsWithData = 0;
                    int referencedGeometryFound = 0;
                    int referencedGeometryInternalized = 0;
                    int referencedGeometryLoadFailed = 0;

                    // ---- SERIALIZE (clone pattern) -------------------------

                    // 1. Source -> archive
                    var sourceArchive = new GH_Archive();
                    // Appending and then extracting into a new GH_Document yields a separate copy,
                    // so the clearing and unlinking below change only the copy and leave the
                    // user's open document as it was.
                    if (!sourceArchive.AppendObject(doc, "Definition"))
                        throw new Exception("Failed to append document to archive.");

                    // 2. Extract fresh clone (this is what gets serialized)
                    var outDoc = new GH_Document();
                    if (!sourceArchive.ExtractObject(outDoc, "Definition"))
                        throw new Exception("Failed to extract document from archive.");

                    // ---- SCRUB THE CLONE -----------------------------------
                    // Collect component input params and standalone params.
                    var allParams = new List<IGH_Param>();
                    // Only component inputs and standalone parameters are gathered; component
                    // outputs are not scanned.
                    foreach (var obj in outDoc.Objects)
                    {
                        if (obj is IGH_Component comp)
                            allParams.AddRange(comp.Params.Input);
                        else if (obj is IGH_Param p)
                            allParams.Add(p);
                    }

                    foreach (var param in allParams)
                    {
                        // Null when the param has no PersistentData property, the property value
                        // is null, or DataCount is not a positive int; such params are skipped and
                        // not counted.
                        var persistentData = TryGetPersistentData(param);
                        if (persistentData == null)
                            continue;

                        paramsWithData++;

                        // Walk every goo here (not just the first). Geometry can sit deeper.
                        foreach (var goo in EnumeratePersistentData(persistentData))
                        {
                            if (goo is Grasshopper.Kernel.Types.IGH_GeometricGoo geo && geo.IsReferencedGeometry)
                            {
                                // Counted before the load is attempted, so found always equals
                                // internalized plus load_failed.
                                referencedGeometryFound++;

                                // Internalize from the live Rhino document.
                                if (geo.LoadGeometry(RhinoDoc.ActiveDoc))
                                {
                                    // Setting ReferenceID = Guid.Empty breaks the reference link entirely
                                    geo.ReferenceID = Guid.Empty;
                                    referencedGeometryInternalized++;
                                }
                                else
                                {
                                    // Reference couldn't be resolved (source object has become invalid/ID not found).
                                    // Count it for telemetry; leave the goo in place and let the size check decide.
                                    referencedGeometryLoadFailed++;
                                }
                            }
                        }

                        // Size check: ask the param to serialize itself at the same fidelity as the document save path.
                        var paramArchive = new GH_Archive();
                        // Each param is archived alone to measure it, and the size covers its own
                        // settings as well as its data.
                        paramArchive.AppendObject(param, "Param");
                        byte[] paramBytes = paramArchive.Serialize_Binary();

                        // The test is strictly greater: a param of exactly 5,242,880 bytes keeps
                        // its data, while one holding 6 MB of mesh data is cleared.
                        if (paramBytes.Length > MaxPersistentItemBytes)
                        {
                            // The recorded byte count is the param size measured before clearing,
                            // not the amount actually freed.
                            ClearPersistentData(persistentData);
                            strippedPersistentItems++;
                            strippedPersistentBytes += paramBytes.Length;
                        }
                    }

                    // 3. Serialize the scrubbed clone
                    var outArchive = new GH_Archive();
                    // The scrubbed copy is archived again, and these bytes, not the source
                    // archive, are what get capped and encoded.
                    if (!outArchive.AppendObject(outDoc, "Definition"))
                        throw new Exception("Failed to append clone to archive.");

                    byte[] bytes = outArchive.Serialize_Binary();

                    // 4. Hard cap on document size
                    if (bytes.Length > MaxDocumentSizeBytes)
                        throw new Exception(
                            $"Document too large ({bytes.Length:N0} bytes). " +
                            $"Max allowed: {MaxDocumentSizeBytes:N0} bytes.");

                    // 5. Encode
                    string base64 = Convert.ToBase64String(bytes);

                    // The error slot is null on this path, because failures inside the callback
                    // throw instead of returning.
                    return (true, base64, null,
                            strippedPersistentItems, strippedPersistentBytes, paramsWithData,
                            referencedGeometryFound, referencedGeometryInternalized, referencedGeometryLoadFailed,
                            bytes.Length);
                }).ConfigureAwait(false);

                // Reached only when the callback succeeded, so failed and canceled exports record
                // no duration.
                exportTimer.Stop();

                // ---- TELEMETRY -----------------------------------------
                if (result.strippedItems > 0)
                {
                    // This line is logged only when something was stripped, while the telemetry
                    // event below is sent on every successful export.
                    SafeLog(
                        $"[GH scrub] removed {result.strippedItems} item(s), ~{result.strippedBytes:N0} byte(s).");
                }

                // ---- TELEMETRY (once, after successful export) ---------
                Analytics.OtelLogger.LogInfo("gh_export.completed", new Dictionary<string, string>
                {
                    ["gh_export.params_with_data"] = result.paramsWithData.ToString(),
                    ["gh_export.referenced_found"] = result.referencedFound.ToString(),
                    ["gh_export.internalized"] = result.internalized.ToString(),
                    ["gh_export.load_failed"] = result.loadFailed.ToString(),
                    ["gh_export.scrubbed_items"] = result.strippedItems.ToString(),
                    ["gh_export.scrubbed_bytes"] = result.strippedBytes.ToString(),
                    ["gh_export.size_bytes"] = result.sizeBytes.ToString(),
                    ["gh_export.duration_ms"] = exportTimer.ElapsedMilliseconds.ToString()
                });

                return (result.success, result.base64, suggestedFilename, result.error);
            }
            catch (OperationCanceledException)
            {
                Analytics.OtelLogger.LogInfo("gh_export.canceled", null);
                // Only an OperationCanceledException lands here; the export path never checks the
                // token itself.
                return (false, null, null, "Canceled.");
            }
            catch (Exception ex)
            {
                SafeLog("[SnapUploadServiceV2] Error: " + ex.Message);
                Analytics.OtelLogger.LogError("gh_export.failed", ex, null);
                // The exception message is passed to the caller unchanged as the error text.
                return (false, null, null, ex.Message);
            }
        }

        // --------------------------------------------------------------------
        // UPLOAD GH BASE64
        // --------------------------------------------------------------------
        public async Task<bool> UploadGhAsync(string filename, string base64Data,
                                              string mimeType = "application/octet-stream",
                                              CancellationToken cancellationToken = default)
        {
            try
            {
                // A new client is made and disposed for each upload.
                using (var client = new ApiClient(TimeSpan.FromSeconds(10)))
                {
                    object body = new
                    {
                        filename = filename,
                        mimeType = mimeType,
                        data = base64Data
                    };

                    // The body is an anonymous object with filename, mimeType and data fields,
                    // posted to the relative path api/gh/files.
                    var response = await client.PostJsonAsync("api/gh/files", body, cancellationToken)
                                               .ConfigureAwait(false);

                    // The response body is read and discarded before the status code is checked.
                    await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                    if (!response.IsSuccessStatusCode)
                    {
                        // A rejection is logged with the numeric status code, and a null filename
                        // is sent as an empty string.
                        Analytics.OtelLogger.LogError("gh_upload.rejected", null, new Dictionary<string, string>
                        {
                            ["gh_upload.status_code"] = ((int)response.StatusCode).ToString(),
                            ["gh_upload.filename"] = filename ?? ""
                        });
                    }

                    return response.IsSuccessStatusCode;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including cancellation, is logged and turned into false, so
                // callers see the same result for a canceled upload and a failed one.
                Analytics.OtelLogger.LogError("gh_upload.failed", ex, new Dictionary<string, string>
                {
                    ["gh_upload.filename"] = filename ?? ""
                });
                return false;
            }
        }

        // --------------------------------------------------------------------
        // PRIVATE HELPERS
        // --------------------------------------------------------------------
        private static object TryGetPersistentData(IGH_Param p)
        {
            // allow Grasshopper internal types without InternalsVisibleTo
            var type = p.GetType();
            // Looked up by name on the runtime type, so the property is found even when the
            // param's static type does not expose it.
            var pi = type.GetProperty("PersistentData");
            var pd = pi?.GetValue(p);
            if (pd == null)
                return null;

            // quick existence check via reflection
            var countPi = pd.GetType().GetProperty("DataCount");
            var countObj = countPi?.GetValue(pd);
            // A DataCount of 0 returns null, so empty params are neither scanned nor counted in
            // paramsWithData.
            if (countObj is int c && c > 0)
                return pd;

            return null;
        }

        private static IEnumerable<Grasshopper.Kernel.Types.IGH_Goo> EnumeratePersistentData(object persistentData)
        {
            // GH_Structure<IGH_Goo> has AllData(bool)
            var allDataMi = persistentData.GetType().GetMethod("AllData", new Type[] { typeof(bool) });
            // If there is no AllData(bool) method, nothing is yielded and no referenced geometry
            // is loaded, but the size check still runs for the param.
            if (allDataMi != null)
            {
                // The argument true asks Grasshopper to skip null entries.
                var seq = allDataMi.Invoke(persistentData, new object[] { true }) as System.Collections.IEnumerable;
                if (seq != null)
                {
                    foreach (var item in seq)
                    {
                        // Items that are not IGH_Goo are passed over silently.
                        if (item is Grasshopper.Kernel.Types.IGH_Goo goo)
                            yield return goo;
                    }
                }
            }
        }

        private static void ClearPersistentData(object persistentData)
        {
            // Looks up a parameterless public Clear on the data object and calls it; a type
            // without one is left unchanged.
            var clearMi = persistentData.GetType().GetMethod("Clear", Type.EmptyTypes);
            clearMi?.Invoke(persistentData, null);
        }

        // --------------------------------------------------------------------
        // UI Thread Helpers
        // --------------------------------------------------------------------
        private static Task<T> RunOnUiAsync<T>(Func<T> func)
        {
            // Without RunContinuationsAsynchronously, code awaiting this task may resume on the UI
            // thread inside TrySetResult, even when it awaits with ConfigureAwait(false).
            var tcs = new TaskCompletionSource<T>();
            try
            {
                // AsyncInvoke only queues the delegate, so func runs on a later UI-loop iteration;
                // this is why synchronous callers on the UI thread must keep the loop running.
                Application.Instance.AsyncInvoke(() =>
                {
                    // An exception from func faults the task instead of escaping into the UI loop.
                    try { tcs.TrySetResult(func()); }
                    catch (Exception ex) { tcs.TrySetException(ex); }
                });
            }
            catch (Exception ex) { tcs.TrySetException(ex); }
            // A failure while queuing the work, such as a null Application.Instance, also ends up
            // as a faulted task rather than a throw.
            return tcs.Task;
        }

        private static void SafeLog(string message)
        {
            Log.Info(message);
        }

        /// Sanitize a filename to be safe on Windows/macOS/Linux.
        private static string SanitizeFileName(string value)
        {
            // Each invalid character is replaced with '_' and the result is trimmed afterward,
            // e.g. "  My Def " becomes "My Def".
            foreach (var c in System.IO.Path.GetInvalidFileNameChars())
                value = value.Replace(c, '_');
            return value.Trim();
        }
    }
}
