using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Browser;

namespace Jaldelio.NCryptoki
{
    /// <summary>
    /// Represents a <see cref="Jaldelio.NCryptoki.SlotInfo"/>.
    /// </summary>
    [ScriptableType]
    public class Slot
    {
        private INCryptokiMngd m_provider;           // provider used
        private Int32 m_slotId;                      // slot to use
        private SlotInfo m_slotInfo;                 // the actual slot info
        private Token m_actualToken;                 // the actual token

        /// <summary>
        /// Gets an instance of the <see cref="Jaldelio.NCryptoki.Slot"/> <see langword="class"/>.
        /// </summary>
        /// <param name="slotID">the Slot ID to be used</param>
        /// <param name="cryptokimngd">the provider (managed interface) to use</param>
        public Slot(Int32 slotID, INCryptokiMngd cryptokimngd)
        {
            m_slotId = slotID;
            m_provider = cryptokimngd;
        }
        /// <summary>
        /// Gets the slot ID used by this slot.
        /// </summary>
        public Int32 SlotID
        {
            get
            {
                return m_slotId;
            }
        }
        /// <summary>
        /// Gets the <see cref="Jaldelio.NCryptoki.SlotInfo"/> for this <see cref="Jaldelio.NCryptoki.Slot"/>.
        /// </summary>
        public SlotInfo Info
        {
            get
            {
                // The first access queries the slot when the SlotInfo is created; later accesses
                // refresh that same object, so every read reaches the provider and any caller
                // already holding it sees the update too.
                if (m_slotInfo == null)
                    m_slotInfo = new SlotInfo(m_slotId, m_provider);
                else
                    m_slotInfo.Refresh(); //update

                return m_slotInfo;
            }
        }
        /// <summary>
        /// Gets the actual <see cref="Jaldelio.NCryptoki.Token"/>. If the slot does not contain a valid <see cref="Jaldelio.NCryptoki.Token"/>
        /// an exception is thrown.
        /// </summary>
        public Token Token
        {
            get
            {
                // Presence is checked on every access because the token can be removed between
                // calls.
                if (!IsTokenPresent)
                    throw new CryptokiException(CryptokiException.CKR_TOKEN_NOT_PRESENT);

                // The Token wrapper is created once and reused, even when the physical token is
                // swapped; its own Info refreshes on each read.
                if (m_actualToken == null)
                    m_actualToken = new Token(this, m_provider);

                return m_actualToken;
            }
        }
        /// <summary>
        /// Checks if there's a valid token in the <see cref="Jaldelio.NCryptoki.Slot"/> and can be used. If it is 
        /// <see langword="true"/>, <see cref="Jaldelio.NCryptoki.Slot.Token"/> is a valid <see cref="Jaldelio.NCryptoki.Token"/>.
        /// </summary>
        public Boolean IsTokenPresent
        {
            get
            {
                return Info.IsTokenPresent;
            }
        }
        /// <summary>
        /// Closes all session with the token contained in the slot.
        /// </summary>
        /// <returns></returns>
        public Int32 CloseAllSessions()
        {
            return m_provider.C_CloseAllSessions(m_slotId);
        }
        /// <summary>
        /// Initializes a token with a PIN and the label to avoid unauthorized use.
        /// 
        /// </summary>
        /// <param name="pin">the actual pin</param>
        /// <param name="label">the initial label name, up to 32 characters</param>
        /// <returns></returns>
        public Int32 InitToken(String pin, String label)
        {
            // The string PIN is encoded as UTF-8 before being sent; the label is passed on as a
            // string.
            Byte[] toByteArray = Encoding.UTF8.GetBytes(pin);
            return m_provider.C_InitToken(m_slotId, toByteArray, label);
        }
        public Int32 InitToken([In, MarshalAs(UnmanagedType.LPArray)] Byte[] pin, String label)
        {
            return m_provider.C_InitToken(m_slotId, pin, label);
        }

        /// <summary>
        /// Returns the description of the slot.
        /// </summary>
        /// <returns></returns>
        public override String ToString()
        {
            return Info.Description;
        }
    }
}
