using System;
using System.Windows.Browser;

namespace Jaldelio.NCryptoki
{
    /// <summary>
    /// Holds byte values for the attributes in the object:
    /// 
    /// <p/>
    /// <see cref="P:Jaldelio.NCryptoki.X509AttributeCertificate.ACIssuer"/>
    /// <p/>
    /// <see cref="P:Jaldelio.NCryptoki.X509AttributeCertificate.AttributeTypes"/>
    /// <p/>
    /// <see cref="P:Jaldelio.NCryptoki.X509AttributeCertificate.Owner"/>
    /// 
    /// </summary>
    [ScriptableType]
    public class X509AttributeCertificate : Certificate
    {
        internal X509AttributeCertificate(Int32 sessionId, Int32 obj, INCryptokiMngd iface) : base(sessionId, obj, iface) { }
        /// <summary>
        /// DER-encoding of the Attribute Certificate's issuer
        /// </summary>
        public Byte[] ACIssuer
        {
            get
            {
                // The getter unboxes the attribute value as a byte array and throws if the
                // attribute is absent or holds another type.
                return (Byte[])Attributes[ObjectAttribute.CKA_AC_ISSUER].AttributeValue;
            }
        }
        /// <summary>
        /// DER-encoding of the Attribute Certificate's subject
        /// </summary>
        public Byte[] Owner
        {
            get
            {
                return (Byte[])Attributes[ObjectAttribute.CKA_OWNER].AttributeValue;
            }
        }
        /// <summary>
        /// BER-encoding of the attribute types contained in the Attribute Certificate
        /// </summary>
        public Byte[] AttributeTypes
        {
            get
            {
                return (Byte[])Attributes[ObjectAttribute.CKA_ATTR_TYPES].AttributeValue;
            }
        }
    }
}
