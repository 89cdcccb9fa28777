/*
 * Wraps a single inner Dictionary so that, once LockThread has been called, every member except
 * IsReadOnly first checks that the caller is the thread that did the locking. Before locking, the
 * check passes for any thread. When the check fails, the member writes a trace line with the
 * current stack, breaks into an attached debugger, and throws AccessViolationException without
 * touching the inner dictionary. When it passes, the member simply forwards to the inner
 * dictionary. LockThread may succeed only once per instance.
 */
using System.Collections;
using System.Diagnostics;

namespace Garvivo.Concepts {
    public class ThreadLockedDictionary<T, U> : IDictionary<T, U> {
        /// <summary>
        /// Holds all entries; members forward here only after the thread check passes.
        /// </summary>
        private readonly Dictionary<T, U> _underlying = new Dictionary<T, U>();
        /// <summary>
        /// Null until LockThread runs, and while it is null every member's guard lets any thread
        /// through; no shown code clears it once it is set.
        /// </summary>
        private Thread? _lockedThread;

        /// <summary>
        /// Records the calling thread as owner. A second call from any thread, the owner included,
        /// traces, breaks if a debugger is attached, and throws InvalidOperationException, leaving
        /// the first owner in place.
        /// </summary>
        public void LockThread() {
            if (_lockedThread != null) {
                Trace.WriteLine($"Thread-locked dictionary accessed from wrong thread: {Environment.StackTrace}");
                if (Debugger.IsAttached) {
                    Debugger.Break();
                }
                throw new InvalidOperationException("Can't lock dictionary more than once");
            }
            _lockedThread = Thread.CurrentThread;
        }

		#region IEnumerable<KeyValuePair<T, U>> interface
        public IEnumerator<KeyValuePair<T, U>> GetEnumerator() {
			// Guard repeated in each member: it passes when unlocked or when the current thread is
			// the owner. For example, after thread A locks, a call from thread B throws while a
			// call from A proceeds. Here it runs once, when the enumerator is created, not on each
			// MoveNext.
			if (_lockedThread != null && _lockedThread != Thread.CurrentThread) {
				Trace.WriteLine($"Thread-locked dictionary accessed from wrong thread: {Environment.StackTrace}");
				// Breaking before the throw stops an attached debugger at the offending call while
				// its stack is still intact.
				if (Debugger.IsAttached)
					Debugger.Break();
				throw new AccessViolationException("Thread-locked dictionary accessed from wrong thread");
			}
			return _underlying.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator() {
			if (_lockedThread != null && _lockedThread != Thread.CurrentThread) {
				Trace.WriteLine($"Thread-locked dictionary accessed from wrong thread: {Environment.StackTrace}");
				if (Debugger.IsAttached)
					Debugger.Break();
				throw new AccessViolationException("Thread-locked dictionary accessed from wrong thread");
			}
			// The non-generic path reaches the same underlying enumerator through the IEnumerable
			// cast.
			return ((IEnumerable) _underlying).GetEnumerator();
		}
		#endregion

		#region IDictionary<T, U> interface
		#region ICollection implementation
		public void Add(KeyValuePair<T, U> item) {
			if (_lockedThread != null && _lockedThread != Thread.CurrentThread) {
				Trace.WriteLine($"Thread-locked dictionary accessed from wrong thread: {Environment.StackTrace}");
				if (Debugger.IsAttached)
					Debugger.Break();
				throw new AccessViolationException("Thread-locked dictionary accessed from wrong thread");
			}
			// A key that is already present makes Dictionary.Add throw ArgumentException, and the
			// existing value is kept.
			_underlying.Add(item.Key, item.Value);
		}

		public void Clear() {
			if (_lockedThread != null && _lockedThread != Thread.CurrentThread) {
				Trace.WriteLine($"Thread-locked dictionary accessed from wrong thread: {Environment.StackTrace}");
				if (Debugger.IsAttached)
					Debugger.Break();
				throw new AccessViolationException("Thread-locked dictionary accessed from wrong thread");
			}
			_underlying.Clear();
		}

		public bool Contains(KeyValuePair<T, U> item) {
			if (_lockedThread != null && _lockedThread != Thread.CurrentThread) {
				Trace.WriteLine($"Thread-locked dictionary accessed from wrong thread: {Environment.StackTrace}");
				if (Debugger.IsAttached)
					Debugger.Break();
				throw new AccessViolationException("Thread-locked dictionary accessed from wrong thread");
			}
			// Matches on key only, and the item's value is not compared: with k mapped to 2,
			// Contains({k, 1}) returns true.
			return _underlying.ContainsKey(item.Key);
		}

		public void CopyTo(KeyValuePair<T, U>[] array, int arrayIndex) {
			if (_lockedThread != null && _lockedThread != Thread.CurrentThread) {
				Trace.WriteLine($"Thread-locked dictionary accessed from wrong thread: {Environment.StackTrace}");
				if (Debugger.IsAttached)
					Debugger.Break();
				throw new AccessViolationException("Thread-locked dictionary accessed from wrong thread");
			}
			((ICollection<KeyValuePair<T, U>>) _underlying).CopyTo(array, arrayIndex);
		}

		public bool Remove(KeyValuePair<T, U> item) {
			if (_lockedThread != null && _lockedThread != Thread.CurrentThread) {
				Trace.WriteLine($"Thread-locked dictionary accessed from wrong thread: {Environment.StackTrace}");
				if (Debugger.IsAttached)
					Debugger.Break();
				throw new AccessViolationException("Thread-locked dictionary accessed from wrong thread");
			}
			// Removes the entry for item.Key whatever value it holds, and returns false when the
			// key is absent.
			return _underlying.Remove(item.Key);
		}

		public int Count {
			get {
				if (_lockedThread != null && _lockedThread != Thread.CurrentThread) {
					Trace.WriteLine($"Thread-locked dictionary accessed from wrong thread: {Environment.StackTrace}");
					if (Debugger.IsAttached)
						Debugger.Break();
					throw new AccessViolationException("Thread-locked dictionary accessed from wrong thread");
				}
				return _underlying.Count;
			}
		}

		/// <summary>
		/// Constant, so it carries no thread check and can be read from any thread.
		/// </summary>
		public bool IsReadOnly => false;
		#endregion

		#region IDictionary implementation
		public bool ContainsKey(T key) {
			if (_lockedThread != null && _lockedThread != Thread.CurrentThread) {
				Trace.WriteLine($"Thread-locked dictionary accessed from wrong thread: {Environment.StackTrace}");
				if (Debugger.IsAttached)
					Debugger.Break();
				throw new AccessViolationException("Thread-locked dictionary accessed from wrong thread");
			}
			return _underlying.ContainsKey(key);
		}

		public void Add(T key, U value) {
			if (_lockedThread != null && _lockedThread != Thread.CurrentThread) {
				Trace.WriteLine($"Thread-locked dictionary accessed from wrong thread: {Environment.StackTrace}");
				if (Debugger.IsAttached)
					Debugger.Break();
				throw new AccessViolationException("Thread-locked dictionary accessed from wrong thread");
			}
			// Same duplicate-key rule as the pair overload: an existing key throws rather than
			// overwrites.
			_underlying.Add(key, value);
		}

		public bool Remove(T key) {
			if (_lockedThread != null && _lockedThread != Thread.CurrentThread) {
				Trace.WriteLine($"Thread-locked dictionary accessed from wrong thread: {Environment.StackTrace}");
				if (Debugger.IsAttached)
					Debugger.Break();
				throw new AccessViolationException("Thread-locked dictionary accessed from wrong thread");
			}
			return _underlying.Remove(key);
		}

		public bool TryGetValue(T key, out U value) {
			if (_lockedThread != null && _lockedThread != Thread.CurrentThread) {
				Trace.WriteLine($"Thread-locked dictionary accessed from wrong thread: {Environment.StackTrace}");
				if (Debugger.IsAttached)
					Debugger.Break();
				throw new AccessViolationException("Thread-locked dictionary accessed from wrong thread");
			}
			// On a missing key this returns false and value becomes default(U); the ! only
			// silences the nullable warning for that case.
			return _underlying.TryGetValue(key, out value!);
		}

		public U this[T key] {
			get {
				if (_lockedThread != null && _lockedThread != Thread.CurrentThread) {
					Trace.WriteLine($"Thread-locked dictionary accessed from wrong thread: {Environment.StackTrace}");
					if (Debugger.IsAttached)
						Debugger.Break();
					throw new AccessViolationException("Thread-locked dictionary accessed from wrong thread");
				}
				// A missing key throws KeyNotFoundException here, so use TryGetValue when absence
				// is expected.
				return _underlying[key];
			}
			set {
				if (_lockedThread != null && _lockedThread != Thread.CurrentThread) {
					Trace.WriteLine($"Thread-locked dictionary accessed from wrong thread: {Environment.StackTrace}");
					if (Debugger.IsAttached)
						Debugger.Break();
					throw new AccessViolationException("Thread-locked dictionary accessed from wrong thread");
				}
				// Unlike Add, this inserts a new key or overwrites an existing one without
				// throwing.
				_underlying[key] = value;
			}
		}

		public ICollection<T> Keys {
			get {
				if (_lockedThread != null && _lockedThread != Thread.CurrentThread) {
					Trace.WriteLine($"Thread-locked dictionary accessed from wrong thread: {Environment.StackTrace}");
					if (Debugger.IsAttached)
						Debugger.Break();
					throw new AccessViolationException("Thread-locked dictionary accessed from wrong thread");
				}
				// The thread check runs only when the property is read; the returned collection is
				// the inner dictionary's live key view, so it reflects later changes.
				return _underlying.Keys;
			}
		}

		public ICollection<U> Values {
			get {
				if (_lockedThread != null && _lockedThread != Thread.CurrentThread) {
					Trace.WriteLine($"Thread-locked dictionary accessed from wrong thread: {Environment.StackTrace}");
					if (Debugger.IsAttached)
						Debugger.Break();
					throw new AccessViolationException("Thread-locked dictionary accessed from wrong thread");
				}
				// Same as Keys: this is a live view of the inner values, checked only at the
				// moment the property is read.
				return _underlying.Values;
			}
		}
		#endregion
		#endregion
	}
}
