using System;
using System.Windows.Browser;

namespace Jaldelio.NCryptoki
{
    /// <summary>
    /// Class representation for a simple Diffie-Hellman key.
    /// </summary>
    [ScriptableType]
    public class X942DHPrivateKey : DSAPrivateKey
    {
        /// <summary>
        /// Adds nothing to the DSA private key base; only the type differs.
        /// </summary>
        internal X942DHPrivateKey(
            Int32 sessionId,
            Int32 obj,
            INCryptokiMngd iface)
            : base(sessionId, obj, iface)
        {
        }
    }
}
