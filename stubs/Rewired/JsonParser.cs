// Stand-in for Rewired (input): Rewired's TinyJson library; the game only imports the namespace.
namespace Rewired.Utils.Libraries.TinyJson
{
    public static class JsonParser
    {
    }
}
