using System;
using System.Windows.Browser;

namespace Jaldelio.NCryptoki
{
    /// <summary>
    /// Holds byte values for the attributes in the object:
    /// 
    /// <p/>
    /// <see cref="P:Jaldelio.NCryptoki.X509Certificate.Issuer"/>
    /// <p/>
    /// <see cref="P:Jaldelio.NCryptoki.X509Certificate.Subject"/>
    /// <p/>
    /// <see cref="P:Jaldelio.NCryptoki.X509Certificate.ID"/>
    /// 
    /// </summary>
    [ScriptableType]
    public class X509Certificate : Certificate
    {
        internal X509Certificate(Int32 sessionId, Int32 obj, INCryptokiMngd iface) : base(sessionId, obj, iface) { }
        /// <summary>
        /// DER-encoding of the certificate issuer name
        /// </summary>
        public Byte[] Issuer
        {
            get
            {
                // Each property fetches its attribute value and casts it to a byte array, so a
                // missing attribute throws rather than returning null.
                return (Byte[])Attributes[ObjectAttribute.CKA_ISSUER].AttributeValue;
            }
        }
        /// <summary>
        /// DER-encoding of the certificate subject name
        /// </summary>
        public Byte[] Subject
        {
            get
            {
                return (Byte[])Attributes[ObjectAttribute.CKA_SUBJECT].AttributeValue;
            }
        }
        /// <summary>
        /// Key identifer for public/private key pair
        /// </summary>
        public Byte[] ID
        {
            get
            {
                return (Byte[])Attributes[ObjectAttribute.CKA_ID].AttributeValue;
            }
        }
    }
}
