// Stand-in for Steamworks.NET (Steamworks): P2P send modes.
namespace Steamworks
{
    public enum EP2PSend
    {
        k_EP2PSendUnreliable = 0,
        k_EP2PSendUnreliableNoDelay = 1,
        k_EP2PSendReliable = 2,
        k_EP2PSendReliableWithBuffering = 3
    }
}
