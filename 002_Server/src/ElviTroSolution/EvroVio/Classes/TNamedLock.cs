/*
 * Gives reentrant mutual exclusion keyed by a string. A shared dictionary, guarded by its own
 * monitor, maps each held name to its owning thread and hold count. Lock waits without limit;
 * TryLock waits up to a timeout in milliseconds and returns null when it expires. Each success
 * returns a handle, and the name is freed for other threads only when Unlock has run as many times
 * as it was taken, so two Lock calls on "A" need two Unlock calls.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace EvroVio {
    // a lock by name (a folder, a file, a pool item); the thread that holds a name may take it again
    public class TNamedLock {
        private class TEntry {
            public Thread Owner = null;
            public int Count = 0;
        }

        private static Dictionary<string, TEntry> Entries = new Dictionary<string, TEntry>();

        private string Name;

        private TNamedLock(string pName) {
            Name = pName;
        }

        public static TNamedLock Lock(string Name) {
            return TryLock(Name, Timeout.Infinite);
        }

        public static TNamedLock TryLock(string Name, int Timeout) {
            DateTime Deadline = DateTime.UtcNow.AddMilliseconds(Timeout);
            lock (Entries) {
                while (true) {
                    TEntry Entry;
                    if (!Entries.TryGetValue(Name, out Entry)) {
                        Entry = new TEntry();
                        Entries[Name] = Entry;
                    }
                    // A free name goes from count 0 to 1; the owning thread taking it again just
                    // raises the count, for example from 1 to 2.
                    if (Entry.Count == 0 || Entry.Owner == Thread.CurrentThread) {
                        Entry.Owner = Thread.CurrentThread;
                        Entry.Count++;
                        return new TNamedLock(Name);
                    }
                    if (Timeout == System.Threading.Timeout.Infinite)
                        Monitor.Wait(Entries);
                    else {
                        int Rest = (int)(Deadline - DateTime.UtcNow).TotalMilliseconds;
                        // Wait can return early because PulseAll wakes every waiter on any name,
                        // so the loop rechecks the entry and gives up with null only once the
                        // deadline has passed.
                        if (Rest <= 0 || !Monitor.Wait(Entries, Rest)) {
                            if (DateTime.UtcNow >= Deadline) return null;
                        }
                    }
                }
            }
        }

        public void Unlock() {
            lock (Entries) {
                TEntry Entry;
                if (!Entries.TryGetValue(Name, out Entry)) return;
                Entry.Count--;
                // The entry is dropped at zero so the dictionary keeps only held names, and
                // PulseAll wakes every waiter so each can recheck its own name.
                if (Entry.Count <= 0) {
                    Entries.Remove(Name);
                    Monitor.PulseAll(Entries);
                }
            }
        }
    }
}
