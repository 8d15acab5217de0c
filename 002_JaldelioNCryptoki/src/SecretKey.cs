/*
 * Represents a PKCS#11 secret key object for browser script. The constructor hands slot, token and
 * the Cryptoki interface to the base class and then fixes the object class. Each property reads
 * one entry of the inherited Attributes collection, indexed by an AttributeType value, and casts
 * its stored value to bool or byte[]. No property fetches or stores anything itself.
 */
using System;
using System.Security.Cryptography;
using System.Windows.Browser;

namespace Jaldelio.NCryptoki
{
    [System.Windows.Browser.ScriptableType()]
    public class SecretKey : Key
    {
        /// <summary>
        /// The base constructor runs first with slot, token and the interface. Only afterwards is
        /// ObjectClass assigned, so any value the base sets is replaced.
        /// </summary>
        internal SecretKey(int slot, int token, INCryptokiMngd Cryptoki)
            : base(slot, token, Cryptoki)
        {
            // Sets the object class to CKO_SECRET_KEY, so that callers can tell this object apart
            // from other key kinds.
            ObjectClass = CKO_SECRET_KEY;
        }

        /// <summary>
        /// Each flag getter unboxes the stored object with a Boolean cast. A null value throws
        /// NullReferenceException and a non-Boolean value throws InvalidCastException, so the
        /// attribute must hold a bool before it is read.
        /// </summary>
        public bool Encrypt
        {
            get
            {
                return (Boolean)this.Attributes[(int)AttributeType.Encrypt].AttributeValue;
            }

        }

        public bool Decrypt
        {
            get
            {
                return (Boolean)this.Attributes[(int)AttributeType.Decrypt].AttributeValue;
            }

        }
        public bool Sign
        {
            get
            {
                return (Boolean)this.Attributes[(int)AttributeType.Sign].AttributeValue;
            }

        }
        public bool Verify
        {
            get
            {
                return (Boolean)this.Attributes[(int)AttributeType.Verify].AttributeValue;
            }

        }
        /// <summary>
        /// An array cast passes null through without throwing, so a missing key value reaches the
        /// caller as null rather than as an exception.
        /// </summary>
        public Byte[] KeyValue
        {
            get
            {
                return (Byte[])this.Attributes[(int)AttributeType.KeyValue].AttributeValue;
            }

        }
        public bool Sensitive
        {
            get
            {
                return (Boolean)this.Attributes[(int)AttributeType.Sensitive].AttributeValue;
            }

        }
        public bool Unwrap
        {
            get
            {
                return (Boolean)this.Attributes[(int)AttributeType.Unwrap].AttributeValue;
            }
        }
        public bool Extractable
        {
            get
            {
                return (Boolean)this.Attributes[(int)AttributeType.Extractable].AttributeValue;
            }
        }
        public bool AlwaysSensitive
        {
            get
            {
                return (Boolean)this.Attributes[(int)AttributeType.AlwaysSensitive].AttributeValue;
            }
        }
        public bool NeverExtractable
        {
            get
            {
                return (Boolean)this.Attributes[(int)AttributeType.NeverExtractable].AttributeValue;
            }

        }
        public bool Wrap
        {
            get
            {
                return (Boolean)this.Attributes[(int)AttributeType.Wrap].AttributeValue;
            }

        }
        public byte[] WrapTemplate
        {
            get
            {
                // The template is not a flag: its value comes back as the raw bytes, or null.
                return (byte[])this.Attributes[(int)AttributeType.WrapTemplate].AttributeValue;
            }

        }

    }

}
