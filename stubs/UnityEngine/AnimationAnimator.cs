// Stand-in for the Unity engine (UnityEngine): Animator; the game drives animation through playables.
namespace UnityEngine
{
    public class Animator : Behaviour
    {
    }
}
