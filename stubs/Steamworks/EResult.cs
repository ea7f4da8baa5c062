// Stand-in for Steamworks.NET (Steamworks): result codes carried by callbacks.
namespace Steamworks
{
    public enum EResult
    {
        k_EResultOK = 1,
        k_EResultFail = 2
    }
}
