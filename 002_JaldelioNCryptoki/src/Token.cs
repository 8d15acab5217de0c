using System;
using System.Runtime.InteropServices;
using System.Windows.Browser;

namespace Jaldelio.NCryptoki
{
    /// <summary>
    /// Represents the cryptographic capabilities and general information about a
    /// token. If a <see cref="Jaldelio.NCryptoki.Slot"/> has a <see cref="Jaldelio.NCryptoki.Token"/> in it, all information 
    /// can be obtained from here. To get an instance, call Token from <see cref="Jaldelio.NCryptoki.Slot"/>
    /// class.
    /// </summary>
    [ScriptableType]
    public class Token
    {
        private INCryptokiMngd m_provider = null;    // provider used
        private Slot m_actualSlot = null;            // actual slot
        private TokenInfo m_info = null;             // the actual info

        internal Token(Slot slot, INCryptokiMngd provider)
        {
            m_actualSlot = slot;
            m_provider = provider;
        }

        /// <summary>
        /// Gets the actual <see cref="Jaldelio.NCryptoki.Slot"/> where the token is in place.
        /// </summary>
        public Slot Slot
        {
            get
            {
                return m_actualSlot;
            }
        }
        /// <summary>
        /// Gets a <see cref="Jaldelio.NCryptoki.MechanismList"/> with for each valid mechanism in the token.
        /// </summary>
        public MechanismList MechanismList
        {
            get
            {
                //This can throw an exception being caught by the caller
                MechanismList toReturn = new MechanismList();
                // The provider fills this list with mechanism type codes for the slot.
                System.Collections.Generic.List<Int32> ml = new System.Collections.Generic.List<Int32>();
                Int32 rv = 0;
                rv = m_provider.C_GetMechanismList(m_actualSlot.SlotID, ml);

                if (rv != 0)
                    throw new CryptokiException(rv);

                foreach (Int32 t in ml)
                {
                    // One MechanismInfo is built for each code and queried on the spot, so a long
                    // list costs one provider call per mechanism.
                    toReturn.AddMechanism(new MechanismInfo(m_actualSlot.SlotID, t, m_provider));
                }

                return toReturn;
            }
        }
        /// <summary>
        /// Gets the physical actual <see cref="Jaldelio.NCryptoki.TokenInfo"/>
        /// </summary>
        public TokenInfo Info
        {
            get
            {
                // Created once, then refreshed on every later read, so callers always get current
                // counts and flags.
                if (m_info == null)
                    m_info = new TokenInfo(m_actualSlot.SlotID, m_provider);
                else
                    m_info.Refresh();

                return m_info;
            }
        }
        /// <summary>
        /// Opens a new serial <see cref="Jaldelio.NCryptoki.Session"/> with the token.
        /// 
        /// </summary>
        /// <param name="flags">flags actually passed to the cryptoki layer</param>
        /// <returns></returns>
        public Session OpenSession(Int32 flags)
        {
            // The constructor opens the native session at once and throws CryptokiException if the
            // token refuses.
            return new Session(this, flags, null, null, m_provider);
        }
        /// <summary>
        /// Opens a new serial <see cref="Jaldelio.NCryptoki.Session"/> with the token passing an Application object
        /// and Notifier delegate.
        /// 
        /// </summary>
        /// <param name="flags">flags actually passed to the cryptoki layer</param>
        /// <param name="app">an application defined object</param>
        /// <param name="notify">a notification callback function that is called by cryptoki provider.</param>
        /// <returns></returns>
        [ComVisible(false)]
        public Session OpenSession(Int32 flags, Object app, Delegate notify)
        {
            return new Session(this, flags, app, notify, m_provider);
        }
        /// <summary>
        /// Gets the token info (Token label).
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return Info.Label;
        }
    }
}
