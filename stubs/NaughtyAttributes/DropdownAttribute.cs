// Stand-in for NaughtyAttributes (inspector attributes): picks a field value from a list member.
using UnityEngine;

namespace NaughtyAttributes
{
    public class DropdownAttribute : PropertyAttribute
    {
        public DropdownAttribute(string valuesName)
        {
            ValuesName = valuesName;
        }

        public string ValuesName { get; }
    }
}
