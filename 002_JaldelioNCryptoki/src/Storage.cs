using System;
using System.Windows.Browser;

namespace Jaldelio.NCryptoki
{
    /// <summary>
    /// This is the parent class of those among <see cref="Certificate"/>, <see cref="Key"/>, and <see cref="DomainObject"/>.
    /// 
    /// Holds the following attributes:
    /// <p/>
    /// <see cref="P:Jaldelio.NCryptoki.Storage.Label"/>
    /// <p/>
    /// <see cref="P:Jaldelio.NCryptoki.Storage.Modifiable"/>
    /// <p/>
    /// <see cref="P:Jaldelio.NCryptoki.Storage.Private"/>
    /// 
    /// <p/>     
    /// <see cref="P:Jaldelio.NCryptoki.Storage.Token"/>
    /// </summary>
    [ScriptableType]
    public class Storage : CryptokiObject
    {
        internal Storage(
            Int32 sessionId,
            Int32 obj,
            INCryptokiMngd iface)
            : base(sessionId, obj, iface)
        {
        }
        /// <summary>
        /// Indicates if the key or certificate is identificcable in the token.
        /// 
        /// Invalid if the object is a domain object.
        /// </summary>
        public Boolean Token
        {
            get
            {
                // Each getter reads the attribute from Attributes and unboxes it, so a missing or
                // differently typed attribute throws here rather than returning a default value.
                return (Boolean)Attributes[ObjectAttribute.CKA_TOKEN].AttributeValue;
            }
        }
        /// <summary>
        /// A human readable label name, up to 32 characters.
        /// </summary>
        public String Label
        {
            get
            {
                return (String)Attributes[ObjectAttribute.CKA_LABEL].AttributeValue;
            }
        }
        /// <summary>
        /// Indicates if the private key is private (once a login
        /// is complete, it accessible).
        /// 
        /// Invalid if the object is a domain object.
        /// </summary>
        public Boolean Private
        {
            get
            {
                return (Boolean)Attributes[ObjectAttribute.CKA_PRIVATE].AttributeValue;
            }
        }
        /// <summary>
        /// Indicates if the object can be changed after its creation.
        /// </summary>
        public Boolean Modifiable
        {
            get
            {
                return (Boolean)Attributes[ObjectAttribute.CKA_MODIFIABLE].AttributeValue;
            }
        }
    }
}
