// Stand-in for NaughtyAttributes (inspector attributes): shows a field read-only.
using UnityEngine;

namespace NaughtyAttributes
{
    public class ReadOnlyAttribute : PropertyAttribute
    {
    }
}
