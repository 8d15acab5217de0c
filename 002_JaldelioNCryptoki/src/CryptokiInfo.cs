using System;
using System.Windows.Browser;

namespace Jaldelio.NCryptoki
{
    /// <summary>
    /// General information about the Cryptoki library, as <see cref="Jaldelio.NCryptoki.Cryptoki.Info"/> reads it.
    /// </summary>
    [ScriptableType]
    public class CryptokiInfo
    {
        private String m_version;
        private String m_manufacturerId;
        private String m_libDescription;
        private String m_libVersion;
        private Int32 m_flags;

        internal CryptokiInfo()
        {
        }
        /// <summary>
        /// The Cryptoki interface version of the library.
        /// </summary>
        public String Version
        {
            get
            {
                return m_version;
            }
            set
            {
                m_version = value;
            }
        }
        /// <summary>
        /// The manufacturer ID.
        /// </summary>
        public String ManufacturerID
        {
            get
            {
                return m_manufacturerId;
            }
            set
            {
                m_manufacturerId = value;
            }
        }
        /// <summary>
        /// The description of the library.
        /// </summary>
        public String LibDescription
        {
            get
            {
                return m_libDescription;
            }
            set
            {
                m_libDescription = value;
            }
        }
        /// <summary>
        /// The version of the library itself.
        /// </summary>
        public String LibVersion
        {
            get
            {
                return m_libVersion;
            }
            set
            {
                m_libVersion = value;
            }
        }
        /// <summary>
        /// The library's flags.
        /// </summary>
        public Int32 Flags
        {
            get
            {
                return m_flags;
            }
            set
            {
                m_flags = value;
            }
        }
    }
}
