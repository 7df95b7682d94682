/*
 * Lets readers count, index and enumerate without taking a lock. Add, Remove and Clear serialize
 * on a lock over the instance, then publish a new inner list. An enumeration already under way
 * keeps the list it started with and does not see later writes.
 */
using System.Collections;
using System.Collections.Generic;

namespace Utils {
    // a list whose readers walk a snapshot: writers replace the inner list with a changed copy
    public class CopyOnWriteArrayList<T> : IEnumerable<T> {
        /// <summary>
        /// The methods of this class never edit this list in place; they only replace it. Any
        /// reference handed out before a write stays unchanged by that write.
        /// </summary>
        private List<T> Items = new List<T>();

        public int Count {
            get { return Items.Count; }
        }

        public T this[int Index] {
            get { return Items[Index]; }
        }

        public void Add(T Item) {
            lock (this) {
                List<T> NewItems = new List<T>(Items);
                NewItems.Add(Item);
                Items = NewItems;
            }
        }

        public void Remove(T Item) {
            lock (this) {
                List<T> NewItems = new List<T>(Items);
                // Removes only the first equal item. If the item is missing, the copy equals the
                // old list and is still swapped in.
                NewItems.Remove(Item);
                Items = NewItems;
            }
        }

        public void Remove(int Index) {
            lock (this) {
                List<T> NewItems = new List<T>(Items);
                // An index out of range throws here, before Items is replaced, so the published
                // list stays as it was.
                NewItems.RemoveAt(Index);
                Items = NewItems;
            }
        }

        public void Clear() {
            lock (this) Items = new List<T>();
        }

        // the current list itself
        public List<T> List() {
            return Items;
        }

        public List<T> Clone() {
            return new List<T>(Items);
        }

        public IEnumerator<T> GetEnumerator() {
            return Items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return Items.GetEnumerator();
        }
    }
}
