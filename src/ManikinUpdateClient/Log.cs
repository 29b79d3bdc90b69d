/*
 * Appends time-stamped lines to a log file for each run under the user's application data folder,
 * and copies each line to the debugger output. The first write creates the folder, keeps only the
 * newest 100 existing log files, names the new file from the start time and writes a four-line
 * header; later writes reuse that path. Each write opens, appends to and closes the file under a
 * single lock. The Info, Warning and Error overloads format their arguments with String.Format and
 * pass them to WriteRaw, and Error also sets IsError.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace ManikinUpdateClient
{
    /// <summary>
    /// This class do the logging. It does not have any folder configured settings.
    /// </summary>
    public static class Log 
    {
        [DllImport("kernel32.dll")]
        static extern void OutputDebugString(string lpOutputString);

        /// <summary>
        /// A lower value is more severe; WriteRaw drops any message whose value is greater than the
        /// configured level, so with Info (2) all three levels are written.
        /// </summary>
        enum LogLevel
        {
            Error = 0,
            Warning = 1,
            Info = 2
        }
                
        /// <summary>
        /// Stays null until the first message is logged, so FilePath returns null before then.
        /// </summary>
        private static string path = null;
        public static string FilePath
        {
            get { return path; }
        }
        private const string InstallationProgramName = "SimMan 3G Configuration Tool";
        private const string FileSearchPattern = "Log-*.txt";
        private const string TimeFormat = "{0:yyyyMMdd-HHmmss}";
        private const string FileFormat = "Log-{0:yyyyMMdd-HHmmss}.txt";
        private const string LogDirectoryName = "Logs";
        private const int MaxCount = 100;
        private static LogLevel level = LogLevel.Info;
        /// <summary>
        /// Started on the first write; its elapsed milliseconds appear in the brackets of every
        /// line.
        /// </summary>
        private static Stopwatch watch = new Stopwatch();
        private static DateTime startTime;
        private static object lockObject = new object();

        private static bool isError = false;

        /// <summary>
        /// Returns true only on the call that sets the path, which tells WriteRaw to write the
        /// header. WriteRaw calls it inside lockObject so two threads cannot both initialize.
        /// </summary>
        private static bool Initialize()
        {
            if(path!=null)
            {
                return false;
            }
            watch.Start();
            startTime = DateTime.Now;
            string directory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)+ Path.DirectorySeparatorChar + InstallationProgramName+Path.DirectorySeparatorChar+LogDirectoryName;
            if(!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            List<string> files = new List<string>(Directory.GetFiles(directory,FileSearchPattern));

            // The names embed yyyyMMdd-HHmmss, so sorting them by name puts the oldest first.
            files.Sort();
            if(files.Count>MaxCount)
            {
                // E.g. with 103 files, the first 3 in sorted order are deleted and 100 remain.
                foreach(string file in files.GetRange(0,files.Count-MaxCount))
                {
                    File.Delete(file);
                }
            }
            // The time stamp goes down to the second, so the file is named from the moment of the
            // first logged message.
            Log.path = directory+Path.DirectorySeparatorChar+String.Format(FileFormat,startTime);
            return true;
        }

        private static void WriteRawLine(StreamWriter writer,LogLevel level,string message)
        {
            // Produces lines such as "[1523 Info] message".
            string st = String.Format("[{0} {1}] {2}",watch.ElapsedMilliseconds, level.ToString(), message);
            OutputDebugString(st);
            writer.WriteLine(st);
        }


        private static void WriteRaw(LogLevel requestedLevel, string message)
        {
            if(requestedLevel > level)
            {
                return;
            }
            lock (lockObject)
            {
                bool first = Initialize();

                // The file is reopened in append mode for each message, so it is closed between
                // writes and other readers can open it.
                using (StreamWriter writer = new StreamWriter(path, true))
                {
                    if (first)
                    {
                        WriteRawLine(writer, LogLevel.Info, "Log started");
                        WriteRawLine(writer, LogLevel.Info, "Date:" + String.Format(TimeFormat, startTime));
                        WriteRawLine(writer, LogLevel.Info, "File:" + path);
                        WriteRawLine(writer, LogLevel.Info, "Value enclosed in square brackets is milliseconds since program start and log level");
                    }
                    WriteRawLine(writer, requestedLevel, message);
                    writer.Flush();
                }
            }
        }

        /// <summary>
        /// ex.ToString() includes the exception type, message and stack trace.
        /// </summary>
        private static string GetExceptionText(Exception ex, string message)
        {
            return message+": "+ex.ToString();
        }

        public static void Info(string format)
        {
            WriteRaw(LogLevel.Info, format);
        }

        public static void Info(string format, object arg0)
        {
            Info(String.Format(format, arg0));
        }

        public static void Info(string format, object arg0, object arg1)
        {
            Info(String.Format(format, arg0, arg1));
        }

        public static void Info(string format, object arg0, object arg1, object arg2)
        {
            Info(String.Format(format, arg0, arg1, arg2));
        }

        public static void Info(string format, object arg0, object arg1,object arg2, object arg3)
        {
            Info(String.Format(format, arg0, arg1, arg2, arg3));
        }

        public static void Info(string format, params object[] args)
        {
            Info(String.Format(format, args));
        }

        public static void Info(Exception ex, String message)
        {
            Info(GetExceptionText(ex,message));
        }


        public static void Warning(string format)
        {
            WriteRaw(LogLevel.Warning, format);
        }

        public static void Warning(string format, object arg0)
        {
            Warning(String.Format(format, arg0));
        }

        public static void Warning(string format, object arg0, object arg1)
        {
            Warning(String.Format(format, arg0, arg1));
        }

        public static void Warning(string format, object arg0, object arg1, object arg2)
        {
            Warning(String.Format(format, arg0, arg1, arg2));
        }

        public static void Warning(string format, object arg0, object arg1, object arg2, object arg3)
        {
            Warning(String.Format(format, arg0, arg1, arg2, arg3));
        }

        public static void Warning(string format, params object[] args)
        {
            Warning(String.Format(format, args));
        }

        public static void Warning(Exception ex, String message)
        {
            Warning(GetExceptionText(ex, message));
        }

        /// <summary>
        /// Set by any Error call and cleared only through this setter, so callers can check whether
        /// an error has been logged since they last reset it.
        /// </summary>
        public static bool IsError
        {
            get
            {
                return isError;
            }
            set
            {
                isError = value;
            }
        }

        public static void Error(string format)
        {
            IsError = true;
            WriteRaw(LogLevel.Error, format);
        }

        public static void Error(string format, object arg0)
        {
            Error(String.Format(format, arg0));
        }

        public static void Error(string format, object arg0, object arg1)
        {
            Error(String.Format(format, arg0, arg1));
        }

        public static void Error(string format, object arg0, object arg1, object arg2)
        {
            Error(String.Format(format, arg0, arg1, arg2));
        }

        public static void Error(string format, object arg0, object arg1, object arg2, object arg3)
        {
            Error(String.Format(format, arg0, arg1, arg2, arg3));
        }

        public static void Error(string format, params object[] args)
        {
            Error(String.Format(format, args));
        }
        public static void Error(Exception ex, String message)
        {
            Error(GetExceptionText(ex, message));
        }
    }
}
