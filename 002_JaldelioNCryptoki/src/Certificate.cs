using System;
using System.Windows.Browser;

namespace Jaldelio.NCryptoki
{
    /// <summary>
    /// A certificate object, the parent class of <see cref="Jaldelio.NCryptoki.X509Certificate"/> and
    /// <see cref="Jaldelio.NCryptoki.X509AttributeCertificate"/>.
    /// </summary>
    [ScriptableType]
    public class Certificate : Storage
    {
        public const Int32 CKC_X_509 = 0x00000000;
        public const Int32 CKC_X_509_ATTR_CERT = 0x00000001;

        internal Certificate(Int32 sessionId, Int32 obj, INCryptokiMngd iface) : base(sessionId, obj, iface) { }
    }
}
