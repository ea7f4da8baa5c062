// Stand-in for Steamworks.NET (Steamworks): what the store overlay does with the app.
namespace Steamworks
{
    public enum EOverlayToStoreFlag
    {
        k_EOverlayToStoreFlag_None = 0,
        k_EOverlayToStoreFlag_AddToCart = 1,
        k_EOverlayToStoreFlag_AddToCartAndShow = 2
    }
}
