/*
 * Runs when Grasshopper loads the plugin. It resets pending run state and chat widget visibility,
 * sets up the log exporter with service and device attributes, and defers startup telemetry and an
 * optional chat auto-open to the first Rhino idle event. It then gives each canvas a chat widget,
 * a group notes widget and a tag artist. This happens on every WidgetListCreated event, and also
 * right away for a canvas that is already active. Three weak tables keyed by canvas record what
 * was attached, so repeated events add nothing twice and entries go away with their canvas.
 */
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.GUI.Widgets;
using Grasshopper.Kernel;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Raven.CanvasUI;
using Raven.Core.Analytics;
using Raven.Core.Configuration;
using Raven.Core.Services;
using Raven.WebChat;
using Rhino;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.UI;

namespace Raven.Core;
public class Raven_AssemblyPriority : GH_AssemblyPriority
{
    /// <summary>
    /// Static flags that keep each idle handler subscribed at most once per process, even if
    /// PriorityLoad runs more than once.
    /// </summary>
    private static bool telemetryScheduled = false;
    private static bool autoOpenScheduled = false;
    /// <summary>
    /// Weak tables mark open canvases as already equipped without keeping a closed canvas from
    /// being collected.
    /// </summary>
    private static readonly ConditionalWeakTable<GH_Canvas, GroupNotesWidget> _groupNotesWidgets = new ConditionalWeakTable<GH_Canvas, GroupNotesWidget>();
    private static readonly ConditionalWeakTable<GH_Canvas, RavenCanvasArtist> _canvasArtists = new ConditionalWeakTable<GH_Canvas, RavenCanvasArtist>();
    private static readonly ConditionalWeakTable<GH_Canvas, ChatWidget> _chatWidgets = new ConditionalWeakTable<GH_Canvas, ChatWidget>();

    public override GH_LoadingInstruction PriorityLoad()
    {
        // Initialize UI thread dispatcher first
        RavenUiThread.Initialize();
        PendingRunReviewService.ClearAll();
        PendingRunHighlightService.ClearAll();
        ChatWidgetSettings.ResetVisibilityOnNewInstall();
        // Any failure while building logging attributes or starting the logger is swallowed, so
        // the plugin still loads.
        try
        {
            var version = typeof(Raven_AssemblyPriority).Assembly.GetName().Version?.ToString() ?? "unknown";
            var deployment = AppSettingsService.IsLocal ? "local" : "prod";
            var attributes = new Dictionary<string, string>
            {
                ["service.name"] = "raven-plugin",
                ["service.version"] = version,
                ["service.deployment"] = deployment
            };
            var installId = MachineIdService.GetInstallId();
            // Device ids are added only when non-blank, so an empty id never becomes a log
            // attribute.
            if (!string.IsNullOrWhiteSpace(installId))
            {
                attributes["device.install_id"] = installId;
            }
            var machineId = MachineIdService.GetHashedMachineId();
            if (!string.IsNullOrWhiteSpace(machineId))
            {
                attributes["device.machine_id"] = machineId;
            }

            // Local builds send logs to a collector on this machine with no auth header; other
            // builds send to the remote service with a bearer header.
            var endpoint = AppSettingsService.IsLocal
                ? "http://localhost:4318/v1/logs"
                : "https://eu.i.posthog.com/i/v1/logs";
            var authHeader = AppSettingsService.IsLocal
                ? null
                : "Bearer <POSTHOG_PROJECT_API_KEY>";
            OtelLogger.Initialize(endpoint, attributes, authHeader, OtelLogger.Severity.Info);
        }
        catch { }
        // Defer network telemetry until Rhino is idle
        if (!telemetryScheduled)
        {
            telemetryScheduled = true;
            // The handler is assigned to a variable before the lambda is built so the lambda can
            // unsubscribe itself; it therefore runs on the first idle event only.
            EventHandler onIdle = null;
            onIdle = (s, e) =>
            {
                try { RhinoApp.Idle -= onIdle; } catch { }
                try { StartupTelemetryService.TriggerQuietly(); } catch { }
            };
            try { RhinoApp.Idle += onIdle; } catch { }
        }

        // Chat auto-open uses the same one-shot idle pattern, gated by an environment flag.
        ScheduleAutoOpenIfRequested();
        // Install canvas creation handler to add overlay menu when ready
        Instances.CanvasCreated += OnCanvasCreated;
        // Ensure chat widget is available
        GH_Canvas.WidgetListCreated += (sender, args) =>
        {
            // Runs for every canvas whose widget list is built; the Ensure methods skip any canvas
            // already recorded in their table.
            try
            {
                var c = sender as GH_Canvas;
                if (c != null)
                {
                    EnsureChatWidget(c, args);
                    EnsureGroupNotesWidget(c, args);
                    EnsureRavenCanvasArtist(c);
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Error creating widgets via event: " + ex.Message);
            }
        };
        // Also try to add to active canvas if already open
        var activeCanvas = Instances.ActiveCanvas;
        // A canvas that existed before this load would miss WidgetListCreated, so it is equipped
        // directly using its current Widgets list.
        if (activeCanvas != null)
        {
            try
            {
                EnsureChatWidget(activeCanvas, activeCanvas?.Widgets);
                EnsureGroupNotesWidget(activeCanvas, activeCanvas?.Widgets);
                EnsureRavenCanvasArtist(activeCanvas);
            }
            catch { }
        }
        return GH_LoadingInstruction.Proceed;
    }

    private static void ScheduleAutoOpenIfRequested()
    {
        // Returns early when already scheduled or when RAVEN_AUTO_OPEN is not set to a truthy
        // value.
        if (autoOpenScheduled || !IsTruthyEnvironmentFlag("RAVEN_AUTO_OPEN"))
        {
            return;
        }

        autoOpenScheduled = true;
        EventHandler onIdle = null;
        onIdle = (s, e) =>
        {
            try { RhinoApp.Idle -= onIdle; } catch { }
            try { ChatLauncher.Launch(); } catch (Exception ex) { RhinoApp.WriteLine("Raven: Failed to auto-open chat - " + ex.Message); }
        };
        try { RhinoApp.Idle += onIdle; } catch { }
    }

    private static bool IsTruthyEnvironmentFlag(string key)
    {
        try
        {
            var value = Environment.GetEnvironmentVariable(key)?.Trim();
            // Trimmed and compared ignoring case against 1, true or yes; for example " Yes " gives
            // true, "on" gives false, and an unset variable gives null and so false.
            return string.Equals(value, "1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private static void OnCanvasCreated(GH_Canvas canvas)
    {
        // Unsubscribe to avoid multiple installs
        Instances.CanvasCreated -= OnCanvasCreated;
        // The handler has already unsubscribed, so only the first canvas creation gets here; if
        // the document editor is null at that moment, the menus are not installed.
        var documentEditor = Instances.DocumentEditor;
        if (documentEditor == null) return;
        try
        {
            NicknameOverlayMenu.Install(documentEditor);
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine("Raven: Failed to install nickname overlay menu - " + ex.Message);
        }
        // Each menu has its own try block, so a failure in one does not stop the other.
        try
        {
            GroupNotesMenu.Install(documentEditor);
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine("Raven: Failed to install group notes menu - " + ex.Message);
        }
    }

    private static void EnsureChatWidget(GH_Canvas canvas, object widgetArg)
    {
        if (canvas == null) return;

        bool already = false;
        // A lookup that throws counts as not yet equipped.
        try { already = _chatWidgets.TryGetValue(canvas, out var existing); } catch { already = false; }
        if (already) return;

        var widget = new ChatWidget();
        // The canvas is recorded before the add below, so later calls skip it even if that add
        // throws.
        try { _chatWidgets.Add(canvas, widget); } catch { }
        try
        {
            // The event argument is used when it is the widget list itself; otherwise the widget
            // goes into the canvas's own Widgets collection.
            var dynamicList = widgetArg as List<GH_Widget>;
            if (dynamicList != null) dynamicList.Add(widget);
            else if (canvas.Widgets != null) canvas.Widgets.Add(widget);
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine("Error adding ChatWidget to canvas: " + ex.Message);
        }
    }

    private static void EnsureGroupNotesWidget(GH_Canvas canvas, object widgetArg)
    {
        if (canvas == null) return;

        bool already = false;
        try { already = _groupNotesWidgets.TryGetValue(canvas, out var existing); } catch { already = false; }
        if (already) return;

        // Same pattern as the chat widget, except that errors while adding are ignored without a
        // message.
        var widget = new GroupNotesWidget();
        try { _groupNotesWidgets.Add(canvas, widget); } catch { }
        try
        {
            var dynamicList = widgetArg as List<GH_Widget>;
            if (dynamicList != null) dynamicList.Add(widget);
            else if (canvas.Widgets != null) canvas.Widgets.Add(widget);
        }
        catch { }
    }

    private static void EnsureRavenCanvasArtist(GH_Canvas canvas)
    {
        if (canvas == null) return;

        bool already = false;
        try { already = _canvasArtists.TryGetValue(canvas, out var existing); } catch { already = false; }
        if (already) return;

        var artist = new RavenCanvasArtist();
        // Recording and registering share one try block, so if Add throws, AddTagArtist is not
        // called.
        try
        {
            _canvasArtists.Add(canvas, artist);
            canvas.AddTagArtist(artist);
        }
        catch { }
    }
}
