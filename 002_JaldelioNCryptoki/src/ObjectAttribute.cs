/*
 * Holds one attribute as a numeric type code plus a byte array and converts between that array and
 * .NET values. The setter picks an encoding from the runtime type of the value: integers become
 * little-endian bytes, bool becomes one byte, strings become UTF-8, and byte arrays are kept as
 * given. The getter picks a decoding from the attribute type: class codes and sizes become int,
 * capability flags become bool, labels and dates become strings, and anything else comes back as
 * the raw array. AttributeName maps the type code back to a CKA_ constant by reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Browser;
using System.Reflection;


namespace Jaldelio.NCryptoki
{
    [ScriptableType]
    public class ObjectAttribute
    {
        /// <summary>
        /// A flag bit OR'd into the template attribute types below, e.g. CKA_WRAP_TEMPLATE is
        /// 0x40000000 | 0x211 = 0x40000211.
        /// </summary>
        public const int CKF_ARRAY_ATTRIBUTE = 0x40000000;

        public const int CKH_MONOTONIC_COUNTER = 0x00000001;
        public const int CKH_CLOCK = 0x00000002;
        /// <summary>
        /// unchecked is needed because 0x80000000 does not fit in an int; the constant becomes
        /// int.MinValue.
        /// </summary>
        public const int CKH_VENDOR_DEFINED = unchecked((int)0x80000000);

        public const int CKA_CLASS = 0x00000000;
        public const int CKA_TOKEN = 0x00000001;
        public const int CKA_PRIVATE = 0x00000002;
        public const int CKA_LABEL = 0x00000003;
        public const int CKA_APPLICATION = 0x00000010;
        public const int CKA_VALUE = 0x00000011;
        public const int CKA_OBJECT_ID = 0x00000012;
        public const int CKA_CERTIFICATE_TYPE = 0x00000080;
        public const int CKA_ISSUER = 0x00000081;
        public const int CKA_SERIAL_NUMBER = 0x00000082;
        public const int CKA_AC_ISSUER = 0x00000083;
        public const int CKA_OWNER = 0x00000084;
        public const int CKA_ATTR_TYPES = 0x00000085;
        public const int CKA_TRUSTED = 0x00000086;
        public const int CKA_CERTIFICATE_CATEGORY = 0x00000087;
        public const int CKA_JAVA_MIDP_SECURITY_DOMAIN = 0x00000088;
        public const int CKA_URL = 0x00000089;
        public const int CKA_HASH_OF_SUBJECT_PUBLIC_KEY = 0x0000008A;
        public const int CKA_HASH_OF_ISSUER_PUBLIC_KEY = 0x0000008B;
        public const int CKA_CHECK_VALUE = 0x00000090;
        public const int CKA_KEY_TYPE = 0x00000100;
        public const int CKA_SUBJECT = 0x00000101;
        public const int CKA_ID = 0x00000102;
        public const int CKA_SENSITIVE = 0x00000103;
        public const int CKA_ENCRYPT = 0x00000104;
        public const int CKA_DECRYPT = 0x00000105;
        public const int CKA_WRAP = 0x00000106;
        public const int CKA_UNWRAP = 0x00000107;
        public const int CKA_SIGN = 0x00000108;
        public const int CKA_SIGN_RECOVER = 0x00000109;
        public const int CKA_VERIFY = 0x0000010A;
        public const int CKA_VERIFY_RECOVER = 0x0000010B;
        public const int CKA_DERIVE = 0x0000010C;
        public const int CKA_START_DATE = 0x00000110;
        public const int CKA_END_DATE = 0x00000111;
        public const int CKA_MODULUS = 0x00000120;
        public const int CKA_MODULUS_BITS = 0x00000121;
        public const int CKA_PUBLIC_EXPONENT = 0x00000122;
        public const int CKA_PRIVATE_EXPONENT = 0x00000123;
        public const int CKA_PRIME_1 = 0x00000124;
        public const int CKA_PRIME_2 = 0x00000125;
        public const int CKA_EXPONENT_1 = 0x00000126;
        public const int CKA_EXPONENT_2 = 0x00000127;
        public const int CKA_COEFFICIENT = 0x00000128;
        public const int CKA_PRIME = 0x00000130;
        public const int CKA_SUBPRIME = 0x00000131;
        public const int CKA_BASE = 0x00000132;
        public const int CKA_PRIME_BITS = 0x00000133;
        public const int CKA_SUBPRIME_BITS = 0x00000134;
        /// <summary>
        /// An alias with the same value as CKA_SUBPRIME_BITS, so both names stand for one type
        /// code.
        /// </summary>
        public const int CKA_SUB_PRIME_BITS = CKA_SUBPRIME_BITS;
        public const int CKA_VALUE_BITS = 0x00000160;
        public const int CKA_VALUE_LEN = 0x00000161;
        public const int CKA_EXTRACTABLE = 0x00000162;
        public const int CKA_LOCAL = 0x00000163;
        public const int CKA_NEVER_EXTRACTABLE = 0x00000164;
        public const int CKA_ALWAYS_SENSITIVE = 0x00000165;
        public const int CKA_KEY_GEN_MECHANISM = 0x00000166;
        public const int CKA_MODIFIABLE = 0x00000170;
        public const int CKA_ECDSA_PARAMS = 0x00000180;
        public const int CKA_EC_POINT = 0x00000181;
        public const int CKA_SECONDARY_AUTH = 0x00000200;
        public const int CKA_AUTH_PIN_FLAGS = 0x00000201;
        public const int CKA_ALWAYS_AUTHENTICATE = 0x00000202;
        public const int CKA_WRAP_WITH_TRUSTED = 0x00000210;
        public const int CKA_WRAP_TEMPLATE = (CKF_ARRAY_ATTRIBUTE | 0x00000211);
        public const int CKA_UNWRAP_TEMPLATE = (CKF_ARRAY_ATTRIBUTE | 0x00000212);
        public const int CKA_HW_FEATURE_TYPE = 0x00000300;
        public const int CKA_RESET_ON_INIT = 0x00000301;
        public const int CKA_HAS_RESET = 0x00000302;
        public const int CKA_PIXEL_X = 0x00000400;
        public const int CKA_PIXEL_Y = 0x00000401;
        public const int CKA_RESOLUTION = 0x00000402;
        public const int CKA_CHAR_ROWS = 0x00000403;
        public const int CKA_CHAR_COLUMNS = 0x00000404;
        public const int CKA_COLOR = 0x00000405;
        public const int CKA_BITS_PER_PIXEL = 0x00000406;
        public const int CKA_CHAR_SETS = 0x00000480;
        public const int CKA_ENCODING_METHODS = 0x00000481;
        public const int CKA_MIME_TYPES = 0x00000482;
        public const int CKA_MECHANISM_TYPE = 0x00000500;
        public const int CKA_REQUIRED_CMS_ATTRIBUTES = 0x00000501;
        public const int CKA_DEFAULT_CMS_ATTRIBUTES = 0x00000502;
        public const int CKA_SUPPORTED_CMS_ATTRIBUTES = 0x00000503;
        public const int CKA_ALLOWED_MECHANISMS = (CKF_ARRAY_ATTRIBUTE | 0x00000600);
        public const int CKA_VENDOR_DEFINED = unchecked((int)0x80000000);

        private byte[] _value;
        private int _type;



        /// <summary>
        /// Type 0 is the same code as CKA_CLASS, so a default-built attribute decodes as CKA_CLASS
        /// until AttributeType is set.
        /// </summary>
        public ObjectAttribute()
        {
            _type = 0;
            _value = null;
        }
        public ObjectAttribute(int type)
        {
            _type = type;
            _value = null;
        }

        /// <summary>
        /// Encodes the value at once through the AttributeValue setter, so an unsupported value
        /// type throws here.
        /// </summary>
        public ObjectAttribute(int type, object value)
        {
            Set(type, value);
        }

        /// <summary>
        /// The setter encodes by the value's runtime type and never reads _type, so setting the
        /// type first does not change the stored bytes.
        /// </summary>
        public void Set(int type, object value)
        {
            _type = type;
            AttributeValue = value;
        }

        public object AttributeValue
        {
            get
            {
                // The decoding is chosen by _type alone, not by how the value was stored, so the
                // stored length must suit the type being read.
                switch (_type)
                {
                    case CKA_CLASS:
                    case CKA_CERTIFICATE_TYPE:
                    case CKA_KEY_TYPE:
                        // Reads four bytes little-endian, byte 0 lowest: {0x03,0x00,0x00,0x00}
                        // gives 3 and {0x00,0x01,0x00,0x00} gives 256. The array must hold at
                        // least four bytes, and a null value throws here. Any bytes past the
                        // fourth, such as the upper half of an 8-byte ulong encoding, are ignored.
                        return (int)(_value[0]
                            + ((_value[1] << 8) & 0xFF00)
                            + ((_value[2] << 16) & 0xFF0000)
                            + ((_value[3] << 24) & 0xFF000000));
                    case CKA_TOKEN:
                    case CKA_PRIVATE:
                    case CKA_SENSITIVE:
                    case CKA_ENCRYPT:
                    case CKA_DECRYPT:
                    case CKA_WRAP:
                    case CKA_UNWRAP:
                    case CKA_SIGN:
                    case CKA_SIGN_RECOVER:
                    case CKA_VERIFY:
                    case CKA_VERIFY_RECOVER:
                    case CKA_DERIVE:
                    case CKA_EXTRACTABLE:
                    case CKA_LOCAL:
                    case CKA_NEVER_EXTRACTABLE:
                    case CKA_ALWAYS_SENSITIVE:
                    case CKA_MODIFIABLE:
                    case CKA_SECONDARY_AUTH:
                    case CKA_RESET_ON_INIT:
                    case CKA_HAS_RESET:
                        // Only the first byte is tested, and any nonzero byte counts as true,
                        // which matches the 0x01/0x00 the bool setter writes; the array must not
                        // be null or empty.
                        return ((_value[0] == 0) ? false : true);
                    case CKA_LABEL:
                    case CKA_APPLICATION:
                    case CKA_URL:
                        // Text attributes decode as UTF-8, and a null value gives an empty string
                        // instead of throwing.
                        if (_value != null)
                            return Encoding.UTF8.GetString(_value, 0, _value.Length);
                        return String.Empty;
                    case CKA_START_DATE:
                    case CKA_END_DATE:
                        // Dates are also decoded as UTF-8 text, so they come back as a string
                        // rather than a DateTime.
                        if (_value != null)
                            return Encoding.UTF8.GetString(_value, 0, _value.Length);
                        return String.Empty;
                    case CKA_MODULUS_BITS:
                    case CKA_VALUE_BITS:
                    case CKA_VALUE_LEN:
                    case CKA_KEY_GEN_MECHANISM:
                    case CKA_AUTH_PIN_FLAGS:
                    case CKA_HW_FEATURE_TYPE:
                        // Uses the same four-byte little-endian read as CKA_CLASS, e.g.
                        // {0x00,0x08,0x00,0x00} gives 0x0800 = 2048.
                        return (int)(_value[0]
                            + ((_value[1] << 8) & 0xFF00)
                            + ((_value[2] << 16) & 0xFF0000)
                            + ((_value[3] << 24) & 0xFF000000));
                    default:
                        // Every other type, including CKA_VALUE, key components and templates,
                        // returns the stored array itself rather than a copy, or null.
                        return _value;
                }
            }
            set
            {
                // The tests run in order and the first match decides the encoding. A uint is
                // written as four little-endian bytes, e.g. 0x12345678 becomes
                // {0x78,0x56,0x34,0x12}.
                if (value is UInt32 ||
                    value is uint)
                {
                    byte[] b = new byte[4];
                    b[0] = (byte)((uint)value & 0xFF);
                    b[1] = (byte)(((uint)value & 0xFF00) >> 8);
                    b[2] = (byte)(((uint)value & 0xFF0000) >> 16);
                    b[3] = (byte)(((uint)value & 0xFF000000) >> 24);
                    _value = b;

                }
                else if (value is UInt64 ||
                    value is ulong)
                {
                    // A ulong takes eight bytes, lowest first; the int decoders in the getter read
                    // only the first four of them.
                    byte[] b = new byte[8];
                    b[0] = (byte)((ulong)value & 0xFF);
                    b[1] = (byte)(((ulong)value & 0xFF00) >> 8);
                    b[2] = (byte)(((ulong)value & 0xFF0000) >> 16);
                    b[3] = (byte)(((ulong)value & 0xFF000000) >> 24);
                    b[4] = (byte)(((ulong)value & 0xFF00000000) >> 32);
                    b[5] = (byte)(((ulong)value & 0xFF0000000000) >> 40);
                    b[6] = (byte)(((ulong)value & 0xFF000000000000) >> 48);
                    b[7] = (byte)(((ulong)value & 0xFF00000000000000) >> 56);
                    _value = b;
                }
                else if (value is double ||
                    value is float)
                {
                    // Floating-point values go through Convert.ToInt32 first. It rounds halves to
                    // even, so 2.5 becomes 2, and throws OverflowException outside the int range.
                    // The result is then stored as four bytes.
                    int val = Convert.ToInt32(value);
                    byte[] b = new byte[4];
                    b[0] = (byte)(val & 0xFF);
                    b[1] = (byte)((val & 0xFF00) >> 8);
                    b[2] = (byte)((val & 0xFF0000) >> 16);
                    b[3] = (byte)((val & 0xFF000000) >> 24);
                    _value = b;
                }
                else if (value is int ||
                    value is double ||
                    value is float)
                {
                    // An int is stored as four little-endian bytes and keeps its two's-complement
                    // pattern, so -1 becomes {0xFF,0xFF,0xFF,0xFF}.
                    byte[] b = new byte[4];
                    b[0] = (byte)((int)value & 0xFF);
                    b[1] = (byte)(((int)value & 0xFF00) >> 8);
                    b[2] = (byte)(((int)value & 0xFF0000) >> 16);
                    b[3] = (byte)(((int)value & 0xFF000000) >> 24);
                    _value = b;
                }
                else if (value is short)
                {
                    // A short takes two bytes, lowest first, e.g. -2 becomes {0xFE,0xFF}.
                    byte[] b = new byte[2];
                    b[0] = (byte)((short)value & 0xFF);
                    b[1] = (byte)(((short)value & 0xFF00) >> 8);
                    _value = b;
                }
                else if (value is byte)
                {
                    byte[] b = new byte[1];
                    b[0] = (byte)value;
                    _value = b;
                }
                else if (value is bool)
                {
                    byte[] b = new byte[1];
                    // Booleans are a single byte: 0x01 for true and 0x00 for false.
                    b[0] = (byte)(((bool)value) ? 0x01 : 0x00);
                    _value = b;
                }
                else if (value is string)
                {
                    // Strings are stored as their UTF-8 bytes, the form the getter's text cases
                    // decode.
                    _value = Encoding.UTF8.GetBytes((string)value);
                }
                else if (value is byte[])
                {
                    // The caller's array is kept by reference, so later changes to that array
                    // change this attribute.
                    _value = (byte[])value;
                }
                else if (value is List<byte>)
                {
                    // A List<byte> is copied into a new array, so later changes to the list do not
                    // reach the attribute.
                    _value = ((List<byte>)value).ToArray();
                }
                else if (value == null)
                {
                    // null clears the value. Integer and boolean types then throw when read, while
                    // text types read as an empty string.
                    _value = null;
                }
                else
                    throw new ArgumentException("Attribute Values can only be: bool, uint, int, string, or byte[].  This type is " + value.GetType().ToString());
            }
        }

        public byte[] RawValue
        {
            get
            {
                // Returns the stored array itself without decoding, or null when no value is set.
                return _value;
            }
        }

        /// <summary>
        /// Changing the type after a value is stored makes the same bytes decode under the new
        /// type's rules.
        /// </summary>
        public int AttributeType
        {
            get
            {
                return _type;
            }
            set
            {
                _type = value;
            }
        }

        /// <summary>
        /// Finds the first public static CKA_ member whose value equals the type. Aliases and
        /// duplicate values resolve to whichever is listed first.
        /// </summary>
        public string AttributeName
        {
            get
            {
                // Scans the public static members of this class; the int cast below needs each
                // CKA_ member to be an int constant.
                Type attributeClass = typeof(ObjectAttribute);
                MemberInfo[] members = attributeClass.GetMembers(BindingFlags.Public | BindingFlags.Static);
                foreach (MemberInfo m in members)
                {
                    // Only the CKA_ constants name attributes; the CKH_ and CKF_ codes share their
                    // values (CKH_CLOCK equals CKA_PRIVATE), so they are skipped.
                    if (!m.Name.StartsWith("CKA_"))
                        continue;
                    // Attributes are named with CKA_, so replacing "CKM_" does nothing here.
                    // Substring(4) then removes the "CKA_" prefix.
                    string attribName = m.Name.Replace("CKM_", String.Empty);
                    // Reads the constant's value through reflection using its full name, since no
                    // prefix has been removed at this point.
                    int attribType = (int)attributeClass.InvokeMember(attribName,
                        BindingFlags.Static | BindingFlags.GetField | BindingFlags.Public, null, null, null);
                    if (attribType == _type)
                    {
                        return attribName.Substring(4);
                    }
                }
                // With no match the code is shown in hex, e.g. type 0x1234 gives Unknown Attribute
                // [0x1234].
                return "Unknown Attribute [" + String.Format("0x{0:X}", _type) + "]";
            }
        }
    }
}
