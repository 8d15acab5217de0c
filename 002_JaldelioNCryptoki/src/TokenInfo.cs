using System;
using System.Windows.Browser;

namespace Jaldelio.NCryptoki
{
    /// <summary>
    /// Contains general information about a token
    /// </summary>
    [ScriptableType]
    public class TokenInfo
    {
        public const Int32 CKF_RNG = 0x00000001;
        public const Int32 CKF_WRITE_PROTECTED = 0x00000002;
        public const Int32 CKF_LOGIN_REQUIRED = 0x00000004;
        public const Int32 CKF_USER_PIN_INITIALIZED = 0x00000008;
        public const Int32 CKF_RESTORE_KEY_NOT_NEEDED = 0x00000020;
        public const Int32 CKF_CLOCK_ON_TOKEN = 0x00000040;
        public const Int32 CKF_PROTECTED_AUTHENTICATION_PATH = 0x00000100;
        public const Int32 CKF_DUAL_CRYPTO_OPERATIONS = 0x00000200;
        public const Int32 CKF_TOKEN_INITIALIZED = 0x00000400;
        public const Int32 CKF_SECONDARY_AUTHENTICATION = 0x00000800;
        /// <summary>
        /// Flags from this value upward report PIN retry and lock state and can change after each
        /// login attempt, so read them after a Refresh.
        /// </summary>
        public const Int32 CKF_USER_PIN_COUNT_LOW = 0x00010000;
        public const Int32 CKF_USER_PIN_FINAL_TRY = 0x00020000;
        public const Int32 CKF_USER_PIN_LOCKED = 0x00040000;
        public const Int32 CKF_USER_PIN_TO_BE_CHANGED = 0x00080000;
        public const Int32 CKF_SO_PIN_COUNT_LOW = 0x00100000;
        public const Int32 CKF_SO_PIN_FINAL_TRY = 0x00200000;
        public const Int32 CKF_SO_PIN_LOCKED = 0x00400000;
        public const Int32 CKF_SO_PIN_TO_BE_CHANGED = 0x00800000;



        private INCryptokiMngd m_provider = null;
        private Int32 m_slotId;
        private String m_tokenLabel;
        private String m_manufacturerId;
        private String m_model;
        private String m_serialnumber;
        private Int32 m_flags;
        private Int32 m_maxSessionCount;
        private Int32 m_sessionCount;
        private Int32 m_maxRWSessionCount;
        private Int32 m_rwSessionCount;
        private Int32 m_maxPINLen;
        private Int32 m_minPINLen;
        private Int32 m_totalPublicMemory;
        private Int32 m_freePublicMemory;
        private Int32 m_totalPrivateMemory;
        private Int32 m_freePrivateMemory;
        private String m_hardwareVersion;
        private String m_firmwareVersion;
        private String m_utcTime;

        internal TokenInfo(Int32 slotId, INCryptokiMngd provider)
        {
            m_slotId = slotId;
            m_provider = provider;
            // The constructor queries the token at once, so it throws if the token cannot be read.
            Refresh();
        }
        /// <summary>
        /// Gets or sets the token label name
        /// </summary>
        public String Label
        {
            get
            {
                return m_tokenLabel;
            }
            set
            {
                m_tokenLabel = value;
            }
        }
        /// <summary>
        /// Gets or sets the token manufacturer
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
        /// Gets or sets the model of the token.
        /// </summary>
        public String Model
        {
            get
            {
                return m_model;
            }
            set
            {
                m_model = value;
            }
        }
        /// <summary>
        /// Gets or sets the serialnumber of the token.
        /// </summary>
        public String SerialNumber
        {
            get
            {
                return m_serialnumber;
            }
            set
            {
                m_serialnumber = value;
            }
        }
        /// <summary>
        /// Gets or sets actual flags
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
        /// <summary>
        /// Gets or sets the maximum of active sessions that a token could support.
        /// </summary>
        public Int32 MaxSessionCount
        {
            get
            {
                return m_maxSessionCount;
            }
            set
            {
                m_maxSessionCount = value;
            }
        }
        /// <summary>
        /// Gets or sets the number of sessions in the token.
        /// </summary>
        public Int32 SessionCount
        {
            get
            {
                return m_sessionCount;
            }
            set
            {
                m_sessionCount = value;
            }
        }
        /// <summary>
        /// Gets or sets the maximum of active R/W sessions that a token could support.
        /// </summary>
        public Int32 MaxRWSessionCount
        {
            get
            {
                return m_maxRWSessionCount;
            }
            set
            {
                m_maxRWSessionCount = value;
            }
        }
        /// <summary>
        /// Gets or sets the number of R/W sessions in the token.
        /// </summary>
        public Int32 RWSessionCount
        {
            get
            {
                return m_rwSessionCount;
            }
            set
            {
                m_rwSessionCount = value;
            }
        }
        /// <summary>
        /// Gets or sets the maximum length in bytes of the PIN.
        /// </summary>
        public Int32 MaxPINLen
        {
            get
            {
                return m_maxPINLen;
            }
            set
            {
                m_maxPINLen = value;
            }
        }
        /// <summary>
        /// Gets or sets the minimum length in bytes of the PIN.
        /// </summary>
        public Int32 MinPINLen
        {
            get
            {
                return m_minPINLen;
            }
            set
            {
                m_minPINLen = value;
            }
        }
        /// <summary>
        /// Get/Set the total amount of memory on the token to store public objects (Bytes).
        /// </summary>
        public Int32 TotalPublicMemory
        {
            get
            {
                return m_totalPublicMemory;
            }
            set
            {
                m_totalPublicMemory = value;
            }
        }
        /// <summary>
        /// Get/Set the amount of free (unused) memory on the token for public objects (Bytes).
        /// </summary>
        public Int32 FreePublicMemory
        {
            get
            {
                return m_freePublicMemory;
            }
            set
            {
                m_freePublicMemory = value;
            }
        }
        /// <summary>
        /// Get/Set the amount of memory on the token to store private objects (Bytes).
        /// </summary>
        public Int32 TotalPrivateMemory
        {
            get
            {
                return m_totalPrivateMemory;
            }
            set
            {
                m_totalPrivateMemory = value;
            }
        }
        /// <summary>
        /// Get/set the amount of free (unused) memory on the token for private objects (Bytes).
        /// </summary>
        public Int32 FreePrivateMemory
        {
            get
            {
                return m_freePrivateMemory;
            }
            set
            {
                m_freePrivateMemory = value;
            }
        }
        /// <summary>
        /// Get/set the hardware version of the token
        /// </summary>
        public String HardwareVersion
        {
            get
            {
                return m_hardwareVersion;
            }
            set
            {
                m_hardwareVersion = value;
            }
        }
        /// <summary>
        /// Gets/sets the firmware version of the token.
        /// </summary>
        public String FirmwareVersion
        {
            get
            {
                return m_firmwareVersion;
            }
            set
            {
                m_firmwareVersion = value;
            }
        }
        /// <summary>
        /// Gets/sets the current utc time of the token.
        /// </summary>
        public String UTCTime
        {
            get
            {
                return m_utcTime;
            }
            set
            {
                m_utcTime = value;
            }
        }
        /// <summary>
        /// Gets the actual info from the token.
        /// </summary>
        internal void Refresh()
        {
            Int64 rv;

            try
            {
                // The provider fills every field through the public setters; any exception it
                // throws becomes CKR_GENERAL_ERROR and the original cause is lost.
                rv = m_provider.C_GetTokenInfo(m_slotId, this);
            }
            catch (Exception)
            {
                throw new CryptokiException(CryptokiException.CKR_GENERAL_ERROR);
            }

            if (rv != CryptokiException.CKR_OK)
                throw new CryptokiException(rv);
        }
        /// <summary>
        /// Returns the label of a token.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return Label;
        }
    }
}
