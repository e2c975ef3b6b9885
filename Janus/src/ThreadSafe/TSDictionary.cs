/*
 * Wraps a dictionary so that every member locks it for the length of one call. Acquire holds the
 * same lock across several calls until the returned object is disposed.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Janus.ThreadSafe
{
    /// <summary>
    /// A dictionary shared between threads. Each member takes the lock for its own call; Acquire
    /// holds it across several calls until the returned object is disposed.
    /// </summary>
    public class TSDictionary<K, V>
    {
        private readonly Dictionary<K, V> _dictionary = new Dictionary<K, V>();

        /// <summary>
        /// Monitor locks are reentrant, so the holder can still call the other members, while other
        /// threads block until Dispose. Dispose must run on the acquiring thread, or Monitor.Exit
        /// throws.
        /// </summary>
        public IDisposable Acquire()
        {
            return new Lock(_dictionary);
        }

        public bool ContainsKey(K key)
        {
            lock (_dictionary) {
                return _dictionary.ContainsKey(key);
            }
        }

        public V this[K key]
        {
            get {
                lock (_dictionary) {
                    // A missing key throws KeyNotFoundException.
                    return _dictionary[key];
                }
            }
            set {
                lock (_dictionary) {
                    _dictionary[key] = value;
                }
            }
        }

        public void Add(K key, V value)
        {
            lock (_dictionary) {
                // A duplicate key throws ArgumentException, while the indexer's setter overwrites.
                _dictionary.Add(key, value);
            }
        }

        public bool Remove(K key)
        {
            lock (_dictionary) {
                return _dictionary.Remove(key);
            }
        }

        private class Lock : IDisposable
        {
            private readonly object _held;

            public Lock(object held)
            {
                _held = held;
                Monitor.Enter(_held);
            }

            public void Dispose()
            {
                Monitor.Exit(_held);
            }
        }
    }
}
