/*
 * Describes what one mechanism can do on one slot and gives it a readable name. The internal
 * constructor records the mechanism type, then passes the instance itself, with the slot ID, to
 * C_GetMechanismInfo on the managed interface. Any nonzero return becomes a CryptokiException. The
 * public setters are the only shown way for MinKeySize, MaxKeySize and Flags to get values.
 * MechanismName maps the numeric type back to text by reflecting over the Mechanism class, and
 * ToString returns that name.
 */
using System;
using System.Linq;
using System.Windows.Browser;
using System.Reflection;


namespace Jaldelio.NCryptoki
{
    [ScriptableType]
    public class MechanismInfo
    {
        /// <summary>
        /// Each CKF_ value is a single bit, so several can be held in Flags at once and tested with
        /// a mask, e.g. (Flags &amp; CKF_SIGN) != 0.
        /// </summary>
        public const int CKF_HW = 0x00000001;  /* performed by HW */

        public const int CKF_ENCRYPT = 0x00000100;  /* perform encryption */
        public const int CKF_DECRYPT = 0x00000200;  /* perform decryption */
        public const int CKF_DIGEST = 0x00000400;   /* perform digesting */
        public const int CKF_SIGN = 0x00000800;     /* perform signing */
        public const int CKF_SIGN_RECOVER = 0x00001000;  /* perform signing in which the data is recoverable from the signature */
        public const int CKF_VERIFY = 0x00002000;  /* perform verification */
        public const int CKF_VERIFY_RECOVER = 0x00004000;  /* perform verification in which the data is recoverable from the signature */
        public const int CKF_GENERATE = 0x00008000;  /* perform key generation */
        public const int CKF_GENERATE_KEY_PAIR = 0x00010000;  /* perform key-pair generation */
        public const int CKF_WRAP = 0x00020000;  /* perform wrapping */
        public const int CKF_UNWRAP = 0x00040000;  /* perform unwrapping */
        public const int CKF_DERIVE = 0x00080000;  /* perform derivation */

        /// <summary>
        /// 0x80000000 is above int.MaxValue, so unchecked keeps the bit pattern and the constant
        /// becomes int.MinValue.
        /// </summary>
        public const int CKF_EXTENSION = unchecked((int)0x80000000);   /* FALSE for this version */


        private int _mechanismType;
        private int _minKeySize;
        public int _maxKeySize;
        public int _flags;
        


        internal MechanismInfo(int slotID, int type, INCryptokiMngd ncry)
        {
            _mechanismType = type;
            // The return code is held as a long; zero means success, and any other value is
            // carried into the exception.
            long ret = ncry.C_GetMechanismInfo(slotID, _mechanismType, this);
            if (ret != 0)
                throw new CryptokiException(ret);
        }

        public int MechanismType { 
            get { return _mechanismType; }
            set { _mechanismType = value; }
        }
        public int MinKeySize { 
            get { return _minKeySize; }
            set { _minKeySize = value; }
        }
        public int MaxKeySize { 
            get { return _maxKeySize; }
            set { _maxKeySize = value; }
        }
        public int Flags { 
            get { return _flags; }
            set { _flags = value; } 
        }
        public string MechanismName
        {
            get 
            {
                Type mechanismType = typeof(Mechanism);
                MemberInfo[] members = mechanismType.GetMembers(BindingFlags.Public | BindingFlags.Static);
                foreach (MemberInfo m in members)
                {
                    // Each public static member named CKM_X leads to a read of the public static
                    // property X as a Mechanism; the first one whose MechanismType equals this
                    // type gives the name.
                    if (m.Name.StartsWith("CKM_"))
                    {
                        string mechanismName = m.Name.Replace("CKM_", String.Empty);
                        Mechanism test = (Mechanism)mechanismType.InvokeMember(mechanismName,
                            BindingFlags.Static | BindingFlags.GetProperty | BindingFlags.Public, null, null, null);
                        if (_mechanismType == test.MechanismType)
                        {
                            return mechanismName;
                        }
                    }
                }
                // With no match the code is shown in hex, e.g. type 0x1F gives Unknown Mechanism
                // [0x1F].
                return "Unknown Mechanism [" + String.Format("0x{0:X}", _mechanismType) +"]";
            }
        }

        public override string ToString()
        {
            return MechanismName;
        }
    }
}
