// Stand-in for NaughtyAttributes (inspector attributes): named values for a Dropdown.
using System.Collections;
using System.Collections.Generic;

namespace NaughtyAttributes
{
    /// <summary>
    /// Has no Add method, unlike NaughtyAttributes, so the list always stays empty.
    /// </summary>
    public class DropdownList<T> : IEnumerable<KeyValuePair<string, object>>
    {
        private readonly List<KeyValuePair<string, object>> values = new List<KeyValuePair<string, object>>();

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            return values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
