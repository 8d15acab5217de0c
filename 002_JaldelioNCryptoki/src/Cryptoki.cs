/*
 * Wraps a native PKCS#11 library behind scriptable managed classes. Cryptoki creates a
 * NativeCryptokiProvider, attaches it in its constructor, and then forwards each call to it. The
 * key and hardware-feature classes take that provider along with an object handle and a session
 * handle, and pass all three to their base class. Calls that build a result object turn a nonzero
 * return code into a CryptokiException, while Initialize, Finalize and Detach hand the code back
 * to the caller. Each typed property reads one attribute through the inherited Attributes indexer
 * and casts its value.
 */
using System;
using System.Collections.Generic;
using System.Windows.Browser;
namespace Jaldelio.NCryptoki
{
    /// <summary>
    /// The entry point: attaches to a native PKCS#11 (Cryptoki) library and gives its information
    /// and its slots.
    /// </summary>
    [ScriptableType]
    public class Cryptoki
    {
        /// <summary>
        /// The one provider behind this instance. It is set once in the constructor and handed to
        /// each Slot that WaitForSlotEvent builds, so those slots talk to the same attached
        /// library.
        /// </summary>
        private INCryptokiMngd m_provider;

        /// <summary>
        /// Loads the library, then checks the licence.
        /// </summary>
        /// <param name="cryptokiLib">the path of the PKCS#11 library</param>
        /// <param name="licensee">the licensee's name</param>
        /// <param name="productKey">the product key</param>
        public Cryptoki(String cryptokiLib, String licensee, String productKey)
        {
            m_provider = new NativeCryptokiProvider();
            Int32 rv = m_provider.Attach2NativeCryptoki(cryptokiLib, licensee, productKey);

            // Construction fails as a whole: any nonzero code from attaching is thrown here, so a
            // Cryptoki the caller holds has always attached successfully.
            if (rv != 0)
                throw new CryptokiException(rv);
        }
        /// <summary>
        /// Initializes the library; it must be called before any other call.
        /// </summary>
        /// <param name="multithreading">whether the library may use the OS's locking for threads</param>
        /// <returns></returns>
        public Int32 Initialize(Boolean multithreading)
        {
            // Returns the library's code as is instead of throwing, so the caller must check for
            // zero itself.
            return m_provider.C_Initialize(multithreading);
        }
        /// <summary>
        /// Ends the use of the library.
        /// </summary>
        /// <returns></returns>
        public Int32 Finalize()
        {
            // IntPtr.Zero fills the reserved argument, which the PKCS#11 standard requires to be a
            // null pointer. As with Initialize, the result code is returned, not thrown.
            return m_provider.C_Finalize(IntPtr.Zero);
        }
        /// <summary>
        /// Gets the general information about the library.
        /// </summary>
        public CryptokiInfo Info
        {
            get
            {
                // A fresh CryptokiInfo is made and filled on every read, so each access of Info
                // calls into the library again.
                CryptokiInfo info = new CryptokiInfo();
                Int32 rv = m_provider.C_GetInfo(info);

                if (rv != 0)
                    throw new CryptokiException(rv);

                return info;
            }
        }
        /// <summary>
        /// Gets the slots of the library.
        /// </summary>
        /// <param name="tokenPresent">only the slots with a token in them</param>
        /// <returns></returns>
        public SlotList GetSlotList(Boolean tokenPresent)
        {
            List<Slot> slots = new List<Slot>();
            // The provider appends the slots to the list passed in; with tokenPresent true the
            // library reports only slots that hold a token. On failure the partly filled list is
            // dropped and an exception is thrown instead.
            Int32 rv = m_provider.C_GetSlotList(tokenPresent, slots);

            if (rv != 0)
                throw new CryptokiException(rv);

            return new SlotList(slots);
        }
        /// <summary>
        /// Waits for a slot event, such as a token put in or taken out.
        /// </summary>
        /// <param name="flags">CKF_DONT_BLOCK (1) to return at once</param>
        /// <returns>the slot where the event happened</returns>
        public Slot WaitForSlotEvent(Int32 flags)
        {
            Int32 slotId;
            // With flags set to CKF_DONT_BLOCK and no pending event, the standard's no-event
            // result is nonzero, so it comes out of this method as a CryptokiException rather than
            // as a null slot.
            Int32 rv = m_provider.C_WaitForSlotEvent(flags, out slotId);

            if (rv != 0)
                throw new CryptokiException(rv);

            // Each call builds a new Slot around the reported ID and the shared provider, so two
            // events on the same slot give two distinct Slot objects.
            return new Slot(slotId, m_provider);
        }
        /// <summary>
        /// Unloads the library.
        /// </summary>
        /// <returns></returns>
        public Int32 Detach()
        {
            // Returns the provider's code without throwing; this object keeps its provider
            // reference afterwards.
            return m_provider.Detach();
        }
    }

    [ScriptableType]
    public class DSAPrivateKey : PrivateKey
    {
        /// <summary>
        /// Internal, as for every key class below, so instances come only from code in this
        /// assembly that already holds the object handle, the session handle and the provider.
        /// </summary>
        internal DSAPrivateKey(int hObject, int hSession, INCryptokiMngd nc)
            : base(hObject, hSession, nc)
        {
        }

        /// <summary>
        /// The indexer keys on the numeric attribute type. The DSA public key class below uses the
        /// same attributes for its domain parameters, so keep the two classes in step.
        /// </summary>
        public byte[] Prime
        {
            get
            {
                // The cast throws InvalidCastException if the stored value is not a byte array; a
                // null value passes through as null. The same holds for every byte-array property
                // below.
                return (byte[])Attributes[ObjectAttribute.CKA_PRIME]
                    .AttributeValue;
            }
        }

        public byte[] SubPrime
        {
            get
            {
                return (byte[])
                    Attributes[ObjectAttribute.CKA_SUBPRIME].AttributeValue;
            }
        }

        public byte[] Base
        {
            get
            {
                return (byte[])
                    Attributes[ObjectAttribute.CKA_BASE].AttributeValue;
            }
        }

        /// <summary>
        /// CKA_VALUE is also read as KeyValue by DSAPublicKey and ECPrivateKey, and as
        /// FeatureValue by HardwareFeature.
        /// </summary>
        public byte[] KeyValue
        {
            get
            {
                return (byte[])Attributes[ObjectAttribute.CKA_VALUE]
                    .AttributeValue;
            }
        }
    }

    /// <summary>
    /// Reads the same CKA_PRIME, CKA_SUBPRIME and CKA_BASE attributes as DSAPrivateKey, and reads
    /// CKA_VALUE as the public value.
    /// </summary>
    [ScriptableType]
    public class DSAPublicKey : PublicKey
    {
        internal DSAPublicKey(int hObject, int hSession, INCryptokiMngd nc)
            : base(hObject, hSession, nc)
        {
        }

        public byte[] Prime
        {
            get
            {
                return (byte[])
                    Attributes[ObjectAttribute.CKA_PRIME].AttributeValue;
            }
        }

        public byte[] SubPrime
        {
            get
            {
                return (byte[])
                    Attributes[ObjectAttribute.CKA_SUBPRIME].AttributeValue;
            }
        }

        public byte[] Base
        {
            get
            {
                return (byte[])
                    Attributes[ObjectAttribute.CKA_BASE].AttributeValue;
            }
        }

        public byte[] KeyValue
        {
            get
            {
                return (byte[])
                    Attributes[ObjectAttribute.CKA_VALUE].AttributeValue;
            }
        }
    }

    /// <summary>
    /// EC keys read CKA_ECDSA_PARAMS for ECParameters. Only the public key also exposes
    /// CKA_EC_POINT.
    /// </summary>
    [ScriptableType]
    public class ECPrivateKey : PrivateKey
    {
        internal ECPrivateKey(int hObject, int hSession, INCryptokiMngd nc)
            : base(hObject, hSession, nc)
        {
        }

        public byte[] ECParameters
        {
            get
            {
                return (byte[])
                    Attributes[ObjectAttribute.CKA_ECDSA_PARAMS].AttributeValue;
            }
        }

        public byte[] KeyValue
        {
            get
            {
                return (byte[])
                    Attributes[ObjectAttribute.CKA_VALUE].AttributeValue;
            }
        }
    }

    [ScriptableType]
    public class ECPublicKey : PublicKey
    {
        internal ECPublicKey(int hObject, int hSession, INCryptokiMngd nc)
            : base(hObject, hSession, nc)
        {
        }

        public byte[] ECParameters
        {
            get
            {
                return (byte[])
                    Attributes[ObjectAttribute.CKA_ECDSA_PARAMS].AttributeValue;
            }
        }

        public byte[] ECPoint
        {
            get
            {
                return (byte[])
                    Attributes[ObjectAttribute.CKA_EC_POINT].AttributeValue;
            }
        }
    }

    /// <summary>
    /// Derives from CryptokiObject rather than from Storage as Key does, and exposes only the
    /// feature type and value.
    /// </summary>
    [ScriptableType]
    public class HardwareFeature : CryptokiObject
    {
        public const int CKH_MONOTONIC_COUNTER = 0x00000001;
        public const int CKH_CLOCK = 0x00000002;
        public const int CKH_USER_INTERFACE = 0x00000003;
        /// <summary>
        /// unchecked is needed because 0x80000000 exceeds int.MaxValue; the cast wraps it to
        /// int.MinValue, which has the same bit pattern as the 32-bit unsigned value.
        /// </summary>
        public const int CKH_VENDOR_DEFINED = unchecked((int)0x80000000);

        internal HardwareFeature(int hObject, int hSession, INCryptokiMngd nc)
            : base(hObject, hSession, nc)
        {
        }

        public int FeatureType
        {
            get
            {
                // The value is unboxed to int, so it can be compared directly with the CKH_
                // constants above.
                return
                    (int)Attributes[ObjectAttribute.CKA_HW_FEATURE_TYPE]
                    .AttributeValue;
            }
        }

        public byte[] FeatureValue
        {
            get
            {
                return (byte[])
                    Attributes[ObjectAttribute.CKA_VALUE].AttributeValue;
            }
        }
    }

    [ScriptableType]
    public class InternalException : SystemException
    {
        public InternalException(string msg)
            : base(msg)
        {
        }
    }

    /// <summary>
    /// Adds nothing to DSAPrivateKey: a KEA key's Prime, SubPrime, Base and KeyValue come from the
    /// same attributes through the inherited properties.
    /// </summary>
    [ScriptableType]
    public class KEAPrivateKey : DSAPrivateKey
    {
        internal KEAPrivateKey(int hObject, int hSession, INCryptokiMngd nc)
            : base(hObject, hSession, nc)
        {
        }
    }

    [ScriptableType]
    public class KEAPublicKey : DSAPublicKey
    {
        /// <summary>
        /// Like KEAPrivateKey, this takes every accessor from its DSA base class unchanged.
        /// </summary>
        internal KEAPublicKey(int hObject, int hSession, INCryptokiMngd nc)
            : base(hObject, hSession, nc)
        {
        }
    }

    [ScriptableType]
    public class Key : Storage
    {
        public const int CKK_RSA = 0x00000000;
        public const int CKK_DSA = 0x00000001;
        public const int CKK_DH = 0x00000002;
        public const int CKK_ECDSA = 0x00000003;
        /// <summary>
        /// CKK_EC is an alias of CKK_ECDSA, and both are 3. This matters for KeyTypeName, because
        /// one value then maps to two names.
        /// </summary>
        public const int CKK_EC = 0x00000003;
        public const int CKK_X9_42_DH = 0x00000004;
        public const int CKK_KEA = 0x00000005;
        public const int CKK_GENERIC_SECRET = 0x00000010;
        public const int CKK_RC2 = 0x00000011;
        public const int CKK_RC4 = 0x00000012;
        public const int CKK_DES = 0x00000013;
        public const int CKK_DES2 = 0x00000014;
        public const int CKK_DES3 = 0x00000015;
        public const int CKK_CAST = 0x00000016;
        public const int CKK_CAST3 = 0x00000017;
        public const int CKK_CAST5 = 0x00000018;
        /// <summary>
        /// CKK_CAST128 and CKK_CAST5 likewise share 0x18.
        /// </summary>
        public const int CKK_CAST128 = 0x00000018;
        public const int CKK_RC5 = 0x00000019;
        public const int CKK_IDEA = 0x0000001a;
        public const int CKK_SKIPJACK = 0x0000001b;
        public const int CKK_BATON = 0x0000001c;
        public const int CKK_JUNIPER = 0x0000001d;
        public const int CKK_CDMF = 0x0000001e;
        public const int CKK_AES = 0x0000001f;
        public const int CKK_BLOWFISH = 0x00000020;
        public const int CKK_TWOFISH = 0x00000021;
        /// <summary>
        /// The unchecked cast wraps 0x80000000 to int.MinValue, as in HardwareFeature.
        /// </summary>
        public const int CKK_VENDOR_DEFINED = unchecked((int)0x80000000);

        internal Key(int hObject, int hSession, INCryptokiMngd nc)
            : base(hObject, hSession, nc)
        {
        }

        public int KeyType
        {
            get
            {
                return (int)Attributes[ObjectAttribute.CKA_KEY_TYPE]
                    .AttributeValue;
            }
        }

        public string KeyTypeName
        {
            get
            {
                // Looks up the key type by reflection over Key's public static members, which in
                // this class are the CKK_ constants. The first member whose value equals KeyType
                // supplies the name. Because CKK_EC and CKK_ECDSA share 3, which of the two names
                // comes back depends on the order in which reflection returns them.
                Type t = typeof(Key);
                var fs = t.GetMembers(System.Reflection.BindingFlags.Public |
                                      System.Reflection.BindingFlags.Static);
                int keyType = KeyType;

                foreach (var f in fs)
                {
                    var name = f.Name.Replace("Key.", string.Empty);
                    // Reads the field's value by name and unboxes it to int, which every CKK_
                    // constant is.
                    int val = (int)t.InvokeMember(
                                name,
                                System.Reflection.BindingFlags.GetField |
                                System.Reflection.BindingFlags.Static |
                                System.Reflection.BindingFlags.Public,
                                null, null, null);

                    if (keyType == val)
                    {
                        // Substring(4) drops the four-character CKK_ prefix: for KeyType 0x1f the
                        // match is CKK_AES and the result is AES.
                        return name.Substring(4);
                    }
                }

                // With no match, the value is printed in uppercase hex with no prefix, so 0x12345
                // becomes Unknown(12345). Negative values print their 32-bit pattern, so
                // int.MinValue + 1 becomes Unknown(80000001).
                return "Unknown(" + string.Format("{0:X}", keyType) + ")";
            }
        }

        public int KeyGenMechanismType
        {
            get
            {
                return (int)Attributes[ObjectAttribute.CKA_KEY_GEN_MECHANISM]
                    .AttributeValue;
            }
        }

        public string KeyGenMechanismTypeName
        {
            get
            {
                // The same lookup as KeyTypeName, but over Mechanism's public static fields and
                // with KeyGenMechanismType as the value to match. The matched name likewise loses
                // its first four characters.
                Type t = typeof(Mechanism);
                var fs = t.GetFields(System.Reflection.BindingFlags.Public |
                                     System.Reflection.BindingFlags.Static);
                int mechType = KeyGenMechanismType;

                foreach (var f in fs)
                {
                    var name = f.Name.Replace("Key.", string.Empty);
                    int val = (int)t.InvokeMember(
                                name,
                                System.Reflection.BindingFlags.GetField |
                                System.Reflection.BindingFlags.Static |
                                System.Reflection.BindingFlags.Public,
                                null, null, null);

                    if (mechType == val)
                    {
                        return name.Substring(4);
                    }
                }

                return "Unknown(" + string.Format("{0:X}", mechType) + ")";
            }
        }

        public byte[] ID
        {
            get
            {
                return (byte[])Attributes[ObjectAttribute.CKA_ID].AttributeValue;
            }
        }

        public string StartDate
        {
            get
            {
                // Cast to string, so the attribute's stored value must already be a string for the
                // read to succeed; EndDate has the same requirement.
                return (string)Attributes[ObjectAttribute.CKA_START_DATE]
                    .AttributeValue;
            }
        }

        public string EndDate
        {
            get
            {
                return (string)Attributes[ObjectAttribute.CKA_END_DATE]
                    .AttributeValue;
            }
        }

        public bool Derive
        {
            get
            {
                return (bool)Attributes[ObjectAttribute.CKA_DERIVE]
                    .AttributeValue;
            }
        }

        public bool Local
        {
            get
            {
                return (bool)Attributes[ObjectAttribute.CKA_LOCAL]
                    .AttributeValue;
            }
        }

        public override string ToString()
        {
            // For an AES key labelled mykey this gives "AES: mykey"; the reflection lookup in
            // KeyTypeName runs again on each call.
            return KeyTypeName + ": " + Label;
        }
    }
}
