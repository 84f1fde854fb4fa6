using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using Eto.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.GUI.Widgets;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Raven.Core.Services;
using Raven.WebChat.WebView;
using GH_Canvas = Grasshopper.GUI.Canvas.GH_Canvas;

namespace Raven.WebChat;

/// <summary>
/// A canvas widget that serves as a loading zone for the Raven app.
/// Displays a frost-style button in the bottom right corner of the canvas.
/// </summary>
public class ChatWidget : GH_Widget
{
    private const int ButtonWidth = 120;
    private const int ButtonHeight = 48;
    /// <summary>
    /// Together with MarginBottom, sets the button's distance from the lower-right corner of the
    /// control.
    /// </summary>
    private const int MarginRight = 60; // Keeps the button clear of the GH UI
    private const int MarginBottom = 10;
    private RectangleF _buttonBounds;
    private WebViewPopup _webViewPopup;

    public override string Name => "Raven UI";
    public override string Description => "A button to interact with Raven.";
    /// <summary>
    /// Returns a new blank 24x24 bitmap on every read.
    /// </summary>
    public override Bitmap Icon_24x24 => new(24, 24);
    public override bool Visible { get; set; } = true;

    public ChatWidget()
    {
    }

    /// <summary>
    /// Bounds are recalculated on every paint, so the button follows canvas resizes; hit tests use
    /// the last painted position.
    /// </summary>
    public override void Render(GH_Canvas canvas)
    {
        // Save current transform - we'll draw in screen space
        var originalTransform = canvas.Graphics.Transform;
        // Drawing in control pixels keeps the button fixed on screen and the same size whatever
        // the canvas pan or zoom.
        canvas.Graphics.ResetTransform();

        // Calculate button position in bottom right of canvas viewport (screen space)
        var x = canvas.Width - ButtonWidth - MarginRight;
        var y = canvas.Height - ButtonHeight - MarginBottom;
        _buttonBounds = new RectangleF(x, y, ButtonWidth, ButtonHeight);

        // Enable high quality rendering
        canvas.Graphics.SmoothingMode = SmoothingMode.HighQuality;
        canvas.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        canvas.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;

        // Frost-like appearance: subtle inner fill and a thin border stroke.
        var rect = Rectangle.Round(_buttonBounds);
        using (var fillBrush = new SolidBrush(Color.White))
        {
            canvas.Graphics.FillRectangle(fillBrush, rect);
        }

        using (var borderPen = new Pen(Color.Black, 1f))
        {
            // Shrink by 1px so the stroke stays inside the button
            var strokeRect = new Rectangle(rect.X, rect.Y, Math.Max(1, rect.Width - 1), Math.Max(1, rect.Height - 1));
            canvas.Graphics.DrawRectangle(borderPen, strokeRect);
        }

        // Display "Raven" label inside the button
        string label = "Raven";

        // Draw text using best-fit font based on available space
        using (var textFont = CreateBestFitFont(
                   canvas.Graphics,
                   label,
                   new[]
                   {
                       "Arial", // Sans
                       "Helvetica",
                       "Segoe UI",
                       FontFamily.GenericSansSerif.Name
                   },
                   FontStyle.Bold,
                   _buttonBounds,
                   padding: 8f))
        using (var textBrush = new SolidBrush(Color.Black))
        {
            // The format object is created on every paint and released with it.
            using var format = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center
            };

            canvas.Graphics.DrawString(label, textFont, textBrush, _buttonBounds, format);
        }

        // Restore transform
        canvas.Graphics.Transform = originalTransform;
    }

    /// <summary>
    /// Creates a rounded rectangle path for aesthetic rendering.
    /// </summary>
    private GraphicsPath CreateRoundedRectPath(RectangleF bounds, float radius)
    {
        // The caller owns the returned path and must dispose it.
        var path = new GraphicsPath();
        var diameter = radius * 2f;
        var arcRect = new RectangleF(bounds.Location, new SizeF(diameter, diameter));

        // Top-left corner
        path.AddArc(arcRect, 180, 90);

        // Top-right corner
        arcRect.X = bounds.Right - diameter;
        path.AddArc(arcRect, 270, 90);

        // Bottom-right corner
        arcRect.Y = bounds.Bottom - diameter;
        path.AddArc(arcRect, 0, 90);

        // Bottom-left corner
        arcRect.X = bounds.Left;
        path.AddArc(arcRect, 90, 90);

        path.CloseFigure();
        return path;
    }

    /// <summary>
    /// Creates the best font of a given style that fits inside the provided bounds.
    /// Falls back to generic sans-serif if specific families are unavailable.
    /// </summary>
    private Font CreateBestFitFont(
        Graphics g,
        string text,
        string[] preferredFamilyNames,
        FontStyle style,
        RectangleF bounds,
        float padding)
    {
        // A null label is treated as empty, so MeasureString always receives a string.
        if (string.IsNullOrEmpty(text))
        {
            text = string.Empty;
        }

        // Resolve the first available family in the order provided
        string resolvedFamily = ResolveAvailableFontFamily(preferredFamilyNames);

        // Available space inside the bounds after padding
        float availableHeight = Math.Max(1f, bounds.Height - (padding * 2f));
        float availableWidth = Math.Max(1f, bounds.Width - (padding * 2f));

        // Start with a size close to the button height and shrink until it fits
        float maxStartSize = availableHeight;
        float currentSize = maxStartSize;

        // Iteratively reduce font size until both height and width constraints fit
        for (int i = 0; i < 20; i++) // cap iterations to avoid pathological loops
        {
            using (var testFont = new Font(resolvedFamily, currentSize, style, GraphicsUnit.Point))
            {
                var size = g.MeasureString(text, testFont);

                if (size.Height <= availableHeight && size.Width <= availableWidth)
                {
                    // Optional stretch-up refinement: try a few incremental ups while still fitting
                    float stretched = currentSize;
                    while (true)
                    {
                        // Each growth step adds 5% or 0.5pt, whichever is larger, so the loop
                        // always advances.
                        float attempt = stretched + Math.Max(0.5f, stretched * 0.05f);

                        using (var attemptFont = new Font(resolvedFamily, attempt, style, GraphicsUnit.Point))
                        {
                            var attemptSize = g.MeasureString(text, attemptFont);
                            if (attemptSize.Height > availableHeight || attemptSize.Width > availableWidth)
                            {
                                break;
                            }
                        }

                        stretched = attempt;
                        // Growth stops once the size passes 1.5 times the fitting size, so the
                        // result can be a little above that ratio.
                        if (stretched > currentSize * 1.5f)
                        {
                            // Avoid extreme growth beyond what looks reasonable
                            break;
                        }
                    }

                    return new Font(resolvedFamily, stretched, style, GraphicsUnit.Point);
                }
            }

            // Shrink by a small increment and try again
            currentSize = currentSize - Math.Max(0.5f, currentSize * 0.12f);
            // Stops below 6pt. The fallback then uses 6pt, which may still be too large to fit.
            if (currentSize < 6f)
            {
                break;
            }
        }

        // Fallback to a minimal size to avoid clipping
        return new Font(resolvedFamily, Math.Max(6f, currentSize), style, GraphicsUnit.Point);
    }

    /// <summary>
    /// Attempts to return the first available font family from the preferred list.
    /// If none are available, returns the generic sans-serif family name.
    /// </summary>
    private string ResolveAvailableFontFamily(string[] preferredFamilyNames)
    {
        if (preferredFamilyNames != null)
        {
            foreach (var name in preferredFamilyNames)
            {
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                try
                {
                    // A name that is not installed may map to a substitute family, and that
                    // substitute name is returned instead.
                    using var font = new Font(name, 10f, FontStyle.Regular, GraphicsUnit.Point);
                    if (!string.IsNullOrEmpty(font.Name))
                    {
                        return font.Name;
                    }
                }
                catch
                {
                    // Font not available, try next
                }
            }
        }

        // Reached only when the list is null, or every entry is blank or throws.
        return FontFamily.GenericSansSerif.Name;
    }

    /// <summary>
    /// Mouse handling uses control coordinates because the button was drawn in control pixels.
    /// </summary>
    public override bool Contains(Point pt_control, PointF pt_canvas)
    {
        // Use control coordinates since we're drawing in control space
        return _buttonBounds.Contains(pt_control);
    }

    public override GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        if (_buttonBounds.Contains(e.ControlLocation))
        {
            Instances.CursorServer.AttachCursor(sender, "GH_Click");
            // Capturing on hover keeps the click cursor and stops the canvas from handling the
            // same move.
            return GH_ObjectResponse.Capture;
        }
        return GH_ObjectResponse.Ignore;
    }

    public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        if (IsActivationClick(e))
        {
            try
            {
                Log.Debug("[ChatWidget] Raven button clicked");

                // Ensure we have a valid document context
                var canvas = Grasshopper.Instances.ActiveCanvas;
                var document = canvas?.Document;
                if (document == null)
                {
                    Log.Debug("[ChatWidget] No active document found, creating new one");
                    document = new Grasshopper.Kernel.GH_Document();
                    Grasshopper.Instances.DocumentServer.AddDocument(document);
                    if (Grasshopper.Instances.ActiveCanvas != null)
                    {
                        Grasshopper.Instances.ActiveCanvas.Document = document;
                    }
                }

                // Launch the chat interface
                ChatLauncher.RequestLaunch();

                // Capture the mouse event so GH doesn't do anything else
                return GH_ObjectResponse.Capture;
            }
            catch (Exception ex)
            {
                Log.Error($"[ChatWidget] Unexpected error in RespondToMouseDown: {ex.Message}");
                Log.Error($"[ChatWidget] Stack trace: {ex.StackTrace}");

                // Show a user-friendly error message
                try
                {
                    MessageBox.Show(
                        $"Unexpected error opening Raven Chat:\n\n{ex.Message}\n\nPlease report this issue with the log file.",
                        "Raven Critical Error",
                        MessageBoxType.Error);
                }
                catch
                {
                    Log.Error("[ChatWidget] Failed to show error message to user");
                }

                // Captured on failure as well, so a failed click is not passed on to the canvas.
                return GH_ObjectResponse.Capture;
            }
        }
        return GH_ObjectResponse.Ignore;
    }

    private bool IsActivationClick(GH_CanvasMouseEvent e)
    {
        // Any mouse button inside the bounds counts as a click.
        if (!_buttonBounds.Contains(e.ControlLocation)) return false;
        return true;
    }
}

/// <summary>
/// Configuration helper for the chat widget visibility.
/// </summary>
internal static class ChatWidgetSettings
{
    private const string KeyLastVersion = "Raven.ChatWidget.LastInstalledVersion";
    /// <summary>
    /// Appears to match the settings key formed from the Name "Raven UI", so a rename would make
    /// this key stale.
    /// </summary>
    private const string KeyWidgetVisible = "Widgets.Raven UI.Visible";

    public static void ResetVisibilityOnNewInstall()
    {
        var current = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0.0";
        var last = Instances.Settings.GetValue(KeyLastVersion, string.Empty);
        // Any version change, including a downgrade or a first run with no stored value, sets the
        // widget visible again.
        if (last != current)
        {
            // New install: make widget visible by default and record version
            Instances.Settings.SetValue(KeyWidgetVisible, true);
            Instances.Settings.SetValue(KeyLastVersion, current);
        }
    }
}
