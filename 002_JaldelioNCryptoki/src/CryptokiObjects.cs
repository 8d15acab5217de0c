using System;
using System.Collections.Generic;
using System.Windows.Browser;

namespace Jaldelio.NCryptoki
{
    /// <summary>
    /// The objects on the token, as one <see cref="Jaldelio.NCryptoki.Session"/> sees them: create,
    /// find and destroy.
    /// </summary>
    [ScriptableType]
    public class CryptokiObjects
    {
        private Int32 m_sessionId;
        private INCryptokiMngd m_provider;

        internal CryptokiObjects(Int32 sessionId, INCryptokiMngd provider)
        {
            m_sessionId = sessionId;
            m_provider = provider;
        }
        /// <summary>
        /// Creates an object from a template.
        /// </summary>
        /// <param name="template">the new object's attributes</param>
        /// <returns>the new object</returns>
        public CryptokiObject Create(CryptokiCollection template)
        {
            Int32 hObject;
            Int32 rv = m_provider.C_CreateObject(m_sessionId, template, out hObject);

            if (rv != 0)
                throw new CryptokiException(rv);

            return CryptokiObject.FromHandle(m_sessionId, hObject, m_provider);
        }
        /// <summary>
        /// Finds the objects whose attributes match the template; an empty template finds all.
        /// </summary>
        /// <param name="template">the attributes to match</param>
        /// <returns>the objects found</returns>
        public CryptokiObject[] Find(CryptokiCollection template)
        {
            Int32 rv = m_provider.C_FindObjectsInit(m_sessionId, template);

            if (rv != 0)
                throw new CryptokiException(rv);

            // Fetched in batches until a call finds no more; the search is closed in any case.
            List<Int32> handles = new List<Int32>();
            Int32 count;
            do
            {
                count = handles.Count;
                rv = m_provider.C_FindObjects(m_sessionId, 16, handles);
            } while (rv == 0 && handles.Count > count);

            Int32 rvFinal = m_provider.C_FindObjectsFinal(m_sessionId);

            if (rv == 0)
                rv = rvFinal;
            if (rv != 0)
                throw new CryptokiException(rv);

            return handles.ConvertAll(h => CryptokiObject.FromHandle(m_sessionId, h, m_provider)).ToArray();
        }
        /// <summary>
        /// Destroys an object on the token.
        /// </summary>
        /// <param name="obj">the object to destroy</param>
        public void Destroy(CryptokiObject obj)
        {
            Int32 rv = m_provider.C_DestroyObject(m_sessionId, obj.Handle);

            if (rv != 0)
                throw new CryptokiException(rv);
        }
    }
}
