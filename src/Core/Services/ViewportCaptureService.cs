/*
 * Captures Rhino views and returns JSON: either a base64 PNG of a named or active view, or an
 * image file written to a given path. For a named view, the name is normalized and mapped to a
 * defined projection. An open view already showing that projection is preferred, and only when
 * none exists is the active viewport switched, then restored in a finally block after capture.
 * Base64 images are scaled down to fit a clamped longest side, while file captures use the
 * requested or full view size. Every failure is returned as a JSON object carrying only an Error
 * message.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Newtonsoft.Json;
using System.IO;

namespace Raven.Core.Services
{
    /// <summary>
    /// Service for capturing the active viewport as a base64 image string and saving to file.
    /// Uses Rhino.Display.ViewCapture for reliable viewport capture.
    /// </summary>
    public class ViewportCaptureService
    {
        // Error payload
        private record CaptureError(string Error);
        // Result type for CaptureViewportAsBase64
        private record CaptureResult(bool Success, string ImageData, CaptureMetadata Metadata);
        // Image and viewport metadata for CaptureViewportAsBase64
        private record CaptureMetadata(int Width, int Height, string Format, string MimeType, string CapturedAt, string View, string ViewRequested, bool TemporaryViewChange, bool OrientationLocked, bool UsedExistingView);
        // Result type for CaptureViewportToFile
        private record FileCaptureResult(bool Success, string FilePath, FileCaptureMetadata Metadata);
        /// <summary>
        /// Format holds the ImageFormat name chosen from the file extension.
        /// </summary>
        private record FileCaptureMetadata(int Width, int Height, string Format, string CapturedAt);

        /// <summary>
        /// A width or height of 0 means the view's own pixel size is used. A maxDimension of 0 or
        /// less means 960, and other values are clamped to the range 320–1280.
        /// </summary>
        public string CaptureViewportAsBase64(int width = 0, int height = 0, string requestedView = null, int maxDimension = 960)
        {
            try
            {
                var doc = RhinoDoc.ActiveDoc;
                var view = doc?.Views?.ActiveView;
                if (view == null)
                {
                    return JsonConvert.SerializeObject(new CaptureError("No active view found."));
                }

                var viewport = view.ActiveViewport;
                if (viewport == null)
                {
                    return JsonConvert.SerializeObject(new CaptureError("No active viewport found."));
                }

                // An empty result means no view was requested, so the active view is captured
                // unchanged.
                var normalizedView = NormalizeViewName(requestedView);
                var captureView = view;
                var captureViewport = viewport;
                var temporarilyChangedActiveView = false;
                var usedExistingView = false;
                ViewportInfo restoreInfo = null;

                if (!string.IsNullOrEmpty(normalizedView))
                {
                    // An unknown name is rejected before any view is touched, so nothing needs
                    // restoring.
                    if (!TryGetProjection(normalizedView, out var projection))
                    {
                        return JsonConvert.SerializeObject(new CaptureError($"Unsupported viewport view '{requestedView}'. Use active, top, bottom, front, back, left, right, side, perspective, or two_point_perspective."));
                    }

                    // The matching view may be the active view itself. usedExistingView is set
                    // only when a different pane is captured.
                    var existingView = FindExistingView(doc, projection);
                    if (existingView != null)
                    {
                        captureView = existingView;
                        captureViewport = existingView.ActiveViewport;
                        usedExistingView = !ReferenceEquals(existingView, view);
                    }
                    else
                    {
                        // Fallback for projections that do not have a dedicated open Rhino pane.
                        restoreInfo = new ViewportInfo(viewport);
                        // The projection is saved before the switch so that the finally block
                        // below can put it back. If the switch fails, the method returns before
                        // that try block, so no restore runs.
                        if (!viewport.SetProjection(projection, null, false))
                        {
                            return JsonConvert.SerializeObject(new CaptureError($"Failed to set viewport to '{normalizedView}'."));
                        }

                        // This flag both triggers the restore and is reported in the metadata.
                        temporarilyChangedActiveView = true;
                    }
                }

                try
                {
                    // When no view was requested, the metadata labels the capture "active".
                    return CaptureViewAsBase64(captureView, captureViewport, width, height, maxDimension, string.IsNullOrEmpty(normalizedView) ? "active" : normalizedView, temporarilyChangedActiveView, usedExistingView);
                }
                finally
                {
                    // The restore runs even if the capture throws. Redraw makes the pane show the
                    // restored projection again.
                    if (temporarilyChangedActiveView && restoreInfo != null)
                    {
                        viewport.SetViewProjection(restoreInfo, false);
                        view.Redraw();
                    }
                }
            }
            catch (Exception ex)
            {
                return JsonConvert.SerializeObject(new CaptureError($"Error capturing viewport: {ex.Message}"));
            }
        }

        private string CaptureViewAsBase64(RhinoView view, RhinoViewport viewport, int width, int height, int maxDimension, string normalizedView, bool temporarilyChangedActiveView, bool usedExistingView)
        {
            // If either dimension is non-positive, both are replaced by the view size. For
            // example, width 800 with height 0 yields the full view size, not 800 wide.
            if (width <= 0 || height <= 0)
            {
                var size = view.Size;
                width = size.Width;
                height = size.Height;
            }

            if (width <= 0 || height <= 0)
            {
                return JsonConvert.SerializeObject(new CaptureError("Viewport has invalid size."));
            }

            // For example, a maxDimension of 2000 gives 1280, 100 gives 320, and 0 gives 960.
            var enforcedMaxDimension = maxDimension <= 0 ? 960 : Math.Min(Math.Max(maxDimension, 320), 1280);
            var currentMaxDimension = Math.Max(width, height);
            if (currentMaxDimension > enforcedMaxDimension)
            {
                // Scaling keeps the aspect ratio. A 1920×1080 view with a limit of 960 gives scale
                // 0.5 and a 960×540 image, and each side is kept at least 1 pixel.
                var scale = enforcedMaxDimension / (double)currentMaxDimension;
                width = Math.Max(1, (int)Math.Round(width * scale));
                height = Math.Max(1, (int)Math.Round(height * scale));
            }

            // Configure the ViewCapture
            var capture = new ViewCapture
            {
                Width = width,
                Height = height,
                ScaleScreenItems = false,
                DrawGrid = false,
                DrawGridAxes = false,
                DrawAxes = false,
                TransparentBackground = false
            };

            // Capture to bitmap - returns System.Drawing.Bitmap
            Bitmap bitmap = capture.CaptureToBitmap(view);

            try
            {
                // The null check sits inside the try so that the finally block, which tolerates
                // null, still runs.
                if (bitmap == null)
                {
                    return JsonConvert.SerializeObject(new CaptureError("Failed to capture viewport image."));
                }

                var base64Image = ConvertBitmapToBase64(bitmap, ImageFormat.Png);
                // View is the captured viewport's own name, and ViewRequested is the normalized
                // request. OrientationLocked carries the same value as TemporaryViewChange. The
                // timestamp is UTC, to the second.
                var metadata = new CaptureMetadata(width, height, "PNG", "image/png", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"), viewport.Name, normalizedView, temporarilyChangedActiveView, temporarilyChangedActiveView, usedExistingView);
                var result = new CaptureResult(true, base64Image, metadata);
                return JsonConvert.SerializeObject(result, Formatting.Indented);
            }
            finally
            {
                // Clean up bitmap resource
                bitmap?.Dispose();
            }
        }

        /// <summary>
        /// Captures the active viewport and returns file information (for large images).
        /// </summary>
        public string CaptureViewportToFile(string filePath, int width = 0, int height = 0)
        {
            try
            {
                var doc = RhinoDoc.ActiveDoc;
                // Unlike the base64 path, this path takes no view name and applies no size limit:
                // the active view is captured at the given size or at full size.
                var view = doc?.Views?.ActiveView;
                if (view == null)
                {
                    return JsonConvert.SerializeObject(new CaptureError("No active view found."));
                }

                // Determine dimensions
                if (width <= 0 || height <= 0)
                {
                    // As in the base64 path, one non-positive dimension makes both come from the
                    // view size.
                    var size = view.Size;
                    width = size.Width;
                    height = size.Height;
                }

                // Configure the ViewCapture
                var capture = new ViewCapture
                {
                    Width = width,
                    Height = height,
                    ScaleScreenItems = false,
                    DrawGrid = false,
                    DrawGridAxes = false,
                    DrawAxes = false,
                    TransparentBackground = false
                };

                // Capture to bitmap - returns System.Drawing.Bitmap
                Bitmap bitmap = capture.CaptureToBitmap(view);

                try
                {
                    if (bitmap == null)
                    {
                        return JsonConvert.SerializeObject(new CaptureError("Failed to capture viewport image."));
                    }

                    // Determine format from file extension
                    var extension = Path.GetExtension(filePath)?.ToLowerInvariant();
                    // Any extension other than .jpg, .jpeg or .bmp, or none at all, saves PNG data
                    // under the given name.
                    var format = ImageFormat.Png;

                    if (extension == ".jpg" || extension == ".jpeg")
                        format = ImageFormat.Jpeg;
                    else if (extension == ".bmp")
                        format = ImageFormat.Bmp;

                    // Ensure directory exists
                    var directory = Path.GetDirectoryName(filePath);
                    // GetDirectoryName returns an empty string for a bare file name, so the
                    // directory step is skipped and the path is resolved against the current
                    // directory.
                    if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }

                    bitmap.Save(filePath, format);

                    // The size reported here is the size requested from the capture, with no
                    // scaling.
                    var metadata = new FileCaptureMetadata(width, height, format.ToString(), DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"));

                    return JsonConvert.SerializeObject(new FileCaptureResult(true, filePath, metadata), Formatting.Indented);
                }
                finally
                {
                    bitmap?.Dispose();
                }
            }
            catch (Exception ex)
            {
                return JsonConvert.SerializeObject(new CaptureError($"Error capturing viewport to file: {ex.Message}"));
            }
        }

        /// <summary>
        /// Converts a Bitmap to base64 string.
        /// </summary>
        private string ConvertBitmapToBase64(Bitmap bitmap, ImageFormat format)
        {
            // The stream is disposed when the method returns, after ToArray has copied its
            // contents.
            using var ms = new MemoryStream();
            bitmap.Save(ms, format);
            return Convert.ToBase64String(ms.ToArray());
        }

        private static string NormalizeViewName(string requestedView)
        {
            if (string.IsNullOrWhiteSpace(requestedView))
            {
                return string.Empty;
            }

            // Input such as " Two-Point Perspective " becomes "two_point_perspective". The aliases
            // active, current and as_is become empty, which means "no change".
            var normalized = requestedView.Trim().ToLowerInvariant().Replace("-", "_").Replace(" ", "_");
            return normalized switch
            {
                "active" or "current" or "as_is" => string.Empty,
                _ => normalized
            };
        }

        /// <summary>
        /// On failure the out value is set to Perspective only because an out parameter must be
        /// assigned. Callers act on the return value alone.
        /// </summary>
        private static bool TryGetProjection(string requestedView, out DefinedViewportProjection projection)
        {
            switch (requestedView)
            {
                case "top":
                    projection = DefinedViewportProjection.Top;
                    return true;
                case "bottom":
                    projection = DefinedViewportProjection.Bottom;
                    return true;
                case "front":
                    projection = DefinedViewportProjection.Front;
                    return true;
                case "back":
                    projection = DefinedViewportProjection.Back;
                    return true;
                case "left":
                    projection = DefinedViewportProjection.Left;
                    return true;
                case "right":
                // "side" is an alias for the Right projection.
                case "side":
                    projection = DefinedViewportProjection.Right;
                    return true;
                case "perspective":
                    projection = DefinedViewportProjection.Perspective;
                    return true;
                case "two_point_perspective":
                // "two_point" is a short alias for the two-point perspective projection.
                case "two_point":
                    projection = DefinedViewportProjection.TwoPointPerspective;
                    return true;
                default:
                    projection = DefinedViewportProjection.Perspective;
                    return false;
            }
        }

        private static RhinoView FindExistingView(RhinoDoc doc, DefinedViewportProjection projection)
        {
            if (doc == null) return null;

            // Standard views are listed and page views are left out. The first qualifying view in
            // list order wins. Views with no viewport or a zero-size area are skipped.
            foreach (var candidate in doc.Views.GetViewList(true, false))
            {
                var viewport = candidate?.ActiveViewport;
                var size = candidate?.Size ?? System.Drawing.Size.Empty;
                if (viewport == null || size.Width <= 0 || size.Height <= 0)
                {
                    continue;
                }

                if (ViewMatchesProjection(viewport, projection))
                {
                    return candidate;
                }
            }

            return null;
        }

        private static bool ViewMatchesProjection(RhinoViewport viewport, DefinedViewportProjection projection)
        {
            // A two-point view is rejected here, so it matches only a two_point_perspective
            // request.
            if (projection == DefinedViewportProjection.Perspective)
            {
                return viewport.IsPerspectiveProjection && !viewport.IsTwoPointPerspectiveProjection;
            }

            if (projection == DefinedViewportProjection.TwoPointPerspective)
            {
                return viewport.IsTwoPointPerspectiveProjection;
            }

            // A perspective pane never matches a parallel projection request such as top or front.
            if (!viewport.IsParallelProjection)
            {
                return false;
            }

            // A copy is switched to the target projection so the live viewport is never altered.
            // The copy is disposed at the end of the method.
            using var candidate = new RhinoViewport(viewport);
            if (!candidate.SetProjection(projection, null, false))
            {
                return false;
            }

            // A view matches only when both its camera direction and up vector agree with the
            // projection's defaults, so a top view that has been rotated in plan does not match
            // "top".
            return VectorsMatch(viewport.CameraDirection, candidate.CameraDirection) &&
                   VectorsMatch(viewport.CameraUp, candidate.CameraUp);
        }

        private static bool VectorsMatch(Vector3d a, Vector3d b)
        {
            // Vector3d is a struct, so Unitize changes only these local copies. A zero-length
            // vector cannot be unitized and counts as a mismatch.
            if (!a.Unitize() || !b.Unitize())
            {
                return false;
            }

            // For unit vectors the dot product is 1 only when they point the same way. Opposite
            // directions, such as top against bottom, give -1 and do not match.
            return Math.Abs((a * b) - 1.0) < 0.000001;
        }
    }
}
