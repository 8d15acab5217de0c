using System;
using System.Windows.Browser;

namespace Jaldelio.NCryptoki
{
    /// <summary>
    /// Represents the state of a userand certain information describing a <see cref="Jaldelio.NCryptoki.Session"/>
    /// </summary>
    [ScriptableType]
    public class SessionInfo
    {
        public const Int32 CKS_RO_PUBLIC_SESSION = 0x00000000;
        public const Int32 CKS_RO_USER_FUNCTIONS = 0x00000001;
        public const Int32 CKS_RW_PUBLIC_SESSION = 0x00000002;
        public const Int32 CKS_RW_USER_FUNCTIONS = 0x00000003;
        public const Int32 CKS_RW_SO_FUNCTIONS = 0x00000004;
        public const Int32 CKF_RW_SESSION = 0x00000002;
        public const Int32 CKF_SERIAL_SESSION = 0x00000004;

        private Int32 m_state;
        private Int32 m_flags;
        private Int32 m_deviceError;
        private Int32 m_slotId;

        /// <summary>
        /// The provider fills the state, flags and device-error fields through the public setters
        /// on this instance.
        /// </summary>
        internal SessionInfo(Int32 sessionId, INCryptokiMngd iface) //throw(CryptokiException)
        {
            long rv;

            try
            {
                rv = iface.C_GetSessionInfo(sessionId, this);
            }
            catch (Exception)
            {
                // Any exception thrown by the provider is replaced by CKR_GENERAL_ERROR, so the
                // original cause is not kept.
                throw new CryptokiException(CryptokiException.CKR_GENERAL_ERROR);
            }

            if (rv != CryptokiException.CKR_OK)
                throw new CryptokiException(rv);
        }
        /// <summary>
        /// Gets the actual state of the session.
        /// </summary>
        public Int32 State
        {
            set
            {
                m_state = value;
            }
            get
            {
                return m_state;
            }
        }
        /// <summary>
        /// Gets the actual flags of the session. Session can be SERIAL or R/W
        /// </summary>
        public Int32 Flags
        {
            set
            {
                m_flags = value;
            }
            get
            {
                return m_flags;
            }
        }
        /// <summary>
        /// Teoritically device dependant.
        /// </summary>
        public Int32 DeviceError
        {
            set
            {
                m_deviceError = value;
            }
            get
            {
                return m_deviceError;
            }
        }
        /// <summary>
        /// Gets the Slot ID
        /// </summary>
        public Int32 SlotID
        {
            set
            {
                m_slotId = value;
            }
            get
            {
                return m_slotId;
            }
        }
        /// <summary>
        /// Determines if the user has logged the token
        /// </summary>
        public Boolean IsLoggedIn
        {
            get
            {
                // Read-only and read-write public states count as not logged in; user and
                // security-officer states, on read-only or read-write sessions, count as logged
                // in.
                return m_state == CKS_RO_USER_FUNCTIONS ||
                    m_state == CKS_RW_USER_FUNCTIONS ||
                    m_state == CKS_RW_SO_FUNCTIONS;
            }
        }
    }
}
