using System;

namespace Raven.Core.Services
{
    /// <summary>
    /// Plain process-wide log sink. Info and Error lines go to standard error; Debug lines only
    /// when the environment variable RAVEN_DEBUG is set to a non-empty value.
    /// </summary>
    public static class Log
    {
        private const string DebugVariable = "RAVEN_DEBUG";

        public static void Debug(string message)
        {
            // Read on each call, so debug output can be switched on without restarting the host.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(DebugVariable)))
                return;
            Write("DEBUG", message);
        }

        public static void Info(string message)
        {
            Write("INFO", message);
        }

        public static void Error(string message)
        {
            Write("ERROR", message);
        }

        private static void Write(string level, string message)
        {
            try
            {
                // Console.Error is synchronized, so lines from several threads never interleave.
                Console.Error.WriteLine($"[Raven {level}] {message}");
            }
            catch
            {
                // Logging must never break the caller.
            }
        }
    }
}
