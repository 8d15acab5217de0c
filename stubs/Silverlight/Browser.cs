// Stand-in for the two types of Silverlight's System.Windows.Browser (the HTML Bridge) that the
// library uses; compiled into the library. No browser hosts it here: the attribute only marks a
// class, and a ScriptObject is a script array made from the values that it holds.
using System;

namespace System.Windows.Browser
{
    public sealed class ScriptableTypeAttribute : Attribute
    {
    }

    public class ScriptObject
    {
        private readonly Double[] m_items;

        public ScriptObject(params Double[] items)
        {
            m_items = items;
        }

        // A script array answers "length" with a double, as Silverlight hands numbers over.
        public Object GetProperty(String name)
        {
            return name == "length" ? (Object)(Double)m_items.Length : null;
        }

        public Object GetProperty(Int32 index)
        {
            return m_items[index];
        }
    }
}
