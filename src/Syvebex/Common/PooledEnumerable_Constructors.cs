using System.Collections.Generic;

namespace Syvebex.Common
{
    /// <summary>
    /// The constructors of PooledEnumerable&lt;T&gt; and its Enumerator.
    /// </summary>
    public partial class PooledEnumerable<T>
    {
        public PooledEnumerable(IEnumerable<T> enumerable, int cap = 1, bool preallocate = true) : this(enumerable.GetResettable(false), cap, preallocate)
        {
        }

        /// <summary>
        /// The base class is given the same resettable wrapper, so the base's ReleaseFrame rewinds
        /// the enumerators made here.
        /// </summary>
        private PooledEnumerable(ResettableEnumerable<T> enumerable, int cap, bool preallocate) : base(enumerable, preallocate)
        {
            this.enumerable = enumerable;
            this.enumerators = new Enumerator[cap];
            if (preallocate)
            {
                for (int i = 0; i < cap; i++)
                {
                    this.enumerators[i] = new Enumerator(this, null);
                }
            }
        }

        protected new partial class Enumerator
        {
            /// <summary>
            /// A null enumerator takes a new one from the owner's source. The base gets the same
            /// instance, so both Current properties follow one enumerator.
            /// </summary>
            public Enumerator(PooledEnumerable<T> owner, IEnumerator<T> enumerator) : base(owner, enumerator = enumerator ?? owner.enumerable.GetEnumerator())
            {
                this.enumerator = enumerator;
            }
        }
    }
}
