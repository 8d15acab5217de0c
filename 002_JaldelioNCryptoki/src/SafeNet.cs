/*
 * Defines integer constants for vendor extensions to the PKCS#11 (Cryptoki) interface: flags,
 * object classes, key types, attributes, bit masks, mechanisms, parameter choices and return
 * codes. It also holds private nested structs, three of them laid out for marshaling to native
 * memory. The class has no instance state and no methods; code uses it only by reading constants
 * by name. Most values are in the vendor range, which has bit 31 set, so they are written as
 * unsigned literals cast to int. Each prefix is its own numbering space, so the same number can
 * appear under more than one prefix.
 */
using System.Runtime.InteropServices;
using System.Windows;

namespace Jaldelio.NCryptoki
{
	/// <summary>
	/// Marks the type for the Silverlight HTML bridge in System.Windows.Browser, so browser script
	/// can reach it.
	/// </summary>
	[System.Windows.Browser.ScriptableType()]
	public class SafeNet
	{
		#region "CONSTANTS"
		/// <summary>
		/// The transport modes form a small enumeration rather than a bit set: 0 cannot be detected
		/// with a mask, so compare these values for equality.
		/// </summary>
		public const int CK_NO_TRANSPORT_MODE = 0;
		public const int CK_SINGLE_TRANSPORT_MODE = 1;
		public const int CK_CONTINUOUS_TRANSPORT_MODE = 2;
		public const int CK_EVENT_RECORD_LENGTH = 48;
		public const int CK_MONOTONIC_COUNTER_SIZE = 20;
		/// <summary>
		/// CKF_WLD_SLOT, CKF_ADMIN_TOKEN, CKF_WLD_SESSION and CKF_MODE_LOCKED all use bit 28
		/// (0x10000000), and CKF_WLD_TOKEN uses bit 29. The bit's meaning therefore depends on
		/// which flags word it is tested in, and ORing two of the same-valued names adds nothing.
		/// </summary>
		public const int CKF_WLD_SLOT = 0x10000000;
		public const int CKF_ADMIN_TOKEN = 0x10000000;
		public const int CKF_WLD_TOKEN = 0x20000000;
		public const int CKF_WLD_SESSION = 0x10000000;
		/// <summary>
		/// From here up to 0x800, each flag is a distinct single bit, so flags combine with OR and
		/// are tested with AND. For example, 0x2 | 0x40 gives 0x42, and 0x42 &amp; 0x8 gives 0,
		/// which shows CKF_NO_PUBLIC_CRYPTO clear.
		/// </summary>
		public const int CKF_ENTRUST_READY = 0x1;
		public const int CKF_NO_CLEAR_PINS = 0x2;
		public const int CKF_AUTH_PROTECTION = 0x4;
		public const int CKF_NO_PUBLIC_CRYPTO = 0x8;
		public const int CKF_TAMPER_BEFORE_UPGRADE = 0x10;
		public const int CKF_INCREASED_SECURITY = 0x20;
		public const int CKF_FIPS_ALGORITHMS = 0x40;
		public const int CKF_FULL_SMS_ENC = 0x80;
		public const int CKF_FULL_SMS_SIGN = 0x100;
		public const int CKF_PURE_P11 = 0x200;
		public const int CKF_DES_EVEN_PARITY_ALLOWED = 0x400;
		public const int CKF_USER_ECC_DP_ALLOWED = 0x800;
		public const int CKF_MODE_LOCKED = 0x10000000;
		/// <summary>
		/// Values with bit 31 set lie in the range PKCS#11 reserves for vendor definitions. Such a
		/// literal is a uint in C#, so the constant cast to int needs unchecked; 0x80000001 becomes
		/// -2147483647. A raw uint read back from native code must be cast the same way before
		/// comparing, because int and uint compare as long and would never match.
		/// </summary>
		public const int CKH_EVENT_LOG = unchecked((int)0x80000001);
		/// <summary>
		/// CKO_CERTIFICATE_REQUEST shares 0x80000201 with CKK_RSA_DISCRETE and CKM_MD4. This works
		/// only because object classes, key types and mechanisms are separate numbering spaces, so
		/// a value must never be used under the wrong prefix.
		/// </summary>
		public const int CKO_CERTIFICATE_REQUEST = unchecked((int)0x80000201);
		public const int CKO_CRL = unchecked((int)0x80000202);
		public const int CKO_ADAPTER = unchecked((int)0x8000020a);
		public const int CKO_SLOT = unchecked((int)0x8000020b);
		public const int CKO_FM = unchecked((int)0x8000020c);
		/// <summary>
		/// Key types reuse numbers already taken by object classes above: 0x80000201 and 0x80000202
		/// appear in both lists.
		/// </summary>
		public const int CKK_RSA_DISCRETE = unchecked((int)0x80000201);
		public const int CKK_DSA_DISCRETE = unchecked((int)0x80000202);
		public const int CKK_SEED = unchecked((int)0x80000203);
		/// <summary>
		/// Attribute types run upward from 0x80000101 with gaps, such as 0x80000150, 0x80000152 to
		/// 0x80000154 and 0x80000157. Numbers in the gaps have no name in this class.
		/// </summary>
		public const int CKA_USAGE_COUNT = unchecked((int)0x80000101);
		public const int CKA_TIME_STAMP = unchecked((int)0x80000102);
		public const int CKA_CHECK_VALUE = unchecked((int)0x80000103);
		public const int CKA_MECHANISM_LIST = unchecked((int)0x80000104);
		public const int CKA_SIGN_LOCAL_CERT = unchecked((int)0x80000127);
		public const int CKA_EXPORT = unchecked((int)0x80000128);
		public const int CKA_EXPORTABLE = unchecked((int)0x80000129);
		public const int CKA_DELETABLE = unchecked((int)0x8000012a);
		public const int CKA_IMPORT = unchecked((int)0x8000012b);
		public const int CKA_KEY_SIZE = unchecked((int)0x8000012c);
		public const int CKA_ISSUER_STR = unchecked((int)0x80000130);
		public const int CKA_SUBJECT_STR = unchecked((int)0x80000131);
		public const int CKA_SERIAL_NUMBER_INT = unchecked((int)0x80000132);
		public const int CKA_RECORD_COUNT = unchecked((int)0x80000136);
		public const int CKA_RECORD_NUMBER = unchecked((int)0x80000137);
		public const int CKA_PURGE = unchecked((int)0x80000139);
		public const int CKA_EVENT_LOG_FULL = unchecked((int)0x8000013a);
		public const int CKA_SECURITY_MODE = unchecked((int)0x80000140);
		public const int CKA_TRANSPORT_MODE = unchecked((int)0x80000141);
		public const int CKA_BATCH = unchecked((int)0x80000142);
		public const int CKA_HW_STATUS = unchecked((int)0x80000143);
		public const int CKA_FREE_MEM = unchecked((int)0x80000144);
		public const int CKA_TAMPER_CMD = unchecked((int)0x80000145);
		public const int CKA_DATE_OF_MANUFACTURE = unchecked((int)0x80000146);
		public const int CKA_HALT_CMD = unchecked((int)0x80000147);
		public const int CKA_APPLICATION_COUNT = unchecked((int)0x80000148);
		public const int CKA_FW_VERSION = unchecked((int)0x80000149);
		public const int CKA_RESCAN_PERIPHERALS_CMD = unchecked((int)0x8000014a);
		public const int CKA_RTC_AAC_ENABLED = unchecked((int)0x8000014b);
		public const int CKA_RTC_AAC_GUARD_SECONDS = unchecked((int)0x8000014c);
		public const int CKA_RTC_AAC_GUARD_COUNT = unchecked((int)0x8000014d);
		public const int CKA_RTC_AAC_GUARD_DURATION = unchecked((int)0x8000014e);
		public const int CKA_HW_EXT_INFO_STR = unchecked((int)0x8000014f);
		/// <summary>
		/// CKA_SLOT_ID through CKA_PINPAD_DESC sit in the 0x8000015x block, apart from the
		/// 0x8000014x block above; the gaps inside it are not defined here.
		/// </summary>
		public const int CKA_SLOT_ID = unchecked((int)0x80000151);
		public const int CKA_MAX_SESSIONS = unchecked((int)0x80000155);
		public const int CKA_MIN_PIN_LEN = unchecked((int)0x80000156);
		public const int CKA_MAX_PIN_FAIL = unchecked((int)0x80000158);
		public const int CKA_FLAGS = unchecked((int)0x80000159);
		public const int CKA_PINPAD_DESC = unchecked((int)0x8000015a);
		public const int CKA_VERIFY_OS = unchecked((int)0x80000170);
		public const int CKA_VERSION = unchecked((int)0x80000181);
		public const int CKA_MANUFACTURER = unchecked((int)0x80000182);
		public const int CKA_BUILD_DATE = unchecked((int)0x80000183);
		public const int CKA_FINGERPRINT = unchecked((int)0x80000184);
		public const int CKA_ROM_SPACE = unchecked((int)0x80000185);
		public const int CKA_RAM_SPACE = unchecked((int)0x80000186);
		public const int CKA_FM_STATUS = unchecked((int)0x80000187);
		public const int CKA_DELETE_FM = unchecked((int)0x80000188);
		public const int CKA_FM_STARTUP_STATUS = unchecked((int)0x80000189);
		public const int CKA_CERTIFICATE_START_TIME = unchecked((int)0x80000190);
		public const int CKA_CERTIFICATE_END_TIME = unchecked((int)0x80000191);
		public const int CKA_PKI_ATTRIBUTE_BER_ENCODED = unchecked((int)0x80000230);
		public const int CKA_HIFACE_MASTER = unchecked((int)0x80000250);
		public const int CKA_SEED = unchecked((int)0x80000260);
		public const int CKA_COUNTER = unchecked((int)0x80000261);
		public const int CKA_H_VALUE = unchecked((int)0x80000262);
		public const int CKA_INTERNAL_1 = unchecked((int)0x80000270);
		/// <summary>
		/// These four values cover separate bit ranges: 0x1 is bit 0, 0xE is bits 1 to 3, 0xF0 is
		/// bits 4 to 7 and 0xF00 is bits 8 to 11. ANDing one word with each mask gives an
		/// independent field; for example, 0x2A5 &amp; 0xE gives 0x4 and 0x2A5 &amp; 0xF0 gives
		/// 0xA0.
		/// </summary>
		public const int CKG_BATTERY_LOW = 0x1;
		public const int CKG_PCB_VERSION = 0xE;
		public const int CKG_EXTERNAL_PINS = 0xF0;
		public const int CKG_FPGA_VERSION = 0xF00;
		/// <summary>
		/// Mechanism codes are not listed in numeric order. 0x80000013 and 0x80000009 come before
		/// 0x80000200, and the ECB padding group below jumps between blocks, so look codes up by
		/// name rather than assuming contiguous ranges.
		/// </summary>
		public const int CKM_DSA_SHA1_PKCS = unchecked((int)0x80000013);
		public const int CKM_RIPEMD256_RSA_PKCS = unchecked((int)0x80000009);
		public const int CKM_DES_MDC_2_PAD1 = unchecked((int)0x80000200);
		public const int CKM_MD4 = unchecked((int)0x80000201);
		public const int CKM_SHA = unchecked((int)0x80000202);
		public const int CKM_RIPEMD = unchecked((int)0x80000203);
		public const int CKM_ARDFP = unchecked((int)0x80000204);
		public const int CKM_NVB = unchecked((int)0x80000205);
		public const int CKM_DES_ECB_PAD = unchecked((int)0x80000121);
		public const int CKM_CAST_ECB_PAD = unchecked((int)0x80000301);
		public const int CKM_CAST3_ECB_PAD = unchecked((int)0x80000311);
		public const int CKM_CAST5_ECB_PAD = unchecked((int)0x80000321);
		/// <summary>
		/// CKM_CAST5_ECB_PAD and CKM_CAST128_ECB_PAD are both 0x80000321, two names for one code. A
		/// C# switch over mechanism codes can therefore carry only one case label for the pair.
		/// </summary>
		public const int CKM_CAST128_ECB_PAD = unchecked((int)0x80000321);
		/// <summary>
		/// 0x80000132 here is also CKA_SERIAL_NUMBER_INT and CKR_PKCS12_DECODE, another overlap
		/// that is sound only while the prefixes stay apart.
		/// </summary>
		public const int CKM_DES3_ECB_PAD = unchecked((int)0x80000132);
		public const int CKM_IDEA_ECB_PAD = unchecked((int)0x80000341);
		public const int CKM_RC2_ECB_PAD = unchecked((int)0x80000101);
		public const int CKM_CDMF_ECB_PAD = unchecked((int)0x80000141);
		public const int CKM_RC5_ECB_PAD = unchecked((int)0x80000331);
		public const int CKM_DES_DERIVE_ECB = unchecked((int)0x80000500);
		public const int CKM_DES_DERIVE_CBC = unchecked((int)0x80000501);
		public const int CKM_DES3_DERIVE_ECB = unchecked((int)0x80000502);
		public const int CKM_DES3_DERIVE_CBC = unchecked((int)0x80000503);
		public const int CKM_DES3_RETAIL_CFB_MAC = unchecked((int)0x80000510);
		public const int CKM_SHA1_RSA_PKCS_TIMESTAMP = unchecked((int)0x80000600);
		public const int CKM_DES_BCF = unchecked((int)0x8000038e);
		public const int CKM_DES3_BCF = unchecked((int)0x8000038f);
		public const int CKM_DES3_X919_MAC = unchecked((int)0x80000134);
		public const int CKM_DES3_X919_MAC_GENERAL = unchecked((int)0x80000135);
		public const int CKM_ENCODE_PKCS_7 = unchecked((int)0x80000934);
		public const int CKM_DECODE_PKCS_7 = unchecked((int)0x80000935);
		public const int CKM_RSA_PKCS_7 = unchecked((int)0x80000930);
		public const int CKM_RSA_PKCS_7_ENC = unchecked((int)0x80000931);
		public const int CKM_RSA_PKCS_7_SIGN = unchecked((int)0x80000932);
		public const int CKM_RSA_PKCS_7_SIGN_ENC = unchecked((int)0x80000933);
		public const int CKM_DES_OFB64 = unchecked((int)0x80000940);
		public const int CKM_DES3_OFB64 = unchecked((int)0x80000941);
		public const int CKM_XOR_BASE_AND_KEY = unchecked((int)0x80000364);
		public const int CKM_ENCODE_ATTRIBUTES = unchecked((int)0x80000950);
		public const int CKM_ENCODE_X_509 = unchecked((int)0x80000951);
		public const int CKM_ENCODE_PKCS_10 = unchecked((int)0x80000952);
		public const int CKM_DECODE_X_509 = unchecked((int)0x80000953);
		public const int CKM_ENCODE_PUBLIC_KEY = unchecked((int)0x80000954);
		public const int CKM_ENCODE_X_509_LOCAL_CERT = unchecked((int)0x80000955);
		public const int CKM_WRAPKEY_DES3_ECB = unchecked((int)0x80000961);
		public const int CKM_WRAPKEY_DES3_CBC = unchecked((int)0x80000962);
		public const int CKM_DES3_DDD_CBC = unchecked((int)0x80000964);
		public const int CKM_VERIFY_CERTIFICATE = unchecked((int)0x80000980);
		public const int CKM_KEY_TRANSLATION = unchecked((int)0x8000001b);
		public const int CKM_OS_UPGRADE = unchecked((int)0x80000990);
		public const int CKM_FM_DOWNLOAD = unchecked((int)0x80000991);
		public const int CKM_PP_LOAD_SECRET = unchecked((int)0x800009a0);
		public const int CKM_VISA_CVV = unchecked((int)0x800009b0);
		public const int CKM_ZKA_MDC_2_KEY_DERIVATION = unchecked((int)0x800009c0);
		public const int CKM_SEED_KEY_GEN = unchecked((int)0x800009d0);
		public const int CKM_SEED_ECB = unchecked((int)0x800009d1);
		public const int CKM_SEED_CBC = unchecked((int)0x800009d2);
		public const int CKM_SEED_MAC = unchecked((int)0x800009d3);
		public const int CKM_SEED_MAC_GENERAL = unchecked((int)0x800009d4);
		public const int CKM_SEED_ECB_PAD = unchecked((int)0x800009d5);
		public const int CKM_SEED_CBC_PAD = unchecked((int)0x800009d6);
		public const int CKM_REPLICATE_TOKEN_RSA_AES = unchecked((int)0x800009e0);
		public const int CKM_SECRET_SHARE_WITH_ATTRIBUTES = unchecked((int)0x800009f0);
		public const int CKM_SECRET_RECOVER_WITH_ATTRIBUTES = unchecked((int)0x800009f1);
		public const int CKM_PKCS12_PBE_EXPORT = unchecked((int)0x800009f2);
		public const int CKM_PKCS12_PBE_IMPORT = unchecked((int)0x800009f3);
		public const int CKM_ECIES = unchecked((int)0x80000a00);
		/// <summary>
		/// Both timestamp format names are 0x1, so code cannot tell them apart at run time.
		/// </summary>
		public const int CK_TIMESTAMP_FORMAT_ERACOM = 0x1;
		public const int CK_TIMESTAMP_FORMAT_PTKC = 0x1;
		/// <summary>
		/// CKDHP_, CKES_ and CKMS_ each number their choices from 1 on their own, so 0x1 means
		/// something different depending on the parameter field that carries it.
		/// </summary>
		public const int CKF_PKCS_7_INCLUDE_CERTS_AND_CRLS = 0x1;
		public const int CKDHP_STANDARD = 0x1;
		public const int CKDHP_MODIFIED = 0x2;
		public const int CKES_XOR = 0x1;
		public const int CKES_DES3_CBC_PAD = 0x2;
		public const int CKMS_HMAC_SHA1 = 0x1;
		public const int CKMS_SHA1 = 0x2;
		/// <summary>
		/// Return codes from here on all have bit 31 set, while standard PKCS#11 results are below
		/// 0x80000000 and success is 0. Testing bit 31 of a result therefore separates these vendor
		/// codes from standard ones.
		/// </summary>
		public const int CKR_ERACOM_ERROR = unchecked((int)0x80000100);
		public const int CKR_TIME_STAMP = unchecked((int)0x80000101);
		public const int CKR_ACCESS_DENIED = unchecked((int)0x80000102);
		public const int CKR_CRYPTOKI_UNUSABLE = unchecked((int)0x80000103);
		public const int CKR_ENCODE_ERROR = unchecked((int)0x80000104);
		public const int CKR_V_CONFIG = unchecked((int)0x80000105);
		public const int CKR_SO_NOT_LOGGED_IN = unchecked((int)0x80000106);
		public const int CKR_CERT_NOT_VALIDATED = unchecked((int)0x80000107);
		public const int CKR_PIN_ALREADY_INITIALIZED = unchecked((int)0x80000108);
		public const int CKR_REMOTE_SERVER_ERROR = unchecked((int)0x8000010a);
		public const int CKR_CSA_HW_ERROR = unchecked((int)0x8000010b);
		public const int CKR_NO_CHALLENGE = unchecked((int)0x80000110);
		public const int CKR_RESPONSE_INVALID = unchecked((int)0x80000111);
		public const int CKR_EVENT_LOG_NOT_FULL = unchecked((int)0x80000113);
		public const int CKR_OBJECT_READ_ONLY = unchecked((int)0x80000114);
		public const int CKR_TOKEN_READ_ONLY = unchecked((int)0x80000115);
		public const int CKR_TOKEN_NOT_INITIALIZED = unchecked((int)0x80000116);
		public const int CKR_NOT_ADMIN_TOKEN = unchecked((int)0x80000117);
		public const int CKR_AUTHENTICATION_REQUIRED = unchecked((int)0x80000130);
		public const int CKR_OPERATION_NOT_PERMITTED = unchecked((int)0x80000131);
		public const int CKR_PKCS12_DECODE = unchecked((int)0x80000132);
		public const int CKR_PKCS12_UNSUPPORTED_SAFEBAG_TYPE = unchecked((int)0x80000133);
		public const int CKR_PKCS12_UNSUPPORTED_PRIVACY_MODE = unchecked((int)0x80000134);
		public const int CKR_PKCS12_UNSUPPORTED_INTEGRITY_MODE = unchecked((int)0x80000135);
		public const int CKR_ET_NOT_ODD_PARITY = unchecked((int)0x80000140);
		/// <summary>
		/// This block starts at 0x80001000, apart from the 0x800001xx codes above it.
		/// </summary>
		public const int CKR_HOST_ERROR = unchecked((int)0x80001000);
		public const int CKR_BAD_REQUEST = unchecked((int)0x80001001);
		public const int CKR_BAD_ATTRIBUTE_PACKING = unchecked((int)0x80001002);
		public const int CKR_BAD_ATTRIBUTE_COUNT = unchecked((int)0x80001003);
		public const int CKR_BAD_PARAM_PACKING = unchecked((int)0x80001004);
		public const int CKR_EXTERN_DCP_ERROR = unchecked((int)0x80001386);
		public const int CKR_HIMK_NOT_FOUND = unchecked((int)0x80001400);
		public const int CKR_MSG_ERROR = unchecked((int)0x80000300);
		public const int CKR_CANNOT_DERIVE_KEYS = unchecked((int)0x80000381);
		public const int CKR_BAD_REQ_SIGNATURE = unchecked((int)0x80000382);
		public const int CKR_BAD_REPLY_SIGNATURE = unchecked((int)0x80000383);
		public const int CKR_SMS_ERROR = unchecked((int)0x80000384);
		public const int CKR_BAD_PROTECTION = unchecked((int)0x80000385);
		public const int CKR_DEVICE_RESET = unchecked((int)0x80000386);
		public const int CKR_NO_SESSION_KEYS = unchecked((int)0x80000387);
		public const int CKR_BAD_REPLY = unchecked((int)0x80000388);
		public const int CKR_KEY_ROLLOVER = unchecked((int)0x80000389);
		/// <summary>
		/// These two codes, 0x80000310 and 0x80000311, fall numerically between CKR_MSG_ERROR and
		/// CKR_CANNOT_DERIVE_KEYS, although they are listed after them.
		/// </summary>
		public const int CKR_NEED_IV_UPDATE = unchecked((int)0x80000310);
		public const int CKR_DUPLICATE_IV_FOUND = unchecked((int)0x80000311);
		/// <summary>
		/// All WLD codes lie between 0x80002000 and 0x80002010. Masking a code with 0xFFFFF000 and
		/// comparing the result with 0x80002000 identifies the group; for example, 0x80002007
		/// masked gives 0x80002000.
		/// </summary>
		public const int CKR_WLD_ERROR = unchecked((int)0x80002000);
		public const int CKR_WLD_CONFIG_NOT_FOUND = unchecked((int)0x80002001);
		public const int CKR_WLD_CONFIG_ITEM_READ_FAILED = unchecked((int)0x80002002);
		public const int CKR_WLD_CONFIG_NO_TOKEN_LABEL = unchecked((int)0x80002003);
		public const int CKR_WLD_CONFIG_TOKEN_LABEL_LEN = unchecked((int)0x80002004);
		public const int CKR_WLD_CONFIG_TOKEN_SERIAL_NUM_LEN = unchecked((int)0x80002005);
		public const int CKR_WLD_CONFIG_SLOT_DESCRIPTION_LEN = unchecked((int)0x80002006);
		public const int CKR_WLD_CONFIG_ITEM_FORMAT_INVALID = unchecked((int)0x80002007);
		public const int CKR_WLD_LOGIN_CACHE_INCONSISTENT = unchecked((int)0x80002010);
		#endregion

		#region "Structures"
		/// <summary>
		/// Sequential layout with ByValArray keeps both arrays inline in the native struct. iv
		/// takes bytes 0 to 7 and pData takes bytes 8 to 15, 16 bytes in all, with no padding
		/// because byte fields need no alignment.
		/// </summary>
		[StructLayoutAttribute(LayoutKind.Sequential)]
		struct KeyCheckPair
		{
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
			byte[] iv;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
			byte[] pData;
		}
		/// <summary>
		/// This struct has the same inline layout: 8 + 16 = 24 bytes, with data starting at offset
		/// 8.
		/// </summary>
		[StructLayoutAttribute(LayoutKind.Sequential)]
		struct KeyDigestPair
		{
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
			byte[] iv;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
			byte[] data;
		}
		/// <summary>
		/// Inline layout again: 8 + 24 = 32 bytes, with pData starting at offset 8.
		/// </summary>
		[StructLayoutAttribute(LayoutKind.Sequential)]
		struct WrappedKeyBlock
		{
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
			byte[] iv;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 24)]
			byte[] pData;
		}
		/// <summary>
		/// This struct has no StructLayout attribute, but C# structs default to sequential layout,
		/// so the two ints sit at offsets 0 and 4.
		/// </summary>
		struct VersionPair
		{
			int event_flags;
			int reserved;
		}
		/// <summary>
		/// Under sequential layout, the eight-byte long is aligned after the bool, so its offset
		/// depends on how bool is marshaled as well as on the field order.
		/// </summary>
		struct FlaggedTimestamp
		{
			bool time_is_unknown;
			long time_since_boot_secs;
		}
		/// <summary>
		/// The string members are references, not inline character arrays. Unlike the byte-block
		/// structs above, this one has no size fixed by SizeConst.
		/// </summary>
		struct TokenInfoRecord
		{
			int enabled;
			string reserved1;
			int guard;
			string reserved2;
			int count;
			int duration;
			int reserved3;
			int reserved4;
		}
		#endregion

	}
}
