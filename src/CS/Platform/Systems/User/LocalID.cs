/*
 * Wraps an int user number in a value type that compares, hashes and prints as that number; zero
 * or below counts as no user.
 */
using System;

namespace CS.Platform.Systems.User
{
    /// <summary>
    /// A user signed in on this machine, numbered from 1; the default value is no user.
    /// </summary>
    public struct LocalID : IEquatable<LocalID>
    {
        /// <summary>
        /// The default struct holds 0, so this value fails IsValid.
        /// </summary>
        public static readonly LocalID INVALID = default(LocalID);

        private readonly int _id;

        public LocalID(int id)
        {
            _id = id;
        }

        public bool IsValid()
        {
            return _id > 0;
        }

        public bool Equals(LocalID other)
        {
            return _id == other._id;
        }

        public override bool Equals(object obj)
        {
            return obj is LocalID other && Equals(other);
        }

        public override int GetHashCode()
        {
            // The id itself is the hash, so equal ids always hash alike.
            return _id;
        }

        public static bool operator ==(LocalID a, LocalID b)
        {
            return a._id == b._id;
        }

        public static bool operator !=(LocalID a, LocalID b)
        {
            return a._id != b._id;
        }

        public override string ToString()
        {
            // Prints just the number, e.g. "3" for new LocalID(3).
            return _id.ToString();
        }
    }
}
