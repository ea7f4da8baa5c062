// Stand-in for SearchableEnum (RoboRyanTron.SearchableEnum): shows an enum field as a searchable list.
using UnityEngine;

namespace RoboRyanTron.SearchableEnum
{
    public class SearchableEnumAttribute : PropertyAttribute
    {
    }
}
