// Stand-in for the "HttpServer" library's logging (HttpServer.Logging): the server's own messages go to the assigned
// factory, which writes those its filter lets through.
using System;
using System.Collections.Generic;
using System.Linq;

namespace HttpServer.Logging {
    public enum LogLevel { Trace, Debug, Info, Warning, Error }

    /// <summary>Lowest level logged per namespace: the longest namespace a logger's name starts with decides,
    /// else Info.</summary>
    public class LogFilter {
        private readonly Dictionary<string, LogLevel> levels = new Dictionary<string, LogLevel>();

        public void AddNameSpace(string ns, LogLevel level) { levels[ns] = level; }

        public bool CanLog(string name, LogLevel level) {
            string ns = levels.Keys.Where(k => name.StartsWith(k)).OrderByDescending(k => k.Length).FirstOrDefault();
            return level >= (ns == null ? LogLevel.Info : levels[ns]);
        }
    }

    public class ConsoleLogFactory {
        private readonly LogFilter filter;
        public ConsoleLogFactory(LogFilter filter) { this.filter = filter; }

        public void Write(string name, LogLevel level, string message) {
            if (filter.CanLog(name, level))
                Console.WriteLine("{0:HH:mm:ss} {1} {2}: {3}", DateTime.Now, level, name, message);
        }
    }

    public static class LogFactory {
        private static ConsoleLogFactory factory;

        public static void Assign(ConsoleLogFactory logFactory) { factory = logFactory; }

        internal static void Write(string name, LogLevel level, string message) {
            if (factory != null) factory.Write(name, level, message);
        }
    }
}
