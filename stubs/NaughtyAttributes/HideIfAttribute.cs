// Stand-in for NaughtyAttributes (inspector attributes): hides a field when a condition holds.
using UnityEngine;

namespace NaughtyAttributes
{
    public class HideIfAttribute : PropertyAttribute
    {
        public HideIfAttribute(string condition)
        {
            Condition = condition;
        }

        public string Condition { get; }
    }
}
