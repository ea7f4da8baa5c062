// Stand-in for Steamworks.NET (Steamworks): a depot id.
namespace Steamworks
{
    public struct DepotId_t
    {
        public uint m_DepotId;

        public DepotId_t(uint value)
        {
            m_DepotId = value;
        }

        public static explicit operator DepotId_t(uint value)
        {
            return new DepotId_t(value);
        }

        public static explicit operator uint(DepotId_t that)
        {
            return that.m_DepotId;
        }
    }
}
