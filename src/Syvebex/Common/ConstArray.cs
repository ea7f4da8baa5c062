namespace Syvebex.Common
{
    /// <summary>
    /// Fixed-capacity list: items fill the array from index 0 and Clear only resets the count, so
    /// no allocation happens after construction.
    /// </summary>
    public class ConstArray<T>
    {
        private readonly T[] _data;
        private int _length;

        public int Length => _length;
        public int MaxSize => _data.Length;

        public ConstArray(uint capacity)
        {
            _data = new T[capacity];
            _length = 0;
        }

        /// <summary>
        /// The capacity never grows: adding to a full array throws IndexOutOfRangeException.
        /// </summary>
        public void Add(T item)
        {
            _data[_length] = item;
            _length++;
        }

        /// <summary>
        /// Old items stay in the array until overwritten.
        /// </summary>
        public void Clear()
        {
            _length = 0;
        }

        public T this[int index]
        {
            get { return this[(uint)index]; }
            set { this[(uint)index] = value; }
        }

        public T this[uint index]
        {
            get
            {
                Panic.ConstArray.ValidateIndex<T>(index, _length);
                return _data[index];
            }
            set
            {
                Panic.ConstArray.ValidateIndex<T>(index, _length);
                _data[index] = value;
            }
        }
    }
}
