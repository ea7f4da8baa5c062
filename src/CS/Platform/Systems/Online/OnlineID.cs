/*
 * Wraps a ulong online id in a struct that converts only by explicit cast and compares by that
 * value.
 */
using System;

namespace CS.Platform.Systems.Online
{
    /// <summary>
    /// A user's id on the online service, e.g. a Steam id.
    /// </summary>
    public struct OnlineID : IEquatable<OnlineID>
    {
        private readonly ulong _id;

        private OnlineID(ulong id)
        {
            _id = id;
        }

        /// <summary>
        /// Both conversions are explicit, so a plain ulong cannot be passed where an OnlineID is
        /// expected without a cast.
        /// </summary>
        public static explicit operator OnlineID(ulong id)
        {
            return new OnlineID(id);
        }

        public static explicit operator ulong(OnlineID id)
        {
            return id._id;
        }

        /// <summary>
        /// Two ids are equal exactly when their ulongs are; default(OnlineID) holds 0.
        /// </summary>
        public bool Equals(OnlineID other)
        {
            return _id == other._id;
        }

        public override bool Equals(object obj)
        {
            return obj is OnlineID other && Equals(other);
        }

        public override int GetHashCode()
        {
            return _id.GetHashCode();
        }

        public override string ToString()
        {
            return _id.ToString();
        }
    }
}
