// Stand-in for RTLTMPro: a growable char buffer with the members the game calls.
using System;

namespace RTLTMPro
{
    public class FastStringBuilder
    {
        private char[] array;
        private int length;

        public FastStringBuilder(int capacity)
        {
            array = new char[Math.Max(1, capacity)];
        }

        public FastStringBuilder(string text) : this(text.Length)
        {
            SetValue(text);
        }

        public int Length => length;

        public char Get(int index)
        {
            return array[index];
        }

        private void Append(char ch)
        {
            EnsureCapacity(length + 1);
            array[length++] = ch;
        }

        public void Insert(int pos, FastStringBuilder str)
        {
            EnsureCapacity(length + str.length);
            Array.Copy(array, pos, array, pos + str.length, length - pos);
            Array.Copy(str.array, 0, array, pos, str.length);
            length += str.length;
        }

        public void SetValue(string text)
        {
            length = 0;
            foreach (char ch in text)
            {
                Append(ch);
            }
        }

        public void Reverse()
        {
            Array.Reverse(array, 0, length);
        }

        public void Clear()
        {
            length = 0;
        }

        public override string ToString()
        {
            return new string(array, 0, length);
        }

        private void EnsureCapacity(int needed)
        {
            if (needed > array.Length)
            {
                Array.Resize(ref array, Math.Max(needed, array.Length * 2));
            }
        }
    }
}
