using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Browser;
using System.Linq;

namespace Jaldelio.NCryptoki
{
    /// <summary>
    /// Slot list collection
    /// </summary>
    [ScriptableType]
    public class SlotList: IEnumerable<Slot>
    {
        private List<Slot> m_slots = new List<Slot>();

        internal SlotList(ICollection<Slot> collection)
        {
            // The slots are copied into a private list, so later changes to the source collection
            // do not affect this list.
            m_slots.AddRange(collection);
        }
        /// <summary>
        /// Gets a slot by its ID.
        /// </summary>
        /// <param name="slotID"></param>
        /// <returns></returns>
        public Slot GetSlot(Int32 slotID)
        {
            // Returns null when no slot has the given ID; if IDs repeat, the first match in list
            // order wins.
            return (from s in m_slots where s.SlotID == slotID select s).FirstOrDefault();
        }

        /// <summary>
        /// Gets a <see cref="Jaldelio.NCryptoki.Slot"/> by its index.
        /// </summary>
        /// <param name="idx">The index.</param>
        /// <returns>A <see cref="Jaldelio.NCryptoki.Slot"/></returns>
        public Slot this [Int32 idx]
        {
            get
            {
                return m_slots[idx];
            }
        }
        /// <summary>
        /// Same as the indexer, but a method that scripts can call; an index out of range throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public Slot Get(Int32 idx)
        {
            return m_slots[idx];
        }
        internal void Add(Slot slot)
        {
            m_slots.Add(slot);
        }
        /// <summary>
        /// Gets the number of slots in this list.
        /// </summary>
        public Int32 Count 
        {
            get
            {
                return m_slots.Count;
            }
        }

        IEnumerator<Slot> IEnumerable<Slot>.GetEnumerator()
        {
            return m_slots.GetEnumerator();
        }

        public IEnumerator GetEnumerator()
        {
            return m_slots.GetEnumerator();
        }
    }
}
