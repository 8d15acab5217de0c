/*
 * Exposes a private key's attributes as typed properties on top of Key. The constructor lets the
 * base class take the session, handle and managed interface, then marks the object class as a
 * private key. Each property reads one entry from the inherited Attributes collection and casts
 * the value that ObjectAttribute decodes.
 */
using System.Windows.Browser;


namespace Jaldelio.NCryptoki
{
    [ScriptableType]
    public class PrivateKey : Key
    {
        internal PrivateKey(int session, int handle, INCryptokiMngd ncry)
            : base(session, handle, ncry)
        {
            // Set after the base constructor has run, so subclasses such as RSAPrivateKey also
            // carry CKO_PRIVATE_KEY.
            ObjectClass = CKO_PRIVATE_KEY;
        }

        public byte[] Subject
        {
            get
            {
                // CKA_SUBJECT matches no decoding case, so this returns the stored bytes or null.
                return ((byte[])Attributes[ObjectAttribute.CKA_SUBJECT].AttributeValue);
            }
        }

        public bool Decrypt
        {
            get
            {
                // The bool cast holds because CKA_DECRYPT decodes from its first byte as a bool;
                // the same holds for every flag property below.
                return ((bool)Attributes[ObjectAttribute.CKA_DECRYPT].AttributeValue);
            }
        }

        public bool Sign
        {
            get
            {
                return ((bool)Attributes[ObjectAttribute.CKA_SIGN].AttributeValue);
            }
        }

        public bool SignRecover
        {
            get
            {
                return ((bool)Attributes[ObjectAttribute.CKA_SIGN_RECOVER].AttributeValue);
            }
        }

        public bool Sensitive
        {
            get
            {
                return ((bool)Attributes[ObjectAttribute.CKA_SENSITIVE].AttributeValue);
            }
        }

        public bool Unwrap
        {
            get
            {
                return ((bool)Attributes[ObjectAttribute.CKA_UNWRAP].AttributeValue);
            }
        }

        public bool Extractable
        {
            get
            {
                return ((bool)Attributes[ObjectAttribute.CKA_EXTRACTABLE].AttributeValue);
            }
        }

        public bool AlwaysSensitive
        {
            get
            {
                return ((bool)Attributes[ObjectAttribute.CKA_ALWAYS_SENSITIVE].AttributeValue);
            }
        }

        public bool NeverExtractable
        {
            get
            {
                return ((bool)Attributes[ObjectAttribute.CKA_NEVER_EXTRACTABLE].AttributeValue);
            }
        }
    }
}
