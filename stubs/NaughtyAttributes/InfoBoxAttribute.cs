// Stand-in for NaughtyAttributes (inspector attributes): shows a note above a field.
using UnityEngine;

namespace NaughtyAttributes
{
    public class InfoBoxAttribute : PropertyAttribute
    {
        public InfoBoxAttribute(string text, InfoBoxType type = InfoBoxType.Normal, string visibleIf = null)
        {
            Text = text;
            Type = type;
            VisibleIf = visibleIf;
        }

        public string Text { get; }

        public InfoBoxType Type { get; }

        public string VisibleIf { get; }
    }
}
