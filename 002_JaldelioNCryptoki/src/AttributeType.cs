/*
 * Names the secret-key attributes by their CKA_ codes, so an AttributeType cast to Int32 is the
 * very type code an ObjectAttribute takes.
 */
namespace Jaldelio.NCryptoki
{
    /// <summary>
    /// The attributes that <see cref="Jaldelio.NCryptoki.SecretKey"/> reads, valued with their CKA_ codes.
    /// </summary>
    public enum AttributeType
    {
        KeyValue = ObjectAttribute.CKA_VALUE,
        Sensitive = ObjectAttribute.CKA_SENSITIVE,
        Encrypt = ObjectAttribute.CKA_ENCRYPT,
        Decrypt = ObjectAttribute.CKA_DECRYPT,
        Wrap = ObjectAttribute.CKA_WRAP,
        Unwrap = ObjectAttribute.CKA_UNWRAP,
        Sign = ObjectAttribute.CKA_SIGN,
        Verify = ObjectAttribute.CKA_VERIFY,
        Extractable = ObjectAttribute.CKA_EXTRACTABLE,
        NeverExtractable = ObjectAttribute.CKA_NEVER_EXTRACTABLE,
        AlwaysSensitive = ObjectAttribute.CKA_ALWAYS_SENSITIVE,
        /// <summary>
        /// Its value is itself a template of attributes, not a flag or bytes.
        /// </summary>
        WrapTemplate = ObjectAttribute.CKA_WRAP_TEMPLATE
    }
}
