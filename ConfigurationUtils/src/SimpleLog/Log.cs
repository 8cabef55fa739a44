/*
 * A process-wide static logger that stamps each message with time, level and thread id and sends
 * it to the console, an optional Windows event log and an optional append-mode file. The
 * configuration methods write into one private instance, and every level method funnels into
 * Logger, which filters by level, formats the line, then writes it to each active sink. The file
 * sink keeps a running size count and shifts numbered copies of the file when a size cap is
 * reached or a SWAP entry arrives. If the file cannot be opened and buffering was requested, lines
 * collect in memory and each later Logger call retries the open, flushing the buffer when it
 * succeeds.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;

namespace SimpleLog
{
    public class Log : IDisposable
    {
        /// <summary>
        /// Built during type initialization; all static members read and write this object's
        /// fields, so every setting applies to the whole process.
        /// </summary>
        private readonly static Log instance = new Log();

        private Log() { }
        
        /// <summary>
        /// fileLock serializes the file stream, the size counters and the memory buffer; eventLock
        /// keeps the event log reference from being swapped while an entry is written.
        /// </summary>
        private object fileLock = new object();
        private object eventLock = new object();

        /// <summary>
        /// Logger drops any entry whose level compares greater than this threshold, except SWAP.
        /// </summary>
        private LogLevel LogLevel = LogLevel.INFO;
        private bool LogConsole = true;
        private bool LogCaller = true;

        private StreamWriter FileListener;
        private EventLog  EventLogListner;

        private UnhandledExceptionEventHandler UnhandledExceptionDelegate;

        /// <summary>
        /// Arguments are {0} timestamp, {1} level left-aligned in 5 characters, {2} thread id
        /// padded to 4 digits, {3} message, {4} caller suffix; thread 7 at INFO gives "[INFO
        /// :0007]", and the extended form differs only by '+' in place of ':'.
        /// </summary>
        private string LogFormat    = "{0:yyyy-MM-dd HH:mm:ss.fff} [{1,-5}:{2:0000}] {3}{4}";
        private string LogFormatExt = "{0:yyyy-MM-dd HH:mm:ss.fff} [{1,-5}+{2:0000}] {3}{4}";
        private bool   LogExtended;

        /// <summary>
        /// Counted as characters per line plus 2 for the line break; a LogFileMaxSize of 0 turns
        /// off size-based rotation.
        /// </summary>
        private long   LogFileSize;
        private long   LogFileMaxSize;
        private int    LogFileNumber;
        private string LogFileNameFormat;
        private string LogFilePath;
        /// <summary>
        /// Left at 0, RotateLogfile sets it to 5 the first time it runs.
        /// </summary>
        public int MaxRotateCount = 0;

        private StringBuilder LogMemoryBuffer;

        /// <summary>
        /// Non-null only while the file could not be opened with buffering on; Logger calls it on
        /// every entry to retry the open.
        /// </summary>
        private Func<bool> ApplyLogFileListener;

        public static void MakeHeaders()
        {
            MakeHeaders(null);
        }

        public static void MakeHeaders(string logfile)
        {
            if (!string.IsNullOrEmpty(logfile))
                Log.Logger(LogLevel.INFO, "Start logging in file {0} on machine {1} running {2}", logfile, System.Environment.MachineName, System.Environment.OSVersion);
            else
                Log.Logger(LogLevel.INFO, "Start logging on machine {0} running {1}", System.Environment.MachineName, System.Environment.OSVersion);
        }

        public static void OSInformation()
        {
            // Caller output is switched off for these lines and restored afterwards.
            var log_caller = instance.LogCaller;
            instance.LogCaller = false;
            Info("Operating System Information:");
            var osInfo = System.Environment.OSVersion;
            Info("OS Version: " + osInfo.Version);
            Info("OS Platform: " + osInfo.Platform);
            Info("OS SP: " + osInfo.ServicePack);
            Info("OS Version String: " + osInfo.VersionString);

            var ver = osInfo.Version;
            Info("Major version: " + ver.Major);
            Info("Major Revision: " + ver.MajorRevision);
            Info("Minor version: " + ver.Minor);
            Info("Minor Revision: " + ver.MinorRevision);
            Info("Build: " + ver.Build);
            instance.LogCaller = log_caller;
        }

        public static void SetConsoleListener(bool status)
        {
            instance.LogConsole = status;
        }

        public static void SetLogExtended(bool status)
        {
            instance.LogExtended = status;
        }

        public static void SetEventLogListener(EventLog eventlog)
        {
            // Passing null clears the event sink; an event log whose source is not registered is
            // ignored without any message.
            if (eventlog == null || EventLog.SourceExists(eventlog.Source))
                lock (instance.eventLock)
                    instance.EventLogListner = eventlog;
        }

        public static void SetFileListener(string logfile)
        {
            SetFileListener(logfile, 0, 0);
        }

        public static void SetFileListener(string logfile, bool forcerotate)
        {
            SetFileListener(logfile, 0, 0, forcerotate);
        }

        public static void SetFileListener(string logfile, bool forcerotate, bool buffer)
        {
            SetFileListener(logfile, 0, 0, "{0}.{2}{1}", forcerotate, buffer);
        }

        public static void SetFileListener(string logfile, long maxsize, int number)
        {
            SetFileListener(logfile, maxsize, number, "{0}.{2}{1}");
        }

        public static void SetFileListener(string logfile, long maxsize, int number, bool forcerotate)
        {
            SetFileListener(logfile, maxsize, number, "{0}.{2}{1}", forcerotate, false);
        }

        public static void SetFileListener(string logfile, long maxsize, int number, string format)
        {
            SetFileListener(logfile, maxsize, number, format, false, false);
        }

        public static void SetFileListener(string logfile, long maxsize, int number, string format, bool forcerotate, bool buffer = false)
        {
            // A repeat call with the path already in use does nothing, even if the size or count
            // arguments differ.
            if (instance.LogFilePath == logfile)
                return;
            // The closure stores all settings, then rotates when forced or when rotation is on and
            // the existing file already reaches maxsize; with maxsize 1000, number 3 and a
            // 1200-byte file it rotates, otherwise it resumes counting from the file's length.
            Func<bool> applyer = () => {
                lock (instance.fileLock)
                {
                    try
                    {
                        instance.LogFilePath = logfile;
                        instance.LogFileMaxSize = maxsize;
                        instance.LogFileNumber = number;
                        instance.LogFileNameFormat = format;
                        var info = new FileInfo(logfile);
                        if (forcerotate || (number > 0 && info.Exists && info.Length >= maxsize))
                            RotateLogfile();
                        else if (info.Exists)
                            instance.LogFileSize = info.Length;

                        // The new stream is opened before the old one is closed, so a failed open
                        // leaves the previous file in use; any exception makes the closure return
                        // false.
                        var listner = obtainStream(logfile);
                        if (listner != null)
                        {
                            if (instance.FileListener != null)
                                instance.FileListener.Close();
                            instance.FileListener = listner;
                            return true;
                        }
                    }
                    catch (Exception) { }
                }
                return false;
            };

            if (!applyer())
            {
                // The error is logged before the buffer and retry are installed, so that message
                // reaches only the sinks already active.
                if (buffer)
                {
                    Log.Error("Failed to obtain file lock on log-file, writing to memory buffer until a lock can be obtained.");
                    instance.LogMemoryBuffer = new StringBuilder();
                    instance.ApplyLogFileListener = applyer;
                }
                else
                {
                    // Without buffering the failure is logged, not thrown; LogFilePath was already
                    // set by the closure, so calling again with the same path returns at the first
                    // check.
                    var ex = new Exception("Failed to obtain file lock on log-file, aborting configuration.");
                    Log.Error(ex);
                }
            }
        }

        /// <summary>
        /// On Windows, adds an allow rule giving the current user full control of the log file.
        /// </summary>
        private static void setFileAccess(string logfile)
        {
            // Access lists are a Windows matter; elsewhere the file keeps the mode it was made with.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return;
            FileInfo FI = new FileInfo(logfile);
            var SID = WindowsIdentity.GetCurrent().User;
            NTAccount NT = SID.Translate(typeof(NTAccount)) as NTAccount;
            FileSystemAccessRule ACL = new FileSystemAccessRule(NT.ToString(), FileSystemRights.FullControl, AccessControlType.Allow);
            FileSecurity FS = FI.GetAccessControl();
            FS.AddAccessRule(ACL);
            FI.SetAccessControl(FS);
        }

        private static StreamWriter obtainStream(string logfile)
        {
            StreamWriter stream = null;
            // Up to three attempts, sleeping one second after each IOException; returns null if
            // all three fail, while other exception types propagate to the caller.
            for (int i = 0; i < 3; ++i)
            {
                try
                {
                    stream = File.AppendText(logfile);
                    setFileAccess(logfile);

                    // Each line reaches the file as it is written, so the size count tracks the
                    // file closely.
                    stream.AutoFlush = true;
                }
                catch (IOException)
                {
                    System.Threading.Thread.Sleep(1000);
                    continue;
                }
                break;
            }
            return stream;
        }

        public static void SetUnhandledExceptionLogging(bool status)
        {
            AppDomain app = AppDomain.CurrentDomain;
            if (status)
            {
                // The delegate is kept in a field so the same instance can later be unsubscribed;
                // disabling removes the one stored by the most recent enable.
                instance.UnhandledExceptionDelegate = (object obj, UnhandledExceptionEventArgs eventArgs) =>
                {
                    Exception e = (Exception)eventArgs.ExceptionObject;
                    Log.Error(e.ToString());
                };
                app.UnhandledException += instance.UnhandledExceptionDelegate;
            }
            else
            {
                app.UnhandledException -= instance.UnhandledExceptionDelegate;
            }
        }

        public static void SetLogFormat(string format)
        {
            instance.LogFormat = format;
        }

        public static void SetLogLevel(LogLevel level)
        {
            instance.LogLevel = level;
        }

        public static void Rotate(string format, params object[] args)
        {
            // SWAP passes the level filter and forces a file rotation before this line is written.
            Log.Logger(LogLevel.SWAP, format, args);
        }

        /*
         * Info level logging (for informative events during execution)
         */
        public static void Info(Exception ex)
        {
            // The exception overloads put the message and stack trace on separate lines of one
            // entry.
            Logger(LogLevel.INFO, "{0}\n{1}", ex.Message, ex.StackTrace);
        }

        public static void Info(string format, params object[] args)
        {
            Logger(LogLevel.INFO, format, args);
        }

        public static void Info(string message, Exception ex)
        {
            // Produces two entries: the message alone, then the exception.
            Logger(LogLevel.INFO, message);
            Info(ex);
        }

        /*
         * Warning level logging (for events indicating warning problems)
         */
        public static void Warning(Exception ex)
        {
            Logger(LogLevel.WARN, "{0}\n{1}", ex.Message, ex.StackTrace);
        }

        public static void Warning(string format, params object[] args)
        {
            Logger(LogLevel.WARN, format, args);
        }

        public static void Warning(string message, Exception ex)
        {
            Logger(LogLevel.WARN, message);
            Warning(ex);
        }

        /*
         * Error level logging (for events indicating serious errors and/or failure)
         */
        public static void Error(Exception ex)
        {
            Logger(LogLevel.ERROR, "{0}\n{1}", ex.Message, ex.StackTrace);
        }

        public static void Error(string format, params object[] args)
        {
            Logger(LogLevel.ERROR, format, args);
        }

        public static void Error(string message, Exception ex)
        {
            Logger(LogLevel.ERROR, message);
            Error(ex);
        }

        /*
         * Dump content of a data array in hexadecimal format
         */
        public static void Dump(string header, byte[] data, int Offset, int maxLength = -1)
        {
            // Counts the bytes after Offset, capped by maxLength only when it is positive.
            int len = data.Length - Offset;
            if (maxLength > 0)
                len = Math.Min(maxLength, len);

            // Rows round up: 20 bytes give 2 rows, the second holding 4 bytes and 12 three-space
            // gaps so the text column stays aligned.
            int rows = len / 16 + (((len % 16) > 0) ? 1 : 0);
            int n = 0;
            string dumpData = string.Empty;

            for (int r = 0; r < rows; r++)
            {
                string b = string.Empty;
                string t = string.Empty;
                for (int i = 0; i < 16; i++)
                {
                    if (n < len)
                    {
                        b += data[Offset + n].ToString("X2") + " ";
                        // Only printable ASCII (32 to 126) is shown as text; every other byte
                        // appears as '.'.
                        t += (data[Offset + n] >= 32 && data[Offset + n] < 127) ? Convert.ToString(Convert.ToChar(data[Offset + n])) : ".";
                    }
                    else
                    {
                        b += "   ";
                        t += " ";
                    }
                    n++;
                }
                dumpData += b + "     '" + t + "'" + Environment.NewLine;
            }
            dumpData = header + Environment.NewLine + dumpData;
            // The whole dump is logged as one DEBUG entry with the header on its own line.
            Log.Debug(dumpData);
        }

        /*
         * Debug level logging (for expected and usefull events during debugging)
         */        
        public static void Debug(Exception ex)
        {
            Logger(LogLevel.DEBUG, "{0}\n{1}", ex.Message, ex.StackTrace);
        }

        public static void Debug(string format, params object[] args)
        {
            Logger(LogLevel.DEBUG, format, args);
        }

        public static void Debug(string message, Exception ex)
        {
            Logger(LogLevel.DEBUG, message);
            Debug(ex);
        }

        /*
         * Trace level logging (for extended events during debugging)
         */
        [Conditional("DEBUG")]
        public static void Trace(Exception ex)
        {
            // Calls to the Trace overloads are removed at compile time unless the calling code
            // defines DEBUG.
            Logger(LogLevel.TRACE, "{0}\n{1}", ex.Message, ex.StackTrace);
        }

        [Conditional("DEBUG")]
        public static void Trace(string format, params object[] args)
        {
            Logger(LogLevel.TRACE, format, args);
        }

        [Conditional("DEBUG")]
        public static void Trace(string message, Exception ex)
        {
            Logger(LogLevel.TRACE, message);
            Trace(ex);
        }

        public static void UploadLog(string project, string organization, string user, string message)
        {
        }

        /// <summary>
        /// Returns an empty string for any level, so the {4} slot in both formats is always empty.
        /// </summary>
        private static string getCalleeString(int level)
        {
            return "";

        }

        private static void Logger(LogLevel type, string format, params object[] args)
        {
            if (type > instance.LogLevel && type != LogLevel.SWAP)
                return;

            string s = format;
            // Formatting is skipped when no arguments are given, so a message such as "{x}" is
            // logged literally instead of failing as a format string.
            if (args.Length > 0)
                s = string.Format(format, args);

            if (instance.LogExtended)
                s = string.Format(instance.LogFormatExt, DateTime.Now, type, Thread.CurrentThread.ManagedThreadId, s, instance.LogCaller ? getCalleeString(2) : "");
            else
                s = string.Format(instance.LogFormat, DateTime.Now, type, Thread.CurrentThread.ManagedThreadId, s, instance.LogCaller ? getCalleeString(2) : "");

            if (instance.LogConsole)
            {
                try
                {
                    // INFO and SWAP keep the default color; console errors are swallowed so a
                    // missing console does not stop the other sinks.
                    switch (type)
                    {
                        case LogLevel.DEBUG:
                            Console.ForegroundColor = ConsoleColor.Green;
                            break;
                        case LogLevel.TRACE:
                            Console.ForegroundColor = ConsoleColor.White;
                            break;
                        case LogLevel.WARN:
                            Console.ForegroundColor = ConsoleColor.Yellow;
                            break;
                        case LogLevel.ERROR:
                            Console.ForegroundColor = ConsoleColor.Red;
                            break;
                    }
                    Console.WriteLine(s);
                    Console.ResetColor();
                }
                catch { }
            }

            if (instance.EventLogListner != null)
            {
                try
                {
                    lock (instance.eventLock)
                        if (instance.EventLogListner != null)
                            instance.EventLogListner.WriteEntry(s);
                }
                catch { }
            }

            if (instance.ApplyLogFileListener != null)
            {
                // Each call retries the open, which can sleep up to about three seconds when the
                // file stays locked; on success the buffer is written first, then the current
                // line, and both lengths are added to the size count.
                if (instance.ApplyLogFileListener())
                {
                    lock (instance.fileLock)
                    {
                        instance.ApplyLogFileListener = null;
                        instance.LogFileSize += instance.LogMemoryBuffer.Length;
                        instance.FileListener.Write(instance.LogMemoryBuffer.ToString());
                        instance.LogFileSize += s.Length + 2;
                        instance.FileListener.WriteLine(s);
                    }

                }
                else
                {
                    // While the file is still unavailable the line goes only to the memory buffer.
                    lock (instance.fileLock)
                        if (instance.LogMemoryBuffer != null)
                            instance.LogMemoryBuffer.AppendLine(s);
                }
            }
            else
            {
                if (instance.FileListener != null)
                {
                    lock (instance.fileLock)
                    {
                        // Rotates for SWAP, or when a cap is set, the file is non-empty and this
                        // line would reach the cap: with cap 1000, size 990 and a 10-character
                        // line, 990+12 is 1002, so it rotates first; the non-empty check keeps a
                        // single long line from rotating an empty file.
                        if (type == LogLevel.SWAP || (instance.LogFileMaxSize != 0 && instance.LogFileSize > 0 && instance.LogFileSize + s.Length + 2 >= instance.LogFileMaxSize))
                        {
                            // The stream is closed before the files are renamed so the current
                            // file is not held open while it moves.
                            instance.FileListener.Close();
                            instance.FileListener = null;

                            RotateLogfile();

                            // If reopening fails the listener stays null, and file output stops
                            // until a file listener is set up again.
                            instance.FileListener = obtainStream(instance.LogFilePath);

                        }

                        if (instance.FileListener != null)
                        {
                            // Two characters are counted for every line break, whatever the
                            // platform's line ending is.
                            instance.LogFileSize += s.Length + 2; // \r\n is 2 bytes
                            instance.FileListener.WriteLine(s);
                        }
                    }
                }
            }
        }

        private static string getRotateName(string format, string logfilename, int number)
        {
            // Index 0 is the base file itself; other indexes fill the format with {0} path without
            // extension, {1} extension and {2} number, so "logs/app.txt" with "{0}.{2}{1}" and 2
            // gives "logs/app.2.txt".
            if (number == 0)
            {
                return Path.Combine(Path.GetDirectoryName(logfilename), Path.GetFileNameWithoutExtension(logfilename)) + Path.GetExtension(logfilename);
            }
            return string.Format(format, Path.Combine(Path.GetDirectoryName(logfilename), Path.GetFileNameWithoutExtension(logfilename)), Path.GetExtension(logfilename), number);
        }

        private static void RotateLogfile()
        {
            if (instance.MaxRotateCount == 0)
                instance.MaxRotateCount = 5;

            int RotateCounter = 0;
            // Stops at the first missing numbered copy; after the decrement RotateCounter holds
            // how many copies exist in an unbroken run from 1.
            for (RotateCounter = 1; RotateCounter <= instance.MaxRotateCount; RotateCounter++)
            {
                if (!File.Exists(getRotateName(instance.LogFileNameFormat, instance.LogFilePath, RotateCounter)))
                    break;
            }
            RotateCounter = RotateCounter - 1;

            // The last log file will be overwritten
            if (RotateCounter == instance.MaxRotateCount)
            {
                try
                {
                    File.Delete(getRotateName(instance.LogFileNameFormat, instance.LogFilePath, RotateCounter));
                }
                catch (Exception) { }
                RotateCounter--;
            }

            // Moves from the highest index down so no rename overwrites a file not yet moved: with
            // copies 1 and 2, 2 goes to 3, 1 to 2, then the base file to 1.
            for (; RotateCounter >= 0; RotateCounter--)
            {
                try
                {
                    File.Move(getRotateName(instance.LogFileNameFormat, instance.LogFilePath, RotateCounter),
                              getRotateName(instance.LogFileNameFormat, instance.LogFilePath, RotateCounter + 1));
                }
                catch (Exception)
                {
                    // A failed move is logged and the shift continues; when called from Logger the
                    // lock is re-entered on the same thread and the file stream is null, so this
                    // line reaches only the console and event log.
                    Log.Error("Error while rotating log file {0} to {1}", RotateCounter, RotateCounter + 1);
                }
            }
            instance.LogFileSize = 0;
        }

        public static void closeLogFile()
        {
            if (instance.FileListener != null)
                instance.FileListener.Close();
            instance.FileListener = null;
            // Clearing the path lets a later SetFileListener call with the same file pass the
            // first check and reopen it.
            instance.LogFilePath = null;
        }

        public void Dispose()
        {
            // Only the file stream is closed; the other settings and the event log reference stay
            // as they were.
            if (FileListener != null)
                FileListener.Close();
        }
    }
}
