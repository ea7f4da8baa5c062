/*
 * Makes singleton behaviours serialisable. Both generic forms decompose nothing by default, and
 * recomposing an instance stores it as the shared singleton instance, so overrides should call the
 * base Recompose.
 */
namespace Syvebex.Common
{
    using UnityEngine;

    public abstract class SerialisableSingletonMonoBehaviour<T> : SingletonMonoBehaviour<T>, Serializer.ISelfComposer
        where T : SerialisableSingletonMonoBehaviour<T>
    {
        public virtual void Decompose(Serializer.IMemberSink members)
        {
        }

        public virtual void Recompose(Serializer.IMemberSource members)
        {
            // The as cast gives null if this object is not a T, which would clear the stored
            // instance.
            _Inst = this as T;
        }
    }

    public abstract class SerialisableSingletonMonoBehaviour<BT, IT> : SingletonMonoBehaviour<BT, IT>, Serializer.ISelfComposer
        where BT : SerialisableSingletonMonoBehaviour<BT, IT>, IT
    {
        public virtual void Decompose(Serializer.IMemberSink members)
        {
        }

        public virtual void Recompose(Serializer.IMemberSource members)
        {
            _Inst = this as BT;
        }
    }
}
