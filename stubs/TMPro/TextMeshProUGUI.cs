// Stand-in for TextMesh Pro (TMPro): the text component on a UI canvas.
namespace TMPro
{
    public class TextMeshProUGUI : TMP_Text
    {
    }
}
