/*
 * Writes timestamped lines to the console through one shared instance. Each public method only
 * picks a level word and hands off to Write. Write formats "time LEVEL [source] message", and the
 * error overload that takes an exception adds the full exception text on the next line.
 */
using System;

namespace EvroVio {
    public class TLog {
        public static readonly TLog Instance = new TLog();

        private void Write(string Kind, string Source, string Message) {
            lock (this) {
                // Holding the instance lock keeps lines written by concurrent threads from
                // interleaving; the time has millisecond precision.
                Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + Kind + " [" + Source + "] " + Message);
            }
        }

        public void WriteInfo(string Source, string Message) {
            Write("INFO", Source, Message);
        }

        public void WriteWarning(string Source, string Message) {
            Write("WARNING", Source, Message);
        }

        public void WriteTrace(string Source, string Message) {
            Write("TRACE", Source, Message);
        }

        public void WriteError(string Source, string Message) {
            Write("ERROR", Source, Message);
        }

        public void WriteError(string Source, string Message, Exception E) {
            Write("ERROR", Source, Message + Environment.NewLine + E.ToString());
        }
    }
}
