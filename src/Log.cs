/*
 * Writes log messages to the console, colored by severity, and also appends them to a file when
 * Config.LogToFile is set. Info, Warning, Error and Exception prefix the message, capture the
 * caller's member name and line number, and pass everything to LogInternal, which writes to the
 * console first. Error and Exception also set HasError. Console output is serialized by one lock
 * and file output by a separate writer lock, so lines and colors from concurrent threads do not
 * interleave.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;

namespace StubInstaller
{
    public class Log
    {
        /// <summary>
        /// Error and Exception set this to true, and nothing in this class resets it, so it records
        /// whether any error was logged.
        /// </summary>
        public static bool HasError = false;
        private static readonly object _consoleLock = new object();
        private static readonly ReaderWriterLockSlim _readWriteLock = new ReaderWriterLockSlim();

        public enum LogLevel
        {
            Error,
            Warning,
            Info
        }

        /// <summary>
        /// The compiler fills memberName and lineNumber at the call site. They are passed on
        /// explicitly so that LogInternal's own caller attributes do not replace them with this
        /// method's name.
        /// </summary>
        public static void Info(string msg, [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = -1)
        {
            LogInternal(msg, LogLevel.Info, memberName, lineNumber);
        }

        public static void Warning(string msg, [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = -1)
        {
            LogInternal("Warning: " + msg, LogLevel.Warning, memberName, lineNumber);
        }

        public static void Error(string msg, [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = -1)
        {
            HasError = true;
            LogInternal("Error: " + msg, LogLevel.Error, memberName, lineNumber);
        }

        public static void Exception(Exception ex, [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = -1)
        {
            HasError = true;
            LogInternal("Exception: " + ex.Message + Environment.NewLine + ex.StackTrace, LogLevel.Error, memberName, lineNumber);
        }

        private static void LogInternal(string message, LogLevel logType, [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = -1)
        {
            WriteToConsole(message, logType); // Always write to console

            if (Config.LogToFile)
            {
                WriteToFile(message, logType, memberName, lineNumber);
            }
        }

        /// <summary>
        /// Holds the writer lock across the directory check and the append, and opens and closes
        /// the file for each message. A failure is reported only to the console and is not
        /// rethrown, and the finally block releases the lock.
        /// </summary>
        private static void WriteToFile(string message, LogLevel logLevel, [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = -1)
        {
            try
            {
                _readWriteLock.EnterWriteLock();

                string filePath = Config.LogFilePath;
                string logDirectoryPath = Path.GetDirectoryName(filePath);

                if (!Directory.Exists(logDirectoryPath))
                {
                    Directory.CreateDirectory(logDirectoryPath);
                }

                using (StreamWriter stream = File.AppendText(filePath))
                {
                    // File lines use UTC with milliseconds and tab-separated level and member.line
                    // fields, while console lines use local time.
                    stream.WriteLine($"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss:fff}\t{logLevel}\t{memberName}.{lineNumber}:\t{message}");
                }
            }
            catch (Exception ex)
            {
                WriteToConsole($"Writing log to file error: {ex.Message}", LogLevel.Error);
            }
            finally
            {
                _readWriteLock.ExitWriteLock();
            }
        }

        private static void WriteToConsole(string message, LogLevel logType)
        {
            // Any console exception is swallowed, so console output cannot make logging throw.
            try
            {
                lock (_consoleLock)
                {
                    // Errors are red and warnings yellow, and Info keeps whatever color is
                    // current.
                    ConsoleColor consoleColor = logType == LogLevel.Error ? ConsoleColor.Red : logType == LogLevel.Warning ? ConsoleColor.Yellow : Console.ForegroundColor;

                    WriteToConsole($"{DateTime.Now}:\t{message} {Environment.NewLine}", consoleColor);
                }
            }
            catch { }
        }

        /// <summary>
        /// Restores the previous color after writing. The caller holds _consoleLock, so no other
        /// thread can change the color in between.
        /// </summary>
        private static void WriteToConsole(string message, ConsoleColor consoleColor)
        {            
            ConsoleColor consoleDefaultColor = Console.ForegroundColor;            
            Console.ForegroundColor = consoleColor;
            Console.WriteLine(message);
            Console.ForegroundColor = consoleDefaultColor;
        }
    }
}
