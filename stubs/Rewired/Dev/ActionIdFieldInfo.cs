// Stand-in for Rewired (input): describes a generated action id constant.
using System;

namespace Rewired.Dev
{
    [AttributeUsage(AttributeTargets.Field)]
    public class ActionIdFieldInfo : Attribute
    {
        public string categoryName;
        public string friendlyName;
    }
}
