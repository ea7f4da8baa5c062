// Stand-in for FMOD Studio: the description of an event (its id).
using System;

namespace FMOD.Studio
{
    public struct EventDescription
    {
        internal Guid id;

        public RESULT getID(out Guid id)
        {
            id = this.id;
            return RESULT.OK;
        }
    }
}
