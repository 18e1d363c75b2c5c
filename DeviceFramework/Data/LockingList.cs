/*
 * Wraps a List<T> so that every read and write goes through one private lock object, which makes
 * each call atomic with respect to the others. Add and AddRange report the number of items added
 * and the new total through ItemsAdded, which is raised after the lock is released.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace DeviceFramework.Data
{
    public class LockingList<T>
    {
        private readonly Object _accessLockObject = new object();

        private List<T> RegularList { get; set; }

        public LockingList()
        {
            RegularList = new List<T>();
        }

        /// <summary>
        /// Raised after Add or AddRange, outside the lock.
        /// </summary>
        public event CountChangedHandler ItemsAdded;

        public void Add(T item)
        {
            int count;
            lock (_accessLockObject)
            {
                RegularList.Add(item);
                count = RegularList.Count;
            }
            // Handlers run without the lock held, so the total they receive may already be out of
            // date when they look at the list.
            ItemsAdded?.Invoke(this, new CountChangedEventArgs(1, count));
        }

        public void AddRange(IEnumerable<T> collection, int count = Int32.MaxValue, int offset = 0)
        {
            int added, total;
            lock (_accessLockObject)
            {
                added = RegularList.Count;
                // The source is enumerated inside the lock, and with the default arguments every
                // item is added. Example: with 3 items held and 10 offered at offset 2 and count
                // 5, the 3rd to 7th items are added, so added is 5 and total is 8.
                RegularList.AddRange(collection.Skip(offset).Take(count));
                total = RegularList.Count;
                added = total - added;
            }
            ItemsAdded?.Invoke(this, new CountChangedEventArgs(added, total));
        }

        public T[] ToArray()
        {
            lock (_accessLockObject)
            {
                return RegularList.ToArray();
            }
        }

        public List<T> TakeAll()
        {
            lock (_accessLockObject)
            {
                // Copying and clearing under one lock means no item added by another thread can be
                // lost between the two steps.
                var result = RegularList.ToList();
                RegularList.Clear();
                return result;
            }
        }

        public int Count
        {
            get
            {
                lock (_accessLockObject)
                {
                    return RegularList.Count;
                }
            }
        }

        public int RemoveStart(int removeCount)
        {
            lock (_accessLockObject)
            {
                // The request is clamped to the current count, so asking for 5 from 3 items
                // removes and returns 3. A negative count makes RemoveRange throw.
                var actualRemoved = (RegularList.Count > removeCount) ? removeCount : RegularList.Count;
                RegularList.RemoveRange(0, actualRemoved);
                return actualRemoved;
            }
        }

        public void RemoveIf(Func<T, bool> predicate)
        {
            lock (_accessLockObject)
            {
                // Walking backwards keeps the unvisited indices stable when RemoveAt shifts later
                // items down.
                for (var i = RegularList.Count - 1; i >= 0; i--)
                {
                    if (predicate(RegularList[i]))
                        RegularList.RemoveAt(i);
                }
            }
        }

        public void Clear()
        {
            lock (_accessLockObject)
            {
                RegularList.Clear();
            }
        }
    }
}
