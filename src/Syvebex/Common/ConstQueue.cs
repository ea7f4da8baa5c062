/*
 * A fixed-capacity circular FIFO queue: _front marks the oldest item, _length counts items, and
 * positions wrap modulo the array size, so no element is ever shifted. Misuse (enqueueing when
 * full without overwrite, dequeuing or peeking when empty) logs an error and returns instead of
 * throwing.
 */
using System;
using UnityEngine.Assertions;
using Object = UnityEngine.Object;

namespace Syvebex.Common {
    public class ConstQueue<T> {

        public T[] _data;
        public int _front;
        public int _length;

        public int MaxSize => _data.Length;
        public int Length  => _length;

        public ConstQueue(int size) {
            _data   = new T[size];
            _front  = 0;
            _length = 0;
        }

        /// <summary>
        /// The back slot is (_front + _length) % size, e.g. front 3, length 2, size 4 gives slot 1;
        /// when full and overwriting, that slot holds the oldest item, so _front moves past it and
        /// _length stays the same.
        /// </summary>
        public void Enqueue(T obj, bool overwrite = false) {
            bool full = _length == _data.Length;
            if (full && !overwrite) {
                UnityEngine.Debug.LogError("Attempted to enqueue to full queue with overwrite false");
                return;
            }
            int back = (_front + _length) % _data.Length;

            _data[back] = obj;
            if (full)
                _front = (_front + 1) % _data.Length;
            else
                _length++;
        }

        public T Dequeue(bool clearToDefault = false) {
            if (_length == 0) {
                UnityEngine.Debug.LogError("Attempted to dequeue from empty queue");
                return default;
            }
            var ret = _data[_front];
            // Writing default stops the queue from keeping the dequeued value alive.
            if (clearToDefault) _data[_front] = default;
            _front = (_front + 1) % _data.Length;
            _length--;
            return ret;
        }

        public T Peek() {
            if (_length == 0) {
                UnityEngine.Debug.LogError("Attempted to peek empty queue");
                return default;
            }
            return _data[_front];
        }

        /// <summary>
        /// Only resets the counters; old items stay in the array until overwritten, unlike
        /// ClearToDefault.
        /// </summary>
        public void Clear() {
            _front  = 0;
            _length = 0;
        }

        public void ClearToDefault() {
            Array.Clear(_data, 0, _data.Length);
            _front  = 0;
            _length = 0;
        }

        public T this[int index] {
            // Index 0 is the front item; the index is offset from _front and wrapped.
            get { return _data[(_front + index) % _data.Length]; }
            set { _data[(_front + index) % _data.Length] = value; }
        }

        [System.Diagnostics.Conditional("CS_DEBUG")]
        private void ValidateIndex(int index) {
            if (index < 0 || index > _length)
                throw new IndexOutOfRangeException($"Index {index} is out of range (0 - {_length})");
        }

    }
}
