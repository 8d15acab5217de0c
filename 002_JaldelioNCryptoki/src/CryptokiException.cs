/*
 * Wraps a numeric Cryptoki return value in an exception and turns it back into a symbolic name.
 * The public constants name the known return values, and a static table maps those same values to
 * strings spelling the names. Session and the info classes build the exception from a nonzero
 * provider result, so one object carries the raw code for comparison and a readable name for
 * display. ErrorCode gives back the number. ToString looks the number up in the table and falls
 * back to its decimal digits when there is no entry. The only state shared between instances is
 * the table, which is filled once when the type is first used.
 */
using System;
using System.Collections.Generic;

namespace Jaldelio.NCryptoki
{
    /// <summary>
    /// The only constructor takes a return value, so every instance carries a code. The base
    /// Exception is built without a message, so Message holds the framework's default text and the
    /// code name is reachable only through ToString or ErrorCode.
    /// </summary>
    public class CryptokiException : Exception 
    {
        /// <summary>
        /// The constants are Int64, so they compare directly with both Int32 and Int64 provider
        /// results. An Int32 widens implicitly: an Int32 rv of 0xA0 equals CKR_PIN_INCORRECT.
        /// </summary>
        public const Int64 CKR_OK = 0x00000000;
        public const Int64 CKR_CANCEL = 0x00000001;
        public const Int64 CKR_HOST_MEMORY = 0x00000002;
        public const Int64 CKR_SLOT_ID_INVALID = 0x00000003;
        /// <summary>
        /// 0x04 has no name between CKR_SLOT_ID_INVALID and this entry, so an exception built with
        /// 4 prints as "4" from ToString.
        /// </summary>
        public const Int64 CKR_GENERAL_ERROR = 0x00000005;
        public const Int64 CKR_FUNCTION_FAILED = 0x00000006;
        public const Int64 CKR_ARGUMENTS_BAD = 0x00000007;
        public const Int64 CKR_NO_EVENT = 0x00000008;
        public const Int64 CKR_NEED_TO_CREATE_THREADS = 0x00000009;
        public const Int64 CKR_CANT_LOCK = 0x0000000A;
        public const Int64 CKR_ATTRIBUTE_READ_ONLY = 0x00000010;
        public const Int64 CKR_ATTRIBUTE_SENSITIVE = 0x00000011;
        public const Int64 CKR_ATTRIBUTE_TYPE_INVALID = 0x00000012;
        public const Int64 CKR_ATTRIBUTE_VALUE_INVALID = 0x00000013;
        public const Int64 CKR_DATA_INVALID = 0x00000020;
        public const Int64 CKR_DATA_LEN_RANGE = 0x00000021;
        public const Int64 CKR_DEVICE_ERROR = 0x00000030;
        public const Int64 CKR_DEVICE_MEMORY = 0x00000031;
        public const Int64 CKR_DEVICE_REMOVED = 0x00000032;
        public const Int64 CKR_ENCRYPTED_DATA_INVALID = 0x00000040;
        public const Int64 CKR_ENCRYPTED_DATA_LEN_RANGE = 0x00000041;
        public const Int64 CKR_FUNCTION_CANCELED = 0x00000050;
        public const Int64 CKR_FUNCTION_NOT_PARALLEL = 0x00000051;
        public const Int64 CKR_FUNCTION_NOT_SUPPORTED = 0x00000054;
        public const Int64 CKR_KEY_HANDLE_INVALID = 0x00000060;
        /// <summary>
        /// 0x61 is skipped between the key codes, so that value likewise has no table entry and
        /// prints in decimal.
        /// </summary>
        public const Int64 CKR_KEY_SIZE_RANGE = 0x00000062;
        public const Int64 CKR_KEY_TYPE_INCONSISTENT = 0x00000063;
        public const Int64 CKR_KEY_NOT_NEEDED = 0x00000064;
        public const Int64 CKR_KEY_CHANGED = 0x00000065;
        public const Int64 CKR_KEY_NEEDED = 0x00000066;
        public const Int64 CKR_KEY_INDIGESTIBLE = 0x00000067;
        public const Int64 CKR_KEY_FUNCTION_NOT_PERMITTED = 0x00000068;
        public const Int64 CKR_KEY_NOT_WRAPPABLE = 0x00000069;
        public const Int64 CKR_KEY_UNEXTRACTABLE = 0x0000006A;
        public const Int64 CKR_MECHANISM_INVALID = 0x00000070;
        public const Int64 CKR_MECHANISM_PARAM_INVALID = 0x00000071;
        public const Int64 CKR_OBJECT_HANDLE_INVALID = 0x00000082;
        public const Int64 CKR_OPERATION_ACTIVE = 0x00000090;
        public const Int64 CKR_OPERATION_NOT_INITIALIZED = 0x00000091;
        public const Int64 CKR_PIN_INCORRECT = 0x000000A0;
        public const Int64 CKR_PIN_INVALID = 0x000000A1;
        public const Int64 CKR_PIN_LEN_RANGE = 0x000000A2;
        public const Int64 CKR_PIN_EXPIRED = 0x000000A3;
        public const Int64 CKR_PIN_LOCKED = 0x000000A4;
        public const Int64 CKR_SESSION_CLOSED = 0x000000B0;
        public const Int64 CKR_SESSION_COUNT = 0x000000B1;
        public const Int64 CKR_SESSION_HANDLE_INVALID = 0x000000B3;
        public const Int64 CKR_SESSION_PARALLEL_NOT_SUPPORTED = 0x000000B4;
        public const Int64 CKR_SESSION_READ_ONLY = 0x000000B5;
        public const Int64 CKR_SESSION_EXISTS = 0x000000B6;
        public const Int64 CKR_SESSION_READ_ONLY_EXISTS = 0x000000B7;
        public const Int64 CKR_SESSION_READ_WRITE_SO_EXISTS = 0x000000B8;
        public const Int64 CKR_SIGNATURE_INVALID = 0x000000C0;
        public const Int64 CKR_SIGNATURE_LEN_RANGE = 0x000000C1;
        public const Int64 CKR_TEMPLATE_INCOMPLETE = 0x000000D0;
        public const Int64 CKR_TEMPLATE_INCONSISTENT = 0x000000D1;
        public const Int64 CKR_TOKEN_NOT_PRESENT = 0x000000E0;
        public const Int64 CKR_TOKEN_NOT_RECOGNIZED = 0x000000E1;
        public const Int64 CKR_TOKEN_WRITE_PROTECTED = 0x000000E2;
        public const Int64 CKR_UNWRAPPING_KEY_HANDLE_INVALID = 0x000000F0;
        public const Int64 CKR_UNWRAPPING_KEY_SIZE_RANGE = 0x000000F1;
        public const Int64 CKR_UNWRAPPING_KEY_TYPE_INCONSISTENT = 0x000000F2;
        public const Int64 CKR_USER_ALREADY_LOGGED_IN = 0x00000100;
        public const Int64 CKR_USER_NOT_LOGGED_IN = 0x00000101;
        public const Int64 CKR_USER_PIN_NOT_INITIALIZED = 0x00000102;
        public const Int64 CKR_USER_TYPE_INVALID = 0x00000103;
        public const Int64 CKR_USER_ANOTHER_ALREADY_LOGGED_IN = 0x00000104;
        public const Int64 CKR_USER_TOO_MANY_TYPES = 0x00000105;
        public const Int64 CKR_WRAPPED_KEY_INVALID = 0x00000110;
        public const Int64 CKR_WRAPPED_KEY_LEN_RANGE = 0x00000112;
        public const Int64 CKR_WRAPPING_KEY_HANDLE_INVALID = 0x00000113;
        public const Int64 CKR_WRAPPING_KEY_SIZE_RANGE = 0x00000114;
        public const Int64 CKR_WRAPPING_KEY_TYPE_INCONSISTENT = 0x00000115;
        public const Int64 CKR_RANDOM_SEED_NOT_SUPPORTED = 0x00000120;
        public const Int64 CKR_RANDOM_NO_RNG = 0x00000121;
        public const Int64 CKR_DOMAIN_PARAMS_INVALID = 0x00000130;
        public const Int64 CKR_BUFFER_TOO_SMALL = 0x00000150;
        public const Int64 CKR_SAVED_STATE_INVALID = 0x00000160;
        public const Int64 CKR_INFORMATION_SENSITIVE = 0x00000170;
        public const Int64 CKR_STATE_UNSAVEABLE = 0x00000180;
        public const Int64 CKR_CRYPTOKI_NOT_INITIALIZED = 0x00000190;
        public const Int64 CKR_CRYPTOKI_ALREADY_INITIALIZED = 0x00000191;
        public const Int64 CKR_MUTEX_BAD = 0x000001A0;
        public const Int64 CKR_MUTEX_NOT_LOCKED = 0x000001A1;
        /// <summary>
        /// This is the highest value named here, so any code above it has no table entry; 0x201,
        /// for example, prints as "513".
        /// </summary>
        public const Int64 CKR_FUNCTION_REJECTED = 0x00000200;

        /// <summary>
        /// Maps each constant above to its own name. It is built once by the static initializer and
        /// only read afterwards. Keys must be unique: a new constant that repeats an existing value
        /// makes Add throw ArgumentException during type initialization, and every later use of the
        /// class then fails with TypeInitializationException. A constant left out of this table
        /// still works as a value, but ToString shows its number instead of its name.
        /// </summary>
        static private readonly Dictionary<Int64, String> m_ReturnValues = new Dictionary<Int64, String>
            {
            {CKR_OK, "CKR_OK"},
            {CKR_CANCEL, "CKR_CANCEL"},
            {CKR_HOST_MEMORY, "CKR_HOST_MEMORY"},
            {CKR_SLOT_ID_INVALID, "CKR_SLOT_ID_INVALID"},
            {CKR_GENERAL_ERROR, "CKR_GENERAL_ERROR"},
            {CKR_FUNCTION_FAILED, "CKR_FUNCTION_FAILED"},
            {CKR_ARGUMENTS_BAD, "CKR_ARGUMENTS_BAD"},
            {CKR_NO_EVENT, "CKR_NO_EVENT"},
            {CKR_NEED_TO_CREATE_THREADS, "CKR_NEED_TO_CREATE_THREADS"},
            {CKR_CANT_LOCK, "CKR_CANT_LOCK"},
            {CKR_ATTRIBUTE_READ_ONLY, "CKR_ATTRIBUTE_READ_ONLY"},
            {CKR_ATTRIBUTE_SENSITIVE, "CKR_ATTRIBUTE_SENSITIVE"},
            {CKR_ATTRIBUTE_TYPE_INVALID, "CKR_ATTRIBUTE_TYPE_INVALID"},
            {CKR_ATTRIBUTE_VALUE_INVALID, "CKR_ATTRIBUTE_VALUE_INVALID"},
            {CKR_DATA_INVALID, "CKR_DATA_INVALID"},
            {CKR_DATA_LEN_RANGE, "CKR_DATA_LEN_RANGE"},
            {CKR_DEVICE_ERROR, "CKR_DEVICE_ERROR"},
            {CKR_DEVICE_MEMORY, "CKR_DEVICE_MEMORY"},
            {CKR_DEVICE_REMOVED, "CKR_DEVICE_REMOVED"},
            {CKR_ENCRYPTED_DATA_INVALID, "CKR_ENCRYPTED_DATA_INVALID"},
            {CKR_ENCRYPTED_DATA_LEN_RANGE, "CKR_ENCRYPTED_DATA_LEN_RANGE"},
            {CKR_FUNCTION_CANCELED, "CKR_FUNCTION_CANCELED"},
            {CKR_FUNCTION_NOT_PARALLEL, "CKR_FUNCTION_NOT_PARALLEL"},
            {CKR_FUNCTION_NOT_SUPPORTED, "CKR_FUNCTION_NOT_SUPPORTED"},
            {CKR_KEY_HANDLE_INVALID, "CKR_KEY_HANDLE_INVALID"},
            {CKR_KEY_SIZE_RANGE, "CKR_KEY_SIZE_RANGE"},
            {CKR_KEY_TYPE_INCONSISTENT, "CKR_KEY_TYPE_INCONSISTENT"},
            {CKR_KEY_NOT_NEEDED, "CKR_KEY_NOT_NEEDED"},
            {CKR_KEY_CHANGED, "CKR_KEY_CHANGED"},
            {CKR_KEY_NEEDED, "CKR_KEY_NEEDED"},
            {CKR_KEY_INDIGESTIBLE, "CKR_KEY_INDIGESTIBLE"},
            {CKR_KEY_FUNCTION_NOT_PERMITTED, "CKR_KEY_FUNCTION_NOT_PERMITTED"},
            {CKR_KEY_NOT_WRAPPABLE, "CKR_KEY_NOT_WRAPPABLE"},
            {CKR_KEY_UNEXTRACTABLE, "CKR_KEY_UNEXTRACTABLE"},
            {CKR_MECHANISM_INVALID, "CKR_MECHANISM_INVALID"},
            {CKR_MECHANISM_PARAM_INVALID, "CKR_MECHANISM_PARAM_INVALID"},
            {CKR_OBJECT_HANDLE_INVALID, "CKR_OBJECT_HANDLE_INVALID"},
            {CKR_OPERATION_ACTIVE, "CKR_OPERATION_ACTIVE"},
            {CKR_OPERATION_NOT_INITIALIZED, "CKR_OPERATION_NOT_INITIALIZED"},
            {CKR_PIN_INCORRECT, "CKR_PIN_INCORRECT"},
            {CKR_PIN_INVALID, "CKR_PIN_INVALID"},
            {CKR_PIN_LEN_RANGE, "CKR_PIN_LEN_RANGE"},
            {CKR_PIN_EXPIRED, "CKR_PIN_EXPIRED"},
            {CKR_PIN_LOCKED, "CKR_PIN_LOCKED"},
            {CKR_SESSION_CLOSED, "CKR_SESSION_CLOSED"},
            {CKR_SESSION_COUNT, "CKR_SESSION_COUNT"},
            {CKR_SESSION_HANDLE_INVALID, "CKR_SESSION_HANDLE_INVALID"},
            {CKR_SESSION_PARALLEL_NOT_SUPPORTED, "CKR_SESSION_PARALLEL_NOT_SUPPORTED"},
            {CKR_SESSION_READ_ONLY, "CKR_SESSION_READ_ONLY"},
            {CKR_SESSION_EXISTS, "CKR_SESSION_EXISTS"},
            {CKR_SESSION_READ_ONLY_EXISTS, "CKR_SESSION_READ_ONLY_EXISTS"},
            {CKR_SESSION_READ_WRITE_SO_EXISTS, "CKR_SESSION_READ_WRITE_SO_EXISTS"},
            {CKR_SIGNATURE_INVALID, "CKR_SIGNATURE_INVALID"},
            {CKR_SIGNATURE_LEN_RANGE, "CKR_SIGNATURE_LEN_RANGE"},
            {CKR_TEMPLATE_INCOMPLETE, "CKR_TEMPLATE_INCOMPLETE"},
            {CKR_TEMPLATE_INCONSISTENT, "CKR_TEMPLATE_INCONSISTENT"},
            {CKR_TOKEN_NOT_PRESENT, "CKR_TOKEN_NOT_PRESENT"},
            {CKR_TOKEN_NOT_RECOGNIZED, "CKR_TOKEN_NOT_RECOGNIZED"},
            {CKR_TOKEN_WRITE_PROTECTED, "CKR_TOKEN_WRITE_PROTECTED"},
            {CKR_UNWRAPPING_KEY_HANDLE_INVALID, "CKR_UNWRAPPING_KEY_HANDLE_INVALID"},
            {CKR_UNWRAPPING_KEY_SIZE_RANGE, "CKR_UNWRAPPING_KEY_SIZE_RANGE"},
            {CKR_UNWRAPPING_KEY_TYPE_INCONSISTENT, "CKR_UNWRAPPING_KEY_TYPE_INCONSISTENT"},
            {CKR_USER_ALREADY_LOGGED_IN, "CKR_USER_ALREADY_LOGGED_IN"},
            {CKR_USER_NOT_LOGGED_IN, "CKR_USER_NOT_LOGGED_IN"},
            {CKR_USER_PIN_NOT_INITIALIZED, "CKR_USER_PIN_NOT_INITIALIZED"},
            {CKR_USER_TYPE_INVALID, "CKR_USER_TYPE_INVALID"},
            {CKR_USER_ANOTHER_ALREADY_LOGGED_IN, "CKR_USER_ANOTHER_ALREADY_LOGGED_IN"},
            {CKR_USER_TOO_MANY_TYPES, "CKR_USER_TOO_MANY_TYPES"},
            {CKR_WRAPPED_KEY_INVALID, "CKR_WRAPPED_KEY_INVALID"},
            {CKR_WRAPPED_KEY_LEN_RANGE, "CKR_WRAPPED_KEY_LEN_RANGE"},
            {CKR_WRAPPING_KEY_HANDLE_INVALID, "CKR_WRAPPING_KEY_HANDLE_INVALID"},
            {CKR_WRAPPING_KEY_SIZE_RANGE, "CKR_WRAPPING_KEY_SIZE_RANGE"},
            {CKR_WRAPPING_KEY_TYPE_INCONSISTENT, "CKR_WRAPPING_KEY_TYPE_INCONSISTENT"},
            {CKR_RANDOM_SEED_NOT_SUPPORTED, "CKR_RANDOM_SEED_NOT_SUPPORTED"},
            {CKR_RANDOM_NO_RNG, "CKR_RANDOM_NO_RNG"},
            {CKR_DOMAIN_PARAMS_INVALID, "CKR_DOMAIN_PARAMS_INVALID"},
            {CKR_BUFFER_TOO_SMALL, "CKR_BUFFER_TOO_SMALL"},
            {CKR_SAVED_STATE_INVALID, "CKR_SAVED_STATE_INVALID"},
            {CKR_INFORMATION_SENSITIVE, "CKR_INFORMATION_SENSITIVE"},
            {CKR_STATE_UNSAVEABLE, "CKR_STATE_UNSAVEABLE"},
            {CKR_CRYPTOKI_NOT_INITIALIZED, "CKR_CRYPTOKI_NOT_INITIALIZED"},
            {CKR_CRYPTOKI_ALREADY_INITIALIZED, "CKR_CRYPTOKI_ALREADY_INITIALIZED"},
            {CKR_MUTEX_BAD, "CKR_MUTEX_BAD"},
            {CKR_MUTEX_NOT_LOCKED, "CKR_MUTEX_NOT_LOCKED"},
            {CKR_FUNCTION_REJECTED, "CKR_FUNCTION_REJECTED"}
        };

        /// <summary>
        /// Set only by the constructor, so the 0 initializer is replaced before any caller can read
        /// it.
        /// </summary>
        private Int64 m_ReturnValue = 0;
        /// <summary>
        /// Gets an error code.
        /// </summary>
        public Int64 ErrorCode
        {
            // There is no setter, so the code stays the one given at construction and always
            // matches what ToString names.
            get
            {
                // Returns the stored value unchanged, so a caller can compare it with the
                // constants. For example, after Sign throws, ErrorCode == CKR_PIN_INCORRECT tests
                // for that specific failure.
                return m_ReturnValue;
            }
        }
        /// <summary>
        /// Gets an instance of the <see cref="Jaldelio.NCryptoki.CryptokiException"/> class.
        /// </summary>
        /// <param name="returnValue">The returned value from Cryptoki layer.</param>
        public CryptokiException(Int64 returnValue)
        {
            // Stored as given, with no range check. 0 or a negative value is accepted, and
            // ToString then yields "CKR_OK" or the signed decimal string.
            m_ReturnValue = returnValue;
        }
        /// <summary>
        /// Return the error description of this instance.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Looks up by value, so 0xA0 yields "CKR_PIN_INCORRECT". This replaces
            // Exception.ToString entirely, so the result carries no type name, message or stack
            // trace.
            if (m_ReturnValues.ContainsKey(m_ReturnValue))
                return m_ReturnValues[m_ReturnValue];

            // The fallback uses Int64.ToString and so prints decimal, not hex. 0x150 has an entry
            // and prints "CKR_BUFFER_TOO_SMALL", but an unnamed 0x151 prints as "337".
            return m_ReturnValue.ToString();
        }
    }
}
