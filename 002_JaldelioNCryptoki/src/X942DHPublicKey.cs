using System;
using System.Windows.Browser;

namespace Jaldelio.NCryptoki
{
    /// <summary>
    /// Class representation for a simple Diffie-Hellman public key.
    /// </summary>
    [ScriptableType]
    public class X942DHPublicKey : DSAPublicKey
    {
        /// <summary>
        /// Adds nothing to the DSA public key base; only the type differs.
        /// </summary>
        internal X942DHPublicKey(
             Int32 sessionId,
             Int32 obj,
             INCryptokiMngd iface)
            : base(sessionId, obj, iface)
        {
        }
    }
}
