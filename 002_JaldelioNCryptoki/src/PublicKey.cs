/*
 * Declares the public-key wrapper and the RSA private and public key classes, each a thin typed
 * view over attributes read through the inherited Attributes collection. PublicKey sets its object
 * class after the base constructor runs. The RSA classes add nothing to construction, so they keep
 * the class set by PublicKey or PrivateKey. Byte-array properties return raw bytes from
 * ObjectAttribute's default case, while the booleans and ModulusBit rely on its bool and int
 * cases.
 */
using System.Windows.Browser;


namespace Jaldelio.NCryptoki
{
    [ScriptableType]
    public class PublicKey : Key
    {
        internal PublicKey(int session, int handle, INCryptokiMngd ncry)
            : base(session, handle, ncry)
        {
            // Set after the base constructor has run, so RSAPublicKey instances also report
            // CKO_PUBLIC_KEY.
            ObjectClass = CKO_PUBLIC_KEY;
        }

        public byte[] Subject
        {
            get
            {
                return ((byte[])Attributes[ObjectAttribute.CKA_SUBJECT].AttributeValue);
            }
        }

        public bool Encrypt
        {
            get
            {
                // Capability attributes decode from their first byte, with nonzero meaning true,
                // so the bool cast holds here and in the next three properties.
                return ((bool)Attributes[ObjectAttribute.CKA_ENCRYPT].AttributeValue);
            }
        }

        public bool Verify
        {
            get
            {
                return ((bool)Attributes[ObjectAttribute.CKA_VERIFY].AttributeValue);
            }
        }

        public bool VerifyRecover
        {
            get
            {
                return ((bool)Attributes[ObjectAttribute.CKA_VERIFY_RECOVER].AttributeValue);
            }
        }

        public bool Wrap
        {
            get
            {
                return ((bool)Attributes[ObjectAttribute.CKA_WRAP].AttributeValue);
            }
        }

        /// <summary>
        /// CKA_WRAP_TEMPLATE is not one of the decoder's boolean cases, so its value comes back as
        /// byte[] or null.
        /// </summary>
        public byte[] WrapTemplate
        {
            get
            {
                return ((byte[])Attributes[ObjectAttribute.CKA_WRAP_TEMPLATE].AttributeValue);
            }
        }
    }

    [ScriptableType]
    public class RSAPrivateKey : PrivateKey
    {
        /// <summary>
        /// Only forwards to PrivateKey, whose constructor sets the object class to CKO_PRIVATE_KEY.
        /// </summary>
        internal RSAPrivateKey(int session, int handle, INCryptokiMngd ncry)
            : base(session, handle, ncry)
        {
        }

        public byte[] Modulus
        {
            get
            {
                // RSA components match no decoding case, so each one comes back as the stored
                // bytes or null.
                return ((byte[])Attributes[ObjectAttribute.CKA_MODULUS].AttributeValue);
            }
        }

        public byte[] PublicExponent
        {
            get
            {
                return ((byte[])Attributes[ObjectAttribute.CKA_PUBLIC_EXPONENT].AttributeValue);
            }
        }

        public byte[] PrivateExponent
        {
            get
            {
                return ((byte[])Attributes[ObjectAttribute.CKA_PRIVATE_EXPONENT].AttributeValue);
            }
        }

        public byte[] Prime1
        {
            get
            {
                return ((byte[])Attributes[ObjectAttribute.CKA_PRIME_1].AttributeValue);
            }
        }

        public byte[] Prime2
        {
            get
            {
                return ((byte[])Attributes[ObjectAttribute.CKA_PRIME_2].AttributeValue);
            }
        }

        public byte[] Exponent1
        {
            get
            {
                return ((byte[])Attributes[ObjectAttribute.CKA_EXPONENT_1].AttributeValue);
            }
        }

        public byte[] Exponent2
        {
            get
            {
                return ((byte[])Attributes[ObjectAttribute.CKA_EXPONENT_2].AttributeValue);
            }
        }

        public byte[] Coefficient
        {
            get
            {
                return ((byte[])Attributes[ObjectAttribute.CKA_COEFFICIENT].AttributeValue);
            }
        }
    }

    [ScriptableType]
    public class RSAPublicKey : PublicKey
    {
        /// <summary>
        /// Only forwards to PublicKey, whose constructor sets the object class to CKO_PUBLIC_KEY.
        /// </summary>
        internal RSAPublicKey(int session, int handle, INCryptokiMngd ncry)
            : base(session, handle, ncry)
        {
        }

        public byte[] Modulus
        {
            get
            {
                // Returns the raw modulus bytes, while ModulusBit gives the decoded bit count as
                // an int.
                return ((byte[])Attributes[ObjectAttribute.CKA_MODULUS].AttributeValue);
            }
        }

        public byte[] PublicExponent
        {
            get
            {
                return ((byte[])Attributes[ObjectAttribute.CKA_PUBLIC_EXPONENT].AttributeValue);
            }
        }

        public int ModulusBit
        {
            get
            {
                // CKA_MODULUS_BITS decodes as a four-byte little-endian int, e.g.
                // {0x00,0x04,0x00,0x00} gives 1024; with fewer than four stored bytes the read
                // throws.
                return ((int)Attributes[ObjectAttribute.CKA_MODULUS_BITS].AttributeValue);
            }
        }
    }
}
