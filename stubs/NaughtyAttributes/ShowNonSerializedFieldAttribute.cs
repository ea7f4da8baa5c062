// Stand-in for NaughtyAttributes (inspector attributes): shows a non-serialized field.
using System;

namespace NaughtyAttributes
{
    public class ShowNonSerializedFieldAttribute : Attribute
    {
    }
}
