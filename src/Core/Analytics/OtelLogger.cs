/*
 * Sends the plugin's log records to an OTLP/HTTP endpoint through Microsoft.Extensions.Logging
 * with the OpenTelemetry provider. Initialize stores one logger factory and logger in static
 * fields and then raises a volatile flag. Each Log method goes through Emit, which does nothing
 * until that flag is up, caps the message and attributes, and passes them to the logger as a
 * LogState list. Shutdown lowers the flag before disposing the factory, and it also runs on
 * process exit. Initialize, Emit and Shutdown swallow every exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using OpenTelemetry;
using OpenTelemetry.Exporter;
using OpenTelemetry.Logs;
using OpenTelemetry.Resources;

namespace Raven.Core.Analytics;

internal static class OtelLogger
{
    // The instrumentation scope name used for every record emitted by the plugin.
    private const string ScopeName = "rvn.otel.plugin";

    /// <summary>
    /// Truncate cuts the body and each attribute value to these character lengths, and Emit keeps
    /// at most MaxAttributeCount attributes.
    /// </summary>
    private const int MaxBodyLength = 8 * 1024;
    private const int MaxAttributeValueLength = 4 * 1024;
    private const int MaxAttributeCount = 32;

    private static ILoggerFactory? _loggerFactory;
    private static ILogger? _logger;
    private static volatile bool _initialized;

    internal static void Initialize(
        string endpoint,
        Dictionary<string, string>? resourceAttributes,
        string? authHeader = null,
        Severity minimumSeverity = Severity.Info)
    {
        // If anything throws before _initialized is set, the flag stays false and every Log call
        // is a no-op.
        try
        {
            // The caller passes the full OTLP/HTTP endpoint; it is used as-is.
            var logEndpoint = endpoint;

            var resource = ResourceBuilder.CreateDefault();
            if (resourceAttributes != null)
            {
                resource.AddAttributes(resourceAttributes.Select(
                    kvp => new KeyValuePair<string, object>(kvp.Key, kvp.Value)));
            }

            var minimumLevel = ToLogLevel(minimumSeverity);

            var factory = LoggerFactory.Create(builder =>
            {
                builder.SetMinimumLevel(minimumLevel);
                builder.AddOpenTelemetry(opts =>
                {
                    // Keep the formatted message as the record body; scopes are not used.
                    opts.IncludeFormattedMessage = true;
                    opts.IncludeScopes = false;

                    opts.SetResourceBuilder(resource);

                    opts.AddOtlpExporter((exp, processorOpts) =>
                    {
                        exp.Endpoint = new Uri(logEndpoint);
                        exp.Protocol = OtlpExportProtocol.HttpProtobuf;
                        // authHeader becomes the whole Authorization header value; when it is null
                        // or empty, no header is sent.
                        if (!string.IsNullOrEmpty(authHeader))
                            exp.Headers = $"Authorization={authHeader}";
                        processorOpts.ExportProcessorType = ExportProcessorType.Batch;
                    });
                });
            });

            _loggerFactory = factory;
            _logger = factory.CreateLogger(ScopeName);
            _initialized = true;

            AppDomain.CurrentDomain.ProcessExit += (_, __) => Shutdown();

            // Runs after _initialized is set, so this first record passes the Emit check.
            LogInfo("Plugin logger initialized.");
        }
        catch
        {
            // Telemetry is best-effort. A failure to wire OTel must never
            // propagate into the plugin's own load path.
        }
    }

    internal static void LogError(string message, Exception? ex = null, Dictionary<string, string>? attributes = null)
    {
        Emit(LogLevel.Error, message, attributes, ex);
    }

    internal static void LogWarn(string message, Dictionary<string, string>? attributes = null)
    {
        Emit(LogLevel.Warning, message, attributes);
    }

    internal static void LogInfo(string message, Dictionary<string, string>? attributes = null)
    {
        Emit(LogLevel.Information, message, attributes);
    }

    internal static void LogDebug(string message, Dictionary<string, string>? attributes = null)
    {
        Emit(LogLevel.Debug, message, attributes);
    }

    internal static void Shutdown()
    {
        try
        {
            // Lowered first so that Emit stops before the factory is disposed; a second call finds
            // null fields and does nothing.
            _initialized = false;
            _loggerFactory?.Dispose();
            _loggerFactory = null;
            _logger = null;
        }
        catch { }
    }

    private static void Emit(LogLevel level, string message, Dictionary<string, string>? attributes, Exception? exception = null)
    {
        if (!_initialized) return;
        // Read into a local so that a Shutdown nulling _logger after the check can't cause a null
        // dereference below.
        var logger = _logger;
        if (logger is null) return;

        try
        {
            var body = Truncate(message, MaxBodyLength);

            // Build a state list that carries the structured extras as
            // key/value pairs for the exporter.
            var state = new List<KeyValuePair<string, object?>>();
            if (attributes != null)
            {
                // Keeps the first 32 pairs in the dictionary's enumeration order and drops the
                // rest silently; null values become empty strings.
                foreach (var kvp in attributes.Take(MaxAttributeCount))
                {
                    state.Add(new KeyValuePair<string, object?>(kvp.Key, Truncate(kvp.Value ?? "", MaxAttributeValueLength)));
                }
            }

            // The formatter ignores state and exception and returns the truncated message as the
            // record body.
            logger.Log(level, default(EventId), new LogState(state), exception, (_, _) => body);
        }
        catch
        {
            // See note on Initialize — never let telemetry break the
            // plugin's host grasshopper process.
        }
    }

    /// <summary>
    /// Info and any value outside the four names fall to Information; the numeric values of
    /// Severity never reach the logger.
    /// </summary>
    private static LogLevel ToLogLevel(Severity severity) => severity switch
    {
        Severity.Debug => LogLevel.Debug,
        Severity.Warn => LogLevel.Warning,
        Severity.Error => LogLevel.Error,
        _ => LogLevel.Information
    };

    internal enum Severity
    {
        Debug = 5,
        Info = 9,
        Warn = 13,
        Error = 17,
    }

    private static string Truncate(string value, int max)
    {
        // Null or empty input comes back unchanged. With max 8192, a 10000-character message keeps
        // its first 8177 characters plus the 15-character marker, 8192 in all.
        if (string.IsNullOrEmpty(value) || value.Length <= max) return value;
        const string marker = "... [truncated]";
        // If max leaves no room for the marker, the value is cut to max characters with no marker.
        if (max <= marker.Length) return value.Substring(0, max);
        return value.Substring(0, max - marker.Length) + marker;
    }

    /// <summary>
    /// A read-only list used as the log "state" so the exporter
    /// pulls each key/value pair through as an attribute.
    /// </summary>
    private sealed class LogState : IReadOnlyList<KeyValuePair<string, object?>>
    {
        private readonly List<KeyValuePair<string, object?>> _items;

        internal LogState(List<KeyValuePair<string, object?>> items)
        {
            _items = items;
        }

        public KeyValuePair<string, object?> this[int index] => _items[index];

        public int Count => _items.Count;

        public IEnumerator<KeyValuePair<string, object?>> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }
}
