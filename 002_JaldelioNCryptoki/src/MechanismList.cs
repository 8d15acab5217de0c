/*
 * Holds the mechanisms found for a slot in a dictionary keyed by MechanismType. The dictionary is
 * filled only through the internal AddMechanism and read by lookup, count or enumeration.
 */
using System.Collections.Generic;
using System.Collections;
using System.Windows.Browser;

namespace Jaldelio.NCryptoki
{
    [ScriptableType]
    public class MechanismList : IEnumerable<MechanismInfo>
    {
        // Internal mapping of the mechanisms that have been populated,
        // keyed by mechanism type.
        System.Collections.Generic.Dictionary<int, MechanismInfo> _mechanisms;

        internal MechanismList()
        {
            _mechanisms = new Dictionary<int, MechanismInfo>();
        }

        // Find a mechanism in the mechanism list
        public MechanismInfo FindMechanism(int type)
        {
            // Returns null rather than throwing when no mechanism of that type was added.
            if (_mechanisms.ContainsKey(type))
                return _mechanisms[type];
            return null;
        }

        internal void AddMechanism(MechanismInfo mech)
        {
            // Dictionary.Add throws ArgumentException if a mechanism with the same type was
            // already added.
            _mechanisms.Add(mech.MechanismType, mech);
        }

        public bool Contains(int type)
        {
            return _mechanisms.ContainsKey(type);
        }

        public int Count
        {
            get
            {
                return _mechanisms.Count;
            }
        }

        #region IEnumerable Members

        // Enumerator
        IEnumerator<MechanismInfo> IEnumerable<MechanismInfo>.GetEnumerator()
        {
            // Both enumerators walk the dictionary's values, whose order is not tied to the order
            // in which they were added.
            return _mechanisms.Values.GetEnumerator();
        }
        public IEnumerator GetEnumerator()
        {
            return _mechanisms.Values.GetEnumerator();
        }
        #endregion
    }
}
