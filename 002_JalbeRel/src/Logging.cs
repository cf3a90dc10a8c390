/*
 * Writes log messages through Microsoft.Extensions.Logging, each prefixed with the thread id,
 * source file name, calling member and line, and can also forward them to a server through a
 * callback. The static delegates SendToServer and LogLevel are shared settings assigned outside
 * these files; when either is unset, level-filtered forwarding does not happen. Each message-only
 * overload hands off to the overload that takes an exception, passing null, and that overload
 * builds the text, logs it locally, then decides whether to forward it. Error and Critical are
 * forwarded whatever the configured level.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace JalbeRel
{
    /// <summary>
    /// Supplies the current server threshold as text; it is lower-cased before comparison, so
    /// "Debug" and "DEBUG" match the same cases.
    /// </summary>
    public delegate string GetLevel();

    /// <summary>
    /// Sends one already-formatted message with a level name such as "info" or "error".
    /// </summary>
    public delegate Task HttpLog(string level, string message);

    public class Logging
    {
        
        /// <summary>
        /// Left null, nothing is sent, because every send goes through a null-conditional Invoke.
        /// The returned task is not awaited, so logging does not wait for the send to finish.
        /// </summary>
        public static HttpLog SendToServer;
 
        /// <summary>
        /// When null or returning an unmatched value, Info, Warn, Debug and Trace send nothing to
        /// the server.
        /// </summary>
        public static GetLevel LogLevel;

        /// <summary>
        /// Shared by both CreateLogger methods, so their loggers come from one factory.
        /// </summary>
        public static ILoggerFactory LoggerFactory { get; } = new LoggerFactory();

        public static ILogger CreateLogger<T>() { return LoggerFactory.CreateLogger<T>(); }

        public static ILogger CreateLogger(string loggerName) { return LoggerFactory.CreateLogger(loggerName); }

    }

    public static class LoggingExtensions
    {
        /// <summary>
        /// Caller details are forwarded explicitly; otherwise the inner call would record this
        /// wrapper's member, file and line instead of the real caller's.
        /// </summary>
        public static void Info(this ILogger l, string message, bool sendToServer = true, [CallerMemberName] string caller = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
        {
            // Passing null selects the exception overload, since null cannot bind to the bool
            // parameter of this one.
            l.Info(message, null, sendToServer, caller, file, line);
        }

        public static void Warn(this ILogger l, string message, bool sendToServer = true, [CallerMemberName] string caller = "", [CallerFilePath] string file = "",
            [CallerLineNumber] int line = 0)
        {
            l.Warn(message, null, sendToServer, caller, file, line);
        }

        public static void Error(this ILogger l, string message, bool sendToServer = true, [CallerMemberName] string caller = "", [CallerFilePath] string file = "",
            [CallerLineNumber] int line = 0)
        {
            l.Error(message, null, sendToServer, caller, file, line);
        }

        public static void Debug(this ILogger l, string message, bool sendToServer = true, [CallerMemberName] string caller = "", [CallerFilePath] string file = "",
            [CallerLineNumber] int line = 0)
        {
            l.Debug(message, null, sendToServer, caller, file, line);
        }

        public static void Trace(this ILogger l, string message, bool sendToServer = true, [CallerMemberName] string caller = "", [CallerFilePath] string file = "",
            [CallerLineNumber] int line = 0)
        {
            l.Trace(message, null, sendToServer, caller, file, line);
        }

        public static void Critical(this ILogger l, string message, bool sendToServer = true, [CallerMemberName] string caller = "", [CallerFilePath] string file = "",
            [CallerLineNumber] int line = 0)
        {
            l.Critical(message, null, sendToServer, caller, file, line);
        }

        public static void Info(this ILogger l, string message, System.Exception e, bool sendToServer = true, [CallerMemberName] string caller = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
        {
            var logmsg = GetPrefix(caller, file, line) + message;

            if (e != null)
            {
                // The exception text is added to the string itself, so the same full text is
                // logged locally and sent to the server.
                logmsg += FormatException(e);
                l.LogInformation(logmsg, e);
            }
            else
            {
                l.LogInformation(logmsg);
            }

            if (sendToServer)
            {
                // Sent when the threshold is trace, debug or info; a threshold of "warn" drops it.
                var level = Logging.LogLevel?.Invoke()?.ToLower();
                switch (level)
                {
                    case "trace":
                    case "debug":
                    case "info":
                        Logging.SendToServer?.Invoke("info", logmsg);
                        break;
                }
            }
        }

        public static void Warn(this ILogger l, string message, System.Exception e, bool sendToServer = true, [CallerMemberName] string caller = "", [CallerFilePath] string file = "",
            [CallerLineNumber] int line = 0)
        {
            var logmsg = GetPrefix(caller, file, line) + message;

            if (e != null)
            {
                logmsg += FormatException(e);
                l.LogWarning(logmsg, e);
            }
            else
            {
                l.LogWarning(logmsg);
            }

            if (sendToServer)
            {
                // Sent for any threshold up to and including warn.
                var level = Logging.LogLevel?.Invoke()?.ToLower();
                switch (level)
                {
                    case "trace":
                    case "debug":
                    case "info":
                    case "warn":
                        Logging.SendToServer?.Invoke("warn", logmsg);
                        break;
                }
            }
        }

        public static void Error(this ILogger l, string message, System.Exception e, bool sendToServer = true, [CallerMemberName] string caller = "", [CallerFilePath] string file = "",
            [CallerLineNumber] int line = 0)
        {
            var logmsg = GetPrefix(caller, file, line) + message;

            if (e != null)
            {
                logmsg += FormatException(e);
                l.LogError(logmsg, e);
            }
            else
            {
                l.LogError(logmsg);
            }

            if (sendToServer)
            {
                // No threshold check: errors are always passed to the callback when sendToServer
                // is true.
                Logging.SendToServer?.Invoke("error", logmsg);
            }
        }

        public static void Debug(this ILogger l, string message, System.Exception e, bool sendToServer = true, [CallerMemberName] string caller = "", [CallerFilePath] string file = "",
            [CallerLineNumber] int line = 0)
        {
            var logmsg = GetPrefix(caller, file, line) + message;

            if (e != null)
            {
                logmsg += FormatException(e);
                l.LogDebug(logmsg, e);
            }
            else
            {
                l.LogDebug(logmsg);
            }

            if (sendToServer)
            {
                // Sent only when the threshold is trace or debug.
                var level = Logging.LogLevel?.Invoke()?.ToLower();
                switch (level)
                {
                    case "trace":
                    case "debug":
                        Logging.SendToServer?.Invoke("debug", logmsg);
                        break;
                }
            }
        }

        public static void Trace(this ILogger l, string message, System.Exception e, bool sendToServer = true, [CallerMemberName] string caller = "", [CallerFilePath] string file = "",
            [CallerLineNumber] int line = 0)
        {
            var logmsg = GetPrefix(caller, file, line) + message;

            if (e != null)
            {
                logmsg += FormatException(e);
                l.LogTrace(logmsg, e);
            }
            else
            {
                l.LogTrace(logmsg);
            }

            if (sendToServer)
            {
                // Sent only when the threshold is exactly trace, the lowest level.
                var level = Logging.LogLevel?.Invoke()?.ToLower();
                switch (level)
                {
                    case "trace":
                        Logging.SendToServer?.Invoke("trace", logmsg);
                        break;
                }
            }
        }

        public static void Critical(this ILogger l, string message, System.Exception e, bool sendToServer = true, [CallerMemberName] string caller = "", [CallerFilePath] string file = "",
            [CallerLineNumber] int line = 0)
        {
            var logmsg = GetPrefix(caller, file, line) + message;

            if (e != null)
            {
                logmsg += FormatException(e);
                l.LogCritical(logmsg, e);
            }
            else
            {
                l.LogCritical(logmsg);
            }

            if (sendToServer)
            {
                // Reported to the server under the "error" name, as there is no separate critical
                // level in the forwarded names.
                Logging.SendToServer?.Invoke("error", logmsg);
            }
        }

        private static string GetPrefix(string caller, string file, int line)
        {
            // "D2" pads to at least two digits, so thread 7 becomes "07" while 123 stays "123".
            string threadId = Thread.CurrentThread.ManagedThreadId.ToString("D2");
            // Relies on the compiler-supplied absolute path; Uri segments give the last path part,
            // for example "Worker.cs", and the extension is then removed. A relative or empty path
            // makes the Uri constructor throw.
            string fileName = System.IO.Path.GetFileNameWithoutExtension(new Uri(file).Segments.Last());
            return "T" + threadId + " " + fileName + ":" + caller + "(" + line.ToString() + ") ";
        }

        private static string FormatException(System.Exception e)
        {
            // Starts the exception on its own line and indents each of its following lines by two
            // spaces, so the stack trace stands apart from the prefixed message.
            return Environment.NewLine + e.ToString().Replace(Environment.NewLine, Environment.NewLine + "  ");
        }
    }
}
