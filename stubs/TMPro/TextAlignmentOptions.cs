// Stand-in for TextMesh Pro (TMPro): text alignment, with the library's values (horizontal bits | vertical bits).
namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 0x101,
        Top = 0x102,
        TopRight = 0x104,
        Left = 0x201,
        Center = 0x202,
        Right = 0x204,
        BottomLeft = 0x401,
        Bottom = 0x402,
        BottomRight = 0x404
    }
}
