// Stand-in for Unity's uGUI (UnityEngine.UI): a Graphic that masks can clip; no drawing.
namespace UnityEngine.UI
{
    public abstract class MaskableGraphic : Graphic
    {
    }
}
