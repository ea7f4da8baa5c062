// Stand-in for Rewired (input): marks an int field as an action id drawn from a constants class.
using System;

namespace Rewired
{
    [AttributeUsage(AttributeTargets.Field)]
    public class ActionIdPropertyAttribute : Attribute
    {
        public ActionIdPropertyAttribute(Type type)
        {
            this.type = type;
        }

        public Type type { get; }
    }
}
