/*
 * Collects items in an array rented from the shared pool, and grows by renting a bigger array,
 * copying the written prefix into it and returning the old one. WrittenSpan exposes the items
 * written so far, and Dispose gives the current array back to the pool.
 */
using System;
using System.Buffers;

namespace Dalrotix.Common.Hashing.Uris
{
    public class ArrayPoolBufferWriter<T> : IDisposable
    {
        private T[] _rentedBuffer;
        private int _index;

        public ArrayPoolBufferWriter(int initialCapacity)
        {
            _rentedBuffer = ArrayPool<T>.Shared.Rent(initialCapacity);
            _index = 0;
        }

        public void Write(ReadOnlySpan<T> value)
        {
            if (_index + value.Length > _rentedBuffer.Length)
            {
                // Capacity is the rented array's length, and the pool may hand out more than was
                // asked for. The new size is the larger of double the capacity and the exact need:
                // a 16-slot array at index 10 that receives 20 items grows to max(32, 30) = 32.
                var newSize = Math.Max(_rentedBuffer.Length * 2, _index + value.Length);
                var newBuffer = ArrayPool<T>.Shared.Rent(newSize);
                Array.Copy(_rentedBuffer, newBuffer, _index);
                ArrayPool<T>.Shared.Return(_rentedBuffer);
                _rentedBuffer = newBuffer;
            }
            value.CopyTo(_rentedBuffer.AsSpan(_index));
            _index += value.Length;
        }
        
        public void Write(T value)
        {
            if (_index + 1 > _rentedBuffer.Length)
            {
                var newSize = Math.Max(_rentedBuffer.Length * 2, _index + 1);
                var newBuffer = ArrayPool<T>.Shared.Rent(newSize);
                Array.Copy(_rentedBuffer, newBuffer, _index);
                ArrayPool<T>.Shared.Return(_rentedBuffer);
                _rentedBuffer = newBuffer;
            }
            _rentedBuffer[_index++] = value;
        }
        
        /// <summary>
        /// The span points into the current rented array, so it goes stale after a Write that grows
        /// the buffer, or after Dispose, because that array has gone back to the pool.
        /// </summary>
        public ReadOnlySpan<T> WrittenSpan => _rentedBuffer.AsSpan(0, _index);
        public int WrittenCount => _index;
        
        public void Dispose()
        {
            if (_rentedBuffer != null)
            {
                ArrayPool<T>.Shared.Return(_rentedBuffer);
                _rentedBuffer = null;
            }
        }		
    }
}
