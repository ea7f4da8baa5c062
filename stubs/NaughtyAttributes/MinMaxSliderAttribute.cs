// Stand-in for NaughtyAttributes (inspector attributes): edits a range with a two-handled slider.
using UnityEngine;

namespace NaughtyAttributes
{
    public class MinMaxSliderAttribute : PropertyAttribute
    {
        public MinMaxSliderAttribute(float minValue, float maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public float MinValue { get; }

        public float MaxValue { get; }
    }
}
