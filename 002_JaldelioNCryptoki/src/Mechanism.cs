using System;
using System.Windows.Browser;

namespace Jaldelio.NCryptoki
{
    /// <summary>
    /// A mechanism, and the parameter that it takes, for the operations of a <see cref="Jaldelio.NCryptoki.Session"/>.
    /// Each CKM_ constant has a static property of its name less CKM_ that returns that mechanism
    /// with no parameter.
    /// </summary>
    [ScriptableType]
    public class Mechanism
    {
        public const Int32 CKM_RSA_PKCS_KEY_PAIR_GEN = 0x00000000;
        public const Int32 CKM_RSA_PKCS = 0x00000001;
        public const Int32 CKM_SHA1_RSA_PKCS = 0x00000006;
        public const Int32 CKM_SHA256_RSA_PKCS = 0x00000040;
        public const Int32 CKM_DH_PKCS_KEY_PAIR_GEN = 0x00000020;
        public const Int32 CKM_DH_PKCS_DERIVE = 0x00000021;
        public const Int32 CKM_DES3_KEY_GEN = 0x00000131;
        public const Int32 CKM_DES3_ECB = 0x00000132;
        public const Int32 CKM_DES3_CBC = 0x00000133;
        public const Int32 CKM_DES3_CBC_PAD = 0x00000136;
        public const Int32 CKM_SHA_1 = 0x00000220;
        public const Int32 CKM_SHA256 = 0x00000250;
        public const Int32 CKM_SHA512 = 0x00000270;
        public const Int32 CKM_GENERIC_SECRET_KEY_GEN = 0x00000350;
        public const Int32 CKM_EC_KEY_PAIR_GEN = 0x00001040;
        public const Int32 CKM_ECDSA = 0x00001041;
        public const Int32 CKM_ECDSA_SHA1 = 0x00001042;
        public const Int32 CKM_AES_KEY_GEN = 0x00001080;
        public const Int32 CKM_AES_ECB = 0x00001081;
        public const Int32 CKM_AES_CBC = 0x00001082;
        public const Int32 CKM_AES_CBC_PAD = 0x00001085;
        public const Int32 CKM_AES_KEY_WRAP = 0x00002109;

        private Int32 m_mechanismType;
        private Object m_parameter;

        /// <summary>
        /// A mechanism with no parameter.
        /// </summary>
        /// <param name="type">the mechanism type (CKM_)</param>
        public Mechanism(Int32 type)
            : this(type, null)
        {
        }
        /// <summary>
        /// A mechanism with its parameter: a byte array (an IV, a public value) or a structure
        /// such as <see cref="Jaldelio.NCryptoki.Parameters.SKIPJACK_RELAYX_PARAMS"/>.
        /// </summary>
        /// <param name="type">the mechanism type (CKM_)</param>
        /// <param name="parameter">the parameter</param>
        public Mechanism(Int32 type, Object parameter)
        {
            m_mechanismType = type;
            m_parameter = parameter;
        }
        /// <summary>
        /// Gets the mechanism type.
        /// </summary>
        public Int32 MechanismType
        {
            get
            {
                return m_mechanismType;
            }
        }
        /// <summary>
        /// Gets the parameter, or null for none.
        /// </summary>
        public Object Parameter
        {
            get
            {
                return m_parameter;
            }
        }

        public static Mechanism RSA_PKCS_KEY_PAIR_GEN { get { return new Mechanism(CKM_RSA_PKCS_KEY_PAIR_GEN); } }
        public static Mechanism RSA_PKCS { get { return new Mechanism(CKM_RSA_PKCS); } }
        public static Mechanism SHA1_RSA_PKCS { get { return new Mechanism(CKM_SHA1_RSA_PKCS); } }
        public static Mechanism SHA256_RSA_PKCS { get { return new Mechanism(CKM_SHA256_RSA_PKCS); } }
        public static Mechanism DH_PKCS_KEY_PAIR_GEN { get { return new Mechanism(CKM_DH_PKCS_KEY_PAIR_GEN); } }
        public static Mechanism DH_PKCS_DERIVE { get { return new Mechanism(CKM_DH_PKCS_DERIVE); } }
        public static Mechanism DES3_KEY_GEN { get { return new Mechanism(CKM_DES3_KEY_GEN); } }
        public static Mechanism DES3_ECB { get { return new Mechanism(CKM_DES3_ECB); } }
        public static Mechanism DES3_CBC { get { return new Mechanism(CKM_DES3_CBC); } }
        public static Mechanism DES3_CBC_PAD { get { return new Mechanism(CKM_DES3_CBC_PAD); } }
        public static Mechanism SHA_1 { get { return new Mechanism(CKM_SHA_1); } }
        public static Mechanism SHA256 { get { return new Mechanism(CKM_SHA256); } }
        public static Mechanism SHA512 { get { return new Mechanism(CKM_SHA512); } }
        public static Mechanism GENERIC_SECRET_KEY_GEN { get { return new Mechanism(CKM_GENERIC_SECRET_KEY_GEN); } }
        public static Mechanism EC_KEY_PAIR_GEN { get { return new Mechanism(CKM_EC_KEY_PAIR_GEN); } }
        public static Mechanism ECDSA { get { return new Mechanism(CKM_ECDSA); } }
        public static Mechanism ECDSA_SHA1 { get { return new Mechanism(CKM_ECDSA_SHA1); } }
        public static Mechanism AES_KEY_GEN { get { return new Mechanism(CKM_AES_KEY_GEN); } }
        public static Mechanism AES_ECB { get { return new Mechanism(CKM_AES_ECB); } }
        public static Mechanism AES_CBC { get { return new Mechanism(CKM_AES_CBC); } }
        public static Mechanism AES_CBC_PAD { get { return new Mechanism(CKM_AES_CBC_PAD); } }
        public static Mechanism AES_KEY_WRAP { get { return new Mechanism(CKM_AES_KEY_WRAP); } }
    }
}
