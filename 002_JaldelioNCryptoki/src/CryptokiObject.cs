using System;
using System.Windows.Browser;

namespace Jaldelio.NCryptoki
{
    /// <summary>
    /// An object on the token, seen through a session. The parent class of <see cref="Jaldelio.NCryptoki.Storage"/>
    /// and <see cref="Jaldelio.NCryptoki.HardwareFeature"/>.
    /// </summary>
    [ScriptableType]
    public class CryptokiObject
    {
        public const Int32 CKO_DATA = 0x00000000;
        public const Int32 CKO_CERTIFICATE = 0x00000001;
        public const Int32 CKO_PUBLIC_KEY = 0x00000002;
        public const Int32 CKO_PRIVATE_KEY = 0x00000003;
        public const Int32 CKO_SECRET_KEY = 0x00000004;
        public const Int32 CKO_HW_FEATURE = 0x00000005;
        public const Int32 CKO_DOMAIN_PARAMETERS = 0x00000006;
        public const Int32 CKO_MECHANISM = 0x00000007;
        public const Int32 CKO_VENDOR_DEFINED = unchecked((Int32)0x80000000);

        private Int32 m_sessionId;
        private Int32 m_hObject;
        private Int32 m_objectClass;
        private INCryptokiMngd m_provider;
        private ObjectAttributes m_attributes;

        internal CryptokiObject(Int32 sessionId, Int32 hObject, INCryptokiMngd provider)
        {
            m_sessionId = sessionId;
            m_hObject = hObject;
            m_provider = provider;
            m_attributes = new ObjectAttributes(sessionId, hObject, provider);
        }
        /// <summary>
        /// Gets the object's handle on the token.
        /// </summary>
        public Int32 Handle
        {
            get
            {
                return m_hObject;
            }
        }
        /// <summary>
        /// Gets the object class (CKO_), as the key classes set it.
        /// </summary>
        public Int32 ObjectClass
        {
            get
            {
                return m_objectClass;
            }
            protected set
            {
                m_objectClass = value;
            }
        }
        /// <summary>
        /// Gets the object's attributes by type; each one is read from the token when it is asked for.
        /// </summary>
        public ObjectAttributes Attributes
        {
            get
            {
                return m_attributes;
            }
        }
        /// <summary>
        /// Gets the size of the object on the token, in bytes.
        /// </summary>
        public Int32 Size
        {
            get
            {
                Int32 size;
                Int32 rv = m_provider.C_GetObjectSize(m_sessionId, m_hObject, out size);

                if (rv != 0)
                    throw new CryptokiException(rv);

                return size;
            }
        }
        /// <summary>
        /// Gives the attributes of the template their new values on the token.
        /// </summary>
        /// <param name="template">the attributes and their values</param>
        public void SetAttributeValue(CryptokiCollection template)
        {
            Int32 rv = m_provider.C_SetAttributeValue(m_sessionId, m_hObject, template);

            if (rv != 0)
                throw new CryptokiException(rv);
        }
        /// <summary>
        /// Copies the object, the template's attributes changed in the copy.
        /// </summary>
        /// <param name="template">the attributes that the copy takes in place of the object's</param>
        /// <returns>the copy</returns>
        public CryptokiObject Copy(CryptokiCollection template)
        {
            Int32 hCopy;
            Int32 rv = m_provider.C_CopyObject(m_sessionId, m_hObject, template, out hCopy);

            if (rv != 0)
                throw new CryptokiException(rv);

            return FromHandle(m_sessionId, hCopy, m_provider);
        }

        /// <summary>
        /// Builds the class that fits the object's class (and key or certificate type).
        /// </summary>
        internal static CryptokiObject FromHandle(Int32 session, Int32 hObject, INCryptokiMngd provider)
        {
            CryptokiObject obj = new CryptokiObject(session, hObject, provider);

            switch ((Int32)obj.Attributes[ObjectAttribute.CKA_CLASS].AttributeValue)
            {
                case CKO_DATA:
                    return new Storage(session, hObject, provider);
                case CKO_CERTIFICATE:
                    switch ((Int32)obj.Attributes[ObjectAttribute.CKA_CERTIFICATE_TYPE].AttributeValue)
                    {
                        case Certificate.CKC_X_509:
                            return new X509Certificate(session, hObject, provider);
                        case Certificate.CKC_X_509_ATTR_CERT:
                            return new X509AttributeCertificate(session, hObject, provider);
                        default:
                            return new Certificate(session, hObject, provider);
                    }
                case CKO_PUBLIC_KEY:
                    switch ((Int32)obj.Attributes[ObjectAttribute.CKA_KEY_TYPE].AttributeValue)
                    {
                        case Key.CKK_RSA:
                            return new RSAPublicKey(session, hObject, provider);
                        case Key.CKK_DSA:
                            return new DSAPublicKey(session, hObject, provider);
                        case Key.CKK_EC:
                            return new ECPublicKey(session, hObject, provider);
                        case Key.CKK_DH:
                        case Key.CKK_X9_42_DH:
                            return new X942DHPublicKey(session, hObject, provider);
                        case Key.CKK_KEA:
                            return new KEAPublicKey(session, hObject, provider);
                        default:
                            return new PublicKey(session, hObject, provider);
                    }
                case CKO_PRIVATE_KEY:
                    switch ((Int32)obj.Attributes[ObjectAttribute.CKA_KEY_TYPE].AttributeValue)
                    {
                        case Key.CKK_RSA:
                            return new RSAPrivateKey(session, hObject, provider);
                        case Key.CKK_DSA:
                            return new DSAPrivateKey(session, hObject, provider);
                        case Key.CKK_EC:
                            return new ECPrivateKey(session, hObject, provider);
                        case Key.CKK_DH:
                        case Key.CKK_X9_42_DH:
                            return new X942DHPrivateKey(session, hObject, provider);
                        case Key.CKK_KEA:
                            return new KEAPrivateKey(session, hObject, provider);
                        default:
                            return new PrivateKey(session, hObject, provider);
                    }
                case CKO_SECRET_KEY:
                    return new SecretKey(session, hObject, provider);
                case CKO_HW_FEATURE:
                    return new HardwareFeature(session, hObject, provider);
                default:
                    return obj;
            }
        }
    }

    /// <summary>
    /// The attributes of one <see cref="Jaldelio.NCryptoki.CryptokiObject"/>, by type.
    /// </summary>
    [ScriptableType]
    public class ObjectAttributes
    {
        private Int32 m_sessionId;
        private Int32 m_hObject;
        private INCryptokiMngd m_provider;

        internal ObjectAttributes(Int32 sessionId, Int32 hObject, INCryptokiMngd provider)
        {
            m_sessionId = sessionId;
            m_hObject = hObject;
            m_provider = provider;
        }
        /// <summary>
        /// Reads the attribute of that type from the token; a code other than CKR_OK throws
        /// <see cref="Jaldelio.NCryptoki.CryptokiException"/>.
        /// </summary>
        /// <param name="type">the attribute type (CKA_)</param>
        public ObjectAttribute this[Int32 type]
        {
            get
            {
                CryptokiCollection template = new CryptokiCollection();
                template.Add(new ObjectAttribute(type));
                Int32 rv = m_provider.C_GetAttributeValue(m_sessionId, m_hObject, template);

                if (rv != 0)
                    throw new CryptokiException(rv);

                return template[0];
            }
        }
    }
}
