// Stand-in for the outside library Common (Common.Utilities logging): event and error lines appended
// to Logs/Event_yyyyMMdd.log and Logs/Error_yyyyMMdd.log beside the program.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace Common.Utilities
{
    public class EventLog
    {
        public readonly string Line;

        public EventLog(string function, string message)
        {
            Line = String.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}", DateTime.Now, function, message);
        }
    }

    public class ErrorLog
    {
        public readonly string Line;

        public ErrorLog(string message) : this("", message)
        {
        }

        public ErrorLog(string function, string message)
        {
            Line = String.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}", DateTime.Now, function, message);
        }
    }

    public static class WriteLog
    {
        static readonly object fileLock = new object();

        public static void WriteEventLog(string function, string message)
        {
            Append("Event", new EventLog(function, message).Line);
        }

        public static void WriteErrorLog(string message)
        {
            Append("Error", new ErrorLog(message).Line);
        }

        internal static void Append(string kind, string line)
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
            lock (fileLock)
            {
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, String.Format("{0}_{1:yyyyMMdd}.log", kind, DateTime.Now)), line + Environment.NewLine);
            }
        }
    }

    /// <summary>
    /// A background thread writes the queued lines; what is still queued is written when the process exits.
    /// </summary>
    public class ThreadWriteToFile
    {
        readonly BlockingCollection<Tuple<string, string>> queue = new BlockingCollection<Tuple<string, string>>();

        public ThreadWriteToFile()
        {
            var writer = new Thread(() =>
            {
                foreach (var item in queue.GetConsumingEnumerable())
                    WriteLog.Append(item.Item1, item.Item2);
            }) { IsBackground = true };
            writer.Start();
            AppDomain.CurrentDomain.ProcessExit += (s, e) =>
            {
                queue.CompleteAdding();
                writer.Join(5000);
            };
        }

        public void Enqueue(EventLog log)
        {
            queue.Add(Tuple.Create("Event", log.Line));
        }

        public void Enqueue(ErrorLog log)
        {
            queue.Add(Tuple.Create("Error", log.Line));
        }
    }
}
