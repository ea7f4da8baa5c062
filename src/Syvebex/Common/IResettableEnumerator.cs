using System.Collections;
using System.Collections.Generic;

namespace Syvebex.Common
{
    /// <summary>
    /// An enumerator whose Reset rewinds it to its reset point, so it can be run again.
    /// </summary>
    public interface IResettableEnumerator : IEnumerator
    {
    }

    public interface IResettableEnumerator<T> : IResettableEnumerator, IEnumerator<T>
    {
    }
}
