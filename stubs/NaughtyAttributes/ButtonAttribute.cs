// Stand-in for NaughtyAttributes (inspector attributes): shows a method as an inspector button.
using System;

namespace NaughtyAttributes
{
    public class ButtonAttribute : Attribute
    {
        public ButtonAttribute(string text = null)
        {
            Text = text;
        }

        public string Text { get; }
    }
}
