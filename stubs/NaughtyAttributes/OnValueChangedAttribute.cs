// Stand-in for NaughtyAttributes (inspector attributes): names a method the inspector calls on a change.
using UnityEngine;

namespace NaughtyAttributes
{
    public class OnValueChangedAttribute : PropertyAttribute
    {
        public OnValueChangedAttribute(string callbackName)
        {
            CallbackName = callbackName;
        }

        public string CallbackName { get; }
    }
}
