/*
 * Queue of reference items kept in a circular array: _mHead indexes the oldest item, _mTail the
 * next free slot, and both wrap at the array length. Enqueue adds at the tail, EnqueueFirst puts
 * an item in front of the head so it comes out next, and Dequeue takes from the head. When the
 * array is full it grows and is unwrapped so the items start at index 0.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Garvivo.Network
{
    internal sealed class NetFifo<T> : IEnumerable<T> where T : class
    {
        private const int MDefaultCapacity = 4;
        private int _mHead;
        private T[] _mItems;
        private int _mTail;

        public NetFifo()
        {
            _mItems = new T[MDefaultCapacity];
        }

        public int Count { get; private set; }

        /// <summary>
        /// Both enumerators walk Count items from the head, wrapping to index 0 at the end of the
        /// array, and yield them in dequeue order.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            var bufLen = _mItems.Length;
            var ptr = _mHead;
            var len = Count;
            while (len-- > 0)
            {
                yield return _mItems[ptr];
                if (++ptr >= bufLen)
                {
                    ptr = 0;
                }
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            var bufLen = _mItems.Length;
            var ptr = _mHead;
            var len = Count;
            while (len-- > 0)
            {
                yield return _mItems[ptr];
                if (++ptr >= bufLen)
                {
                    ptr = 0;
                }
            }
        }

        public T Dequeue()
        {
            if (Count == 0)
            {
                // An empty queue gives null rather than throwing, which the class constraint on T
                // allows.
                return null;
            }

            var item = _mItems[_mHead];
            // Clears the slot so the array does not keep the dequeued item referenced.
            _mItems[_mHead] = default!;
            _mHead = (_mHead + 1)%_mItems.Length;
            Count--;
            return item;
        }

        public void Enqueue(T item)
        {
            if (Count == _mItems.Length)
            {
                // Doubles the capacity, adding at least 4 slots; the default capacity of 4 grows
                // to 8.
                var newcap = (int) (_mItems.Length*200L/100);
                if (newcap < _mItems.Length + MDefaultCapacity)
                {
                    newcap = _mItems.Length + MDefaultCapacity;
                }
                SetCapacity(newcap);
            }
            _mItems[_mTail] = item;
            _mTail = (_mTail + 1)%_mItems.Length;
            Count++;
        }

        public void EnqueueFirst(T item)
        {
            if (Count == _mItems.Length)
            {
                var newcap = (int) (_mItems.Length * 200L / 100);
                if (newcap < _mItems.Length + MDefaultCapacity)
                {
                    newcap = _mItems.Length + MDefaultCapacity;
                }
                SetCapacity(newcap);
            }
            // Steps the head back one slot, wrapping from 0 to the last index; the tail stays
            // where it is.
            _mHead--;
	        if (_mHead < 0)
	        {
		        _mHead = _mItems.Length - 1;
	        }
	        _mItems[_mHead] = item;
	        Count++;
        }

        private void SetCapacity(int capacity)
        {
            var newitems = new T[capacity];
            if (Count > 0)
            {
                // Items lie in one run when head is before tail. Otherwise they wrap, which
                // includes a full queue where head equals tail, and are copied in two parts. For
                // example, with capacity 4, full, and head 2, slots 2 and 3 and then 0 and 1 land
                // in new slots 0 to 3.
                if (_mHead < _mTail)
                {
                    Array.Copy(_mItems, _mHead, newitems, 0, Count);
                }
                else
                {
                    Array.Copy(_mItems, _mHead, newitems, 0, _mItems.Length - _mHead);
                    Array.Copy(_mItems, 0, newitems, _mItems.Length - _mHead, _mTail);
                }
            }
            _mItems = newitems;
            _mHead = 0;
            // The tail wraps to 0 only when the new array is exactly full.
            _mTail = (Count == capacity) ? 0 : Count;
        }
    }
}
