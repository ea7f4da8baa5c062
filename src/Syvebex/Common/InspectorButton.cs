/*
 * Attribute holding an optional button title, with a nested IPressable interface that has a single
 * Press method.
 */
using UnityEngine;

namespace Syvebex.Common
{
    public class InspectorButton : PropertyAttribute
    {
        public interface IPressable
        {
            void Press();
        }

        public readonly string title;

        public InspectorButton(string title = null)
        {
            this.title = title;
        }
    }
}
