/*
 * Pairs a platform with an online id; equality, hashing and text all combine both parts, and a
 * value is valid only with a platform other than None and a nonzero id.
 */
using System;
using CS.Platform.Systems.Online;

namespace CS.Platform.Systems.User
{
    /// <summary>
    /// A user on an online platform: the platform and the user's id there.
    /// </summary>
    public struct UserInfo : IEquatable<UserInfo>
    {
        public static readonly UserInfo INVALID_ID = new UserInfo(PlatformID.None, default(OnlineID));

        public PlatformID PlatformID { get; }
        public OnlineID OnlineID { get; }

        public UserInfo(PlatformID platformID, OnlineID onlineID)
        {
            PlatformID = platformID;
            OnlineID = onlineID;
        }

        public bool IsValid()
        {
            // A zero id is invalid even when the platform is set.
            return PlatformID != PlatformID.None && (ulong)OnlineID != 0;
        }

        public bool Equals(UserInfo other)
        {
            return PlatformID == other.PlatformID && OnlineID.Equals(other.OnlineID);
        }

        public override bool Equals(object obj)
        {
            return obj is UserInfo other && Equals(other);
        }

        public override int GetHashCode()
        {
            // The platform is scaled before the XOR with the id's hash, so the same id on two
            // platforms usually hashes differently.
            return ((int)PlatformID * 397) ^ OnlineID.GetHashCode();
        }

        public static bool operator ==(UserInfo a, UserInfo b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(UserInfo a, UserInfo b)
        {
            return !a.Equals(b);
        }

        public override string ToString()
        {
            return PlatformID + ":" + OnlineID;
        }
    }
}
