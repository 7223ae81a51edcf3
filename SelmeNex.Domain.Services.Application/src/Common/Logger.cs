using System;
using System.Collections.Generic;
using System.IO;
using System.Reactive.Disposables;

namespace SelmeNex.Common.Analyser
{
    /// <summary>
    /// Writes each line to the console and to every file opened with WriteToFile. Each call
    /// returns its message, so callers can pass it on as progress text.
    /// </summary>
    public static class Logger
    {
        private static readonly List<TextWriter> Files = new List<TextWriter>();

        public static string LogInfo(string message, string source = null)
        {
            return Write("INFO", message, source, null);
        }

        public static string LogDebug(string message, string source = null)
        {
            return Write("DEBUG", message, source, null);
        }

        public static string LogError(string message, Exception error = null)
        {
            return Write("ERROR", message, null, error);
        }

        public static string LogError(string message, string source, Exception error)
        {
            return Write("ERROR", message, source, error);
        }

        /// <summary>
        /// Appends every later line to the file until the returned handle is disposed.
        /// </summary>
        public static IDisposable WriteToFile(string path)
        {
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            var file = TextWriter.Synchronized(new StreamWriter(path, true) { AutoFlush = true });
            lock (Files)
                Files.Add(file);
            return Disposable.Create(() =>
            {
                lock (Files)
                    Files.Remove(file);
                file.Dispose();
            });
        }

        private static string Write(string level, string message, string source, Exception error)
        {
            var text = error == null ? message : message + ": " + error.GetBaseException().Message;
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {(source == null ? "" : "[" + source + "] ")}{message}"
                       + (error == null ? "" : Environment.NewLine + error);
            Console.WriteLine(line);
            lock (Files)
                foreach (var file in Files)
                    file.WriteLine(line);
            return text;
        }
    }
}
