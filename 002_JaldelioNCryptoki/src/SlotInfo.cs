using System;
using System.Windows.Browser;

namespace Jaldelio.NCryptoki
{
    /// <summary>
    /// Contains general information about a Slot
    /// </summary>
    [ScriptableType]
    public class SlotInfo
    {
        /// <summary>
        /// The Token is present in the Slot
        /// </summary>
        public const Int32 CKF_TOKEN_PRESENT = 0x00000001;
        /// <summary>
        /// The reader supports removable devices
        /// </summary>
        public const Int32 CKF_REMOVABLE_DEVICE = 0x00000002;
        /// <summary>
        /// The slot is a hardware one.
        /// </summary>
        public const Int32 CKF_HW_SLOT = 0x00000004;

        private INCryptokiMngd m_provider;
        private Int32 m_slotId;
        private String m_slotDescription;
        private Int32 m_flags;
        private String m_hardwareVersion;
        private String m_firmwareVersion;
        private String m_manufacturerId;

        internal SlotInfo(Int32 slotId, INCryptokiMngd provider) //throws CryptokiException
        {
            m_slotId = slotId;
            m_provider = provider;

            // Refresh runs in the constructor, so creating a SlotInfo needs the provider to be
            // reachable and throws CryptokiException on failure.
            Refresh();
        }
        /// <summary>
        /// The description of the slot
        /// </summary>
        public String Description
        {
            get
            {
                return m_slotDescription;
            }
            set
            {
                m_slotDescription = value;
            }
        }
        /// <summary>
        /// The flags <see cref="P:Jaldelio.NCryptoki.SlotInfo.Flags"/>CKF_REMOVABLE_DEVICE, <see cref="P:Jaldelio.NCryptoki.SlotInfo.Flags"/>CKF_TOKEN_PRESENT
        /// <see cref="P:Jaldelio.NCryptoki.SlotInfo.Flags"/>CKF_HW_SLOT
        /// or combination of all of them passed in an Int32 type value.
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
        /// Determines if there's a token present in the slot.
        /// </summary>
        public Boolean IsTokenPresent
        {
            get
            {
                // Each flag test is a bitwise AND; for example flags 0x5 report a token present
                // and a hardware slot, but not a removable device.
                return (m_flags & CKF_TOKEN_PRESENT) > 0;
            }
        }
        /// <summary>
        /// Checks if the slot supports removable devices
        /// </summary>
        public Boolean IsRemovableDevice
        {
            get
            {
                return (m_flags & CKF_REMOVABLE_DEVICE) > 0;
            }
        }
        /// <summary>
        /// Checks if the slot is a hardware slot
        /// </summary>
        public Boolean IsHardwareSlot
        {
            get
            {
                return (m_flags & CKF_HW_SLOT) > 0;
            }
        }
        /// <summary>
        /// The hardware version of the card.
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
        /// The firmware version of the card.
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
        /// If something changes in the slot (Token replacement by example)
        /// this function is used to update the slot information.
        /// </summary>
        internal void Refresh()
        {
            // The provider writes description, flags and versions back through the public setters.
            Int64 rv = m_provider.C_GetSlotInfo(m_slotId, this);

            if (rv != CryptokiException.CKR_OK)
                throw new CryptokiException(rv);
        }
        /// <summary>
        /// Returns the description of the slot
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return Description;
        }
    }
}
