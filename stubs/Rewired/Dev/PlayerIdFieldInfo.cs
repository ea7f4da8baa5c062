// Stand-in for Rewired (input): describes a generated player id constant.
using System;

namespace Rewired.Dev
{
    [AttributeUsage(AttributeTargets.Field)]
    public class PlayerIdFieldInfo : Attribute
    {
        public string friendlyName;
    }
}
