// Stand-in for NaughtyAttributes (inspector attributes): shows a list as reorderable.
using UnityEngine;

namespace NaughtyAttributes
{
    public class ReorderableListAttribute : PropertyAttribute
    {
    }
}
