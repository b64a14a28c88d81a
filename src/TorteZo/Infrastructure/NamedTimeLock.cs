/*
 * Gives mutual exclusion per resource name. The constructor blocks until it owns that name's
 * monitor, and Dispose releases it. Each name's entry counts its holders and waiters and is
 * removed when the last one disposes, so a later lock on that name creates a fresh entry.
 */
using System;
using System.Collections.Concurrent;

namespace TorteZo.Infrastructure
{
    public class NamedTimeLock : IDisposable
    {
        static readonly ConcurrentDictionary<string, LockItem> _dictionary = new ConcurrentDictionary<string, LockItem>();
        static readonly object addRemoveSync = new object();

        readonly string resNameLocked;
        readonly object objectLocked;
        static volatile int currentLocks = 0;

        public NamedTimeLock(string resName)
        {
            resNameLocked = resName ?? "null";
            System.Threading.Interlocked.Increment(ref currentLocks);

            // Lookup-and-increment and decrement-and-remove share this lock, so a new caller never
            // picks up an entry that is being removed.
            lock (addRemoveSync)
            {
                var lockitem = _dictionary.AddOrUpdate(resNameLocked, s => new LockItem(), (s, item) =>
                {
                    item.Locks++;
                    return item;
                });
                this.objectLocked = lockitem.Sync;
            }
            // The wait happens outside addRemoveSync, so a blocked caller does not stop other
            // names from locking.
            System.Threading.Monitor.Enter(objectLocked);
        }

        public void Dispose()
        {
            System.Threading.Interlocked.Decrement(ref currentLocks);

            lock (addRemoveSync)
            {
                LockItem lockitem;
                if (_dictionary.TryGetValue(resNameLocked, out lockitem))
                {
                    lockitem.Locks--;
                    if (lockitem.Locks <= 0)
                    {
                        _dictionary.TryRemove(resNameLocked, out _);
                    }
                }
            }
            // Monitor.Exit has to run on the thread that entered, so Dispose must be called on the
            // constructing thread.
            System.Threading.Monitor.Exit(objectLocked);
        }

        /// <summary>
        /// Count current locks
        /// </summary>
        public static int CountLocks => currentLocks;

        /// <summary>
        /// Count ALL dictionary items
        /// </summary>
        public static int CountDict => _dictionary.Count;
    }

    class LockItem
    {
        public Object Sync = new object();
        /// <summary>
        /// Starts at 1 for the caller that creates the entry.
        /// </summary>
        public int Locks = 1;
    }
}
