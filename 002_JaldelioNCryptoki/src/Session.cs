using System.Collections.Generic;
using System;
using System.Runtime.InteropServices;
using System.Windows.Browser;
using System.Text;

namespace Jaldelio.NCryptoki
{
    /// <summary>
    /// Defines a session with a <see cref="Token"/>. A call to <see cref="Jaldelio.NCryptoki.Token.OpenSession(int)"/> creates a new
    /// object instance.
    /// <p/>
    /// Most of the PKCS#11 functions are members of this class.
    /// Read the PKCS#11 specification for a complete description.
    /// </summary>
    [ScriptableType]
    public class Session
    {
        /// <summary>
        /// The session's userType is Security Officer
        /// </summary>
        public const Int32 CKU_SO = 0;
        /// <summary>
        /// The session's userType is the Normal User
        /// </summary>
        public const Int32 CKU_USER = 1;
        /// <summary>
        /// The session's userType is decided later. For signature verification with
        /// limited rec. and key update operation.
        /// </summary>
        public const Int32 CKU_CONTEXT_SPECIFIC = 2;
        /// <summary>
        /// The session is Read-Write.
        /// </summary>
        public const Int32 CKF_RW_SESSION = 0x00000002;
        /// <summary>
        /// This method must only be called for 1.1 or earlier Cryptoki versions. In later versions, this is enforced by the Cryptoki library itself.
        /// </summary>
        public const Int32 CKF_SERIAL_SESSION = 0x00000004;

        private Int32 m_sessionId = 0;
        private INCryptokiMngd m_provider = null;
        private Int32 m_flags = 0;
        private Int32 m_slotId = 0;
        private Boolean m_closed = false;
        private Token m_token;
        private CryptokiObjects m_objects = null;

        /// <summary>
        /// The native session is opened before any field is set, so a failed open throws and leaves
        /// no half-built Session behind; app and notify are accepted here but never passed on to
        /// the provider.
        /// </summary>
        internal Session(Token token, Int32 flags, Object app, Delegate notify, INCryptokiMngd iface)
        {
            Int32 rv = 0;
            Int32 hSession = 0;

            m_provider = iface;
            // hSession receives the session handle from the provider; it is only meaningful when rv
            // is zero.
            rv = m_provider.C_OpenSession(token.Slot.SlotID, flags, out hSession);

            if (rv != 0)
                throw new CryptokiException(rv);

            // The object collection is bound to the same session handle, so its lifetime follows
            // this session.
            m_objects = new CryptokiObjects(hSession, m_provider);

            m_sessionId = hSession;
            m_flags = flags;
            m_slotId = token.Slot.SlotID;
            m_token = token;
        }

        /// <summary>
        /// Gets an instance of <see cref="Jaldelio.NCryptoki.Token"/>.
        /// </summary>
        public Token Token
        {
            get
            {
                return m_token;
            }
        }
        /// <summary>
        /// Checks whether the current login state for this token is Logged In.
        /// </summary>
        public Boolean IsLoggedIn
        {
            get
            {
                // Each read builds a fresh SessionInfo, so the login state is queried from the
                // token every time and can change between reads, for example when another session
                // logs in or out.
                return Info.IsLoggedIn;
            }
        }
        /// <summary>
        /// Indicates whether this session is closed or in one of its open states.
        /// </summary>
        public Boolean IsOpen
        {
            get
            {
                return !m_closed;
            }
        }
        /// <summary>
        /// Gets an instance of <see cref="Jaldelio.NCryptoki.CryptokiObjects"/>.
        /// </summary>
        public CryptokiObjects Objects
        {
            get
            {
                return m_objects;
            }
        }
        /// <summary>
        /// Gets an instance of the <see cref="Jaldelio.NCryptoki.SessionInfo"/> <see langword="class"/>.
        /// </summary>
        public SessionInfo Info
        {
            get
            {
                // A new snapshot is fetched on every access and can throw CryptokiException if the
                // session handle is no longer valid.
                return new SessionInfo(m_sessionId, m_provider);
            }
        }
        /// <summary>
        /// Closes the current session
        /// </summary>
        /// <returns></returns>
        public Int32 Close()
        {
            // A failed close leaves m_closed false and returns the provider's code unchanged, so
            // IsOpen keeps reporting true and the caller may try again.
            Int32 rv = m_provider.C_CloseSession(m_sessionId);

            if (rv != CryptokiException.CKR_OK)
                return rv;

            // The flag is set only after the provider confirms the close.
            m_closed = true;
            return 0;
        }
        /// <summary>
        /// Modifies the PIN used by the user (IF the session state allows it).
        /// </summary>
        /// <param name="oldPin"></param>
        /// <param name="newPin"></param>
        /// <returns></returns>
        public Int32 SetPIN(String oldPin, String newPin)
        {
            Byte[] oldBytes = null;
            Byte[] newBytes = null;

            // PINs given as strings are sent as their UTF-8 bytes, so a PIN with non-ASCII
            // characters is longer in bytes than in characters, and the token's length limits
            // apply to the byte count.
            oldBytes = Encoding.UTF8.GetBytes(oldPin);
            newBytes = Encoding.UTF8.GetBytes(newPin);
            return m_provider.C_SetPIN(m_sessionId, oldBytes, newBytes);
        }
        public Int32 SetPIN([In, MarshalAs(UnmanagedType.LPArray)] Byte[] oldPin, [In, MarshalAs(UnmanagedType.LPArray)] Byte[] newPin)
        {
            return m_provider.C_SetPIN(m_sessionId, oldPin, newPin);
        }
        /// <summary>
        /// Logs a User or a Security Officer into a Token. Only one
        /// user can be logged into a Token at a time. When any Session with the Token
        /// is logged in, all other Sessions with the Token are logged in. If there are
        /// other Sessions with the Token open at the time that the C_Login is
        /// called, then their states will change to reflect the new login state. If
        /// there are already users logged in, CKR_USER_ALREADY_LOGGED_IN is returned.
        /// </summary>
        /// <param name="userType">The user type</param>
        /// <param name="pin">The user's entered PIN</param>
        /// <returns></returns>
        public Int32 Login(Int32 userType, String pin)
        {
            // Unlike SetPIN and InitPIN, the string PIN is passed straight to the provider without
            // conversion here.
            return m_provider.C_Login(m_sessionId, userType, pin);
        }
        public Int32 Login(Int32 userType, [In, MarshalAs(UnmanagedType.LPArray)] Byte[] pin)
        {
            return m_provider.C_Login(m_sessionId, userType, pin);
        }
        /// <summary>
        /// Logs the user out of the token, ending their login session.
        /// </summary>
        /// <returns></returns>
        public Int32 Logout()
        {
            return m_provider.C_Logout(m_sessionId);
        }
        /// <summary>
        /// Initializes the Normal User's PIN. This function may be called many times
        /// during a session. However, a given call may succeed or fail depending on the
        /// state of the session. This function is normally run when creating a token.
        /// </summary>
        /// <param name="pin">New PIN for the user</param>
        /// <returns></returns>
        public Int32 InitPIN(String pin)
        {
            Byte[] toByteArray = null;

            // The PIN is turned into UTF-8 bytes before it reaches the provider, as in SetPIN.
            toByteArray = Encoding.UTF8.GetBytes(pin);
            return m_provider.C_InitPIN(m_sessionId, toByteArray);
        }
        public Int32 InitPIN([In, MarshalAs(UnmanagedType.LPArray)] Byte[] pin)
        {
            return m_provider.C_InitPIN(m_sessionId, pin);
        }
        /// <summary>
        /// Initializes a signature operation, where the signature is (eventually) returned
        /// as an octet stream.
        /// </summary>
        /// <param name="mech">The mechanism to use to sign the data</param>
        /// <param name="key">The CryptokiObject used to sign the data</param>
        /// <returns></returns>
        public Int32 SignInit(Mechanism mech, Key key)
        {
            // Init methods return the raw provider code rather than throwing; callers must check
            // it before calling the matching Update or single-part operation.
            return m_provider.C_SignInit(m_sessionId, mech, key.Handle);
        }
        /// <summary>
        /// Continues a multiple-part signature operation, processing another
        /// data part.
        /// <p/>
        /// SignInit must be called before this function
        /// to initialize the signature operation.
        /// </summary>
        /// <param name="data">The data to be signed in this part</param>
        /// <returns></returns>
        public Int32 SignUpdate([In, MarshalAs(UnmanagedType.LPArray)] Byte[] data)
        {
            return m_provider.C_SignUpdate(m_sessionId, data);
        }
        /// <summary>
        /// Signs (encrypts with private key) data in a single operation.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public Byte[] Sign([In, MarshalAs(UnmanagedType.LPArray)] Byte[] data)
        {
            // The provider fills this list with the output bytes; the array is returned only when
            // the call reports zero.
            List<Byte> toReturn = new List<byte>();
            long rv = m_provider.C_Sign(m_sessionId, data, toReturn);

            // Any nonzero code, including a buffer or length error, becomes a CryptokiException,
            // so byte-returning methods never return a partial result.
            if (rv != 0)
                throw new CryptokiException(rv);

            return toReturn.ToArray();
        }
        /// <summary>
        /// Finishes a multiple-part signature operation, returning the
        /// signature.
        /// <p/>
        /// <see cref="M:Jaldelio.NCryptoki.Session.SignInit(Jaldelio.NCryptoki.Mechanism,Jaldelio.NCryptoki.Key)" />
        /// and <see cref="M:Jaldelio.NCryptoki.Session.SignUpdate(System.Byte[])"/> must be called before this function.
        /// </summary>
        /// <returns></returns>
        public Byte[] SignFinal()
        {
            List<Byte> toReturn = new List<Byte>();
            Int64 rv = m_provider.C_SignFinal(m_sessionId, toReturn);

            if (rv != 0)
                throw new CryptokiException(rv);

            return toReturn.ToArray();
        }
        /// <summary>
        /// Initializes a sign with data recovery operation.
        /// <p/>
        /// In a sign with data recovery operation, data is signed (encrypted with the
        /// target's private key), similarly to a normal signature operation. However,
        /// in this operation, some or all of the data which is to be signed may be
        /// recovered from the resulting signature; using this procedure means that
        /// all (or a portion) of the data need not be transmitted along with the
        /// signature, thus economizing on data storage and transmission. 
        /// </summary>
        /// <param name="mech">the mechanism to use to sign the data</param>
        /// <param name="key">the CryptokiObject used to sign the data</param>
        /// <returns></returns>
        public Int32 SignRecoverInit(Mechanism mech, Key key)
        {
            return m_provider.C_SignRecoverInit(m_sessionId, mech, key.Handle);
        }
        /// <summary>
        /// Signs data in a single operation, where (some or all of) the data to
        /// be signed is to be recovered from the signature.
        /// <p/>
        /// <see cref="M:Jaldelio.NCryptoki.Session.SignRecoverInit(Jaldelio.NCryptoki.Mechanism,Jaldelio.NCryptoki.Key)" />
        /// must be called before this function.
        /// </summary>
        /// <param name="data">The data to be signed</param>
        /// <returns></returns>
        public Byte[] SignRecover([In, MarshalAs(UnmanagedType.LPArray)] Byte[] data)
        {
            List<Byte> toReturn = new List<Byte>();
            Int64 rv = m_provider.C_SignRecover(m_sessionId, data, toReturn);

            if (rv != 0)
                throw new CryptokiException(rv);

            return toReturn.ToArray();
        }
        /// <summary>
        /// Initializes an encryption operation.
        /// </summary>
        /// <param name="mech"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public Int32 EncryptInit(Mechanism mech, Key key)
        {
            return m_provider.C_EncryptInit(m_sessionId, mech, key.Handle);
        }
        /// <summary>
        /// Encrypts data in a single operation.
        /// </summary>
        /// <param name="data">The plaintext data</param>
        /// <returns></returns>
        public Byte[] Encrypt([In, MarshalAs(UnmanagedType.LPArray)] Byte[] data)
        {
            List<Byte> toReturn = new List<byte>();
            long rv = m_provider.C_Encrypt(m_sessionId, data, toReturn);

            if (rv != 0)
                throw new CryptokiException(rv);

            return toReturn.ToArray();
        }
        /// <summary>
        /// Finishes a multiple-part encryption operation.
        /// </summary>
        /// <returns></returns>
        public Byte[] EncryptFinal()
        {
            List<Byte> toReturn = new List<Byte>();
            Int64 rv = m_provider.C_EncryptFinal(m_sessionId, toReturn);

            if (rv != 0)
                throw new CryptokiException(rv);

            return toReturn.ToArray();
        }
        /// <summary>
        /// Continues a multiple-part encryption operation, processing another
        /// data part.
        /// </summary>
        /// <param name="data">The data part to encrypt</param>
        /// <returns></returns>
        public Byte[] EncryptUpdate([In, MarshalAs(UnmanagedType.LPArray)] Byte[] data)
        {
            List<Byte> toReturn = new List<byte>();
            Int64 rv = m_provider.C_EncryptUpdate(m_sessionId, data, toReturn);

            if (rv != 0)
                throw new CryptokiException(rv);

            return toReturn.ToArray();
        }
        /// <summary>
        /// Initializes a verification operation, where the
        /// signature is an octet stream.
        /// </summary>
        /// <param name="mech">The verification mechanism</param>
        /// <param name="key">The CryptokiObject used to verify the signature</param>
        /// <returns></returns>
        public Int32 VerifyInit(Mechanism mech, Key key)
        {
            return m_provider.C_VerifyInit(m_sessionId, mech, key.Handle);
        }
        /// <summary>
        /// Continues a multiple-part verification operation,
        /// processing another data part.
        /// </summary>
        /// <param name="data">The data part to be verified</param>
        /// <returns></returns>
        public Int32 VerifyUpdate([In, MarshalAs(UnmanagedType.LPArray)] Byte[] data)
        {
            // Verification outcomes come back as codes: zero means the data so far was accepted,
            // and a bad signature is reported as a code rather than an exception.
            return m_provider.C_VerifyUpdate(m_sessionId, data);
        }
        /// <summary>
        /// Verifies a signature in a single-part operation, where the
        /// signature is an octet stream.
        /// </summary>
        /// <param name="data">The data to be verified</param>
        /// <param name="signature">The signature to check</param>
        /// <returns></returns>
        public Int32 Verify([In, MarshalAs(UnmanagedType.LPArray)] Byte[] data, [In, MarshalAs(UnmanagedType.LPArray)] Byte[] signature)
        {
            return m_provider.C_Verify(m_sessionId, data, signature);
        }
        /// <summary>
        /// Finishes a multiple-part verification operation, checking
        /// the signature.
        /// </summary>
        /// <param name="signature">The signature to check</param>
        /// <returns>CKR_OK if the signature provided is valid</returns>
        public Int32 VerifyFinal([In, MarshalAs(UnmanagedType.LPArray)] Byte[] signature)
        {
            // An invalid signature is returned as a nonzero code, not thrown, so callers must
            // compare the result with CKR_OK.
            return m_provider.C_VerifyFinal(m_sessionId, signature);
        }
        /// <summary>
        /// Initializes a verification where the data is recovered from the signature.
        /// <p/>
        /// In a verification with data recovery operation, a signature (produced
        /// by signing the data with, usually, the target's private key) is
        /// verified; however, in this operation, some or all of the data which was
        /// signed may be recovered from the signature; this procedure
        /// means that all (or a portion) of the data need not be transmitted along
        /// with the signature, thus economizing on data storage and transmission.
        /// </summary>
        /// <param name="mech">The verification mechanism to use</param>
        /// <param name="key">The <see cref="Jaldelio.NCryptoki.CryptokiObject"/> used to verify the data.</param>
        /// <returns>CKR_OK or equivalent if successful</returns>
        public Int32 VerifyRecoverInit(Mechanism mech, Key key)
        {
            return m_provider.C_VerifyRecoverInit(m_sessionId, mech, key.Handle);
        }
        /// <summary>
        /// Verifies a signature in a single-part operation, where the
        /// data is recovered from the signature.
        /// </summary>
        /// <param name="data">tge data to verify</param>
        /// <param name="signature">The signature to check</param>
        /// <returns>CKR_OK if the signature provided is valid, an error code otherwise</returns>
        public Int32 VerifyRecover([In, MarshalAs(UnmanagedType.LPArray)] Byte[] data, [In, MarshalAs(UnmanagedType.LPArray)] Byte[] signature)
        {
            return m_provider.C_VerifyRecover(m_sessionId, data, signature);
        }

        /// <summary>
        /// Initializes a message-digesting operation.
        /// </summary>
        /// <param name="mech"></param>
        /// <returns></returns>
        public Int32 DigestInit(Mechanism mech)
        {
            return m_provider.C_DigestInit(m_sessionId, mech);
        }
        /// <summary>
        /// Digests data in a single operation.
        /// </summary>
        /// <param name="data">The data to be digested</param>
        /// <returns></returns>
        public Byte[] Digest([In, MarshalAs(UnmanagedType.LPArray)] Byte[] data)
        {
            List<Byte> toReturn = new List<byte>();
            long rv = m_provider.C_Digest(m_sessionId, data, toReturn);

            if (rv != 0)
                throw new CryptokiException(rv);

            return toReturn.ToArray();
        }
        /// <summary>
        /// Finishes a multiple-part message-digesting operation.
        /// <p/>
        /// Before this function is called, <see cref="M:Jaldelio.NCryptoki.Session.DigestInit(Jaldelio.NCryptoki.Mechanism)"/> must
        /// be called to initialize the digesting operation, and <see cref="M:Jaldelio.NCryptoki.Session.DigestUpdate(System.Byte[])"/> must be called one
        /// or more times to supply the data to be digested.
        /// </summary>
        /// <returns></returns>
        public Byte[] DigestFinal()
        {
            List<Byte> toReturn = new List<Byte>();
            Int64 rv = m_provider.C_DigestFinal(m_sessionId, toReturn);

            if (rv != 0)
                throw new CryptokiException(rv);

            return toReturn.ToArray();
        }
        /// <summary>
        /// Continues a multiple-part decryption operation, recovering
        /// another data part.
        /// </summary>
        /// <param name="data">The cipher text to decrypt</param>
        /// <returns>returns the recovered data part.</returns>
        public Byte[] DecryptUpdate([In, MarshalAs(UnmanagedType.LPArray)] Byte[] data)
        {
            List<Byte> toReturn = new List<Byte>();
            Int64 rv = m_provider.C_DecryptUpdate(m_sessionId, data, toReturn);

            if (rv != 0)
                throw new CryptokiException(rv);

            return toReturn.ToArray();
        }
        /// <summary>
        /// Continues a multiple-part message-digesting operation,
        /// processing another data part.
        /// </summary>
        /// <param name="data">The data part to digest</param>
        public Int32 DigestUpdate([In, MarshalAs(UnmanagedType.LPArray)] Byte[] data)
        {
            return m_provider.C_DigestUpdate(m_sessionId, data);
        }
        /// <summary>
        /// Continues a multiple message-digesting operation,
        /// by digesting the value of a secret key as part of
        /// the data already digested.
        /// </summary>
        /// <param name="key">The secret key to digest</param>
        public void DigestKey(Key key)
        {
            // Throws on failure instead of returning a code, unlike DigestUpdate.
            Int64 rv = m_provider.C_DigestKey(m_sessionId, key.Handle);

            if (rv != 0)
                throw new CryptokiException(rv);
        }

        /// <summary>
        /// Continues a multiple-part digesting and encryption
        /// operation, processing another data part.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="key">The key used to encrypt data</param>
        /// <returns></returns>
        public Byte[] DigestEncryptUpdate([In, MarshalAs(UnmanagedType.LPArray)] Byte[] data, Key key)
        {
            List<Byte> toReturn = new List<Byte>();
            // The key argument is not passed to the provider; only the session handle and data are
            // used.
            Int64 rv = m_provider.C_DigestEncryptUpdate(m_sessionId, data, toReturn);

            if (rv != 0)
                throw new CryptokiException(rv);

            return toReturn.ToArray();
        }
        /// <summary>
        /// Initializes a decryption operation.
        /// </summary>
        /// <param name="mech"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public Int32 DecryptInit(Mechanism mech, Key key)
        {
            return m_provider.C_DecryptInit(m_sessionId, mech, key.Handle);
        }
        /// <summary>
        /// Decrypts encrypted data in a single operation.
        /// </summary>
        /// <param name="data">The cipher text to decrypt</param>
        /// <returns></returns>
        public Byte[] Decrypt([In, MarshalAs(UnmanagedType.LPArray)] Byte[] data)
        {
            List<Byte> toReturn = new List<Byte>();
            Int64 rv = m_provider.C_Decrypt(m_sessionId, data, toReturn);

            if (rv != 0)
                throw new CryptokiException(rv);

            return toReturn.ToArray();
        }
        /// <summary>
        /// Derives a key from a base key, creating a new key object
        /// </summary>
        /// <param name="mechanism">the key derivation mechanism</param>
        /// <param name="baseKey">base key</param>
        /// <param name="template">template for new key</param>
        /// <returns>new key</returns>
        public Key DeriveKey(Mechanism mechanism, Key baseKey, CryptokiCollection template)
        {
            int hObject;
            Int64 rv = m_provider.C_DeriveKey(m_sessionId, mechanism, baseKey.Handle, template, out hObject);

            if (rv != 0)
                throw new CryptokiException(rv);

            // The cast assumes the new handle maps to a Key subclass; FromHandle returning any
            // other object type raises InvalidCastException.
            return (Key)CryptokiObject.FromHandle(m_sessionId, hObject, m_provider);
        }
        /// <summary>
        /// Finishes a multiple-part decryption operation.
        /// </summary>
        /// <returns></returns>
        public Byte[] DecryptFinal()
        {
            List<Byte> toReturn = new List<Byte>();
            Int64 rv = m_provider.C_DecryptFinal(m_sessionId, toReturn);

            if (rv != 0)
                throw new CryptokiException(rv);

            return toReturn.ToArray();
        }
        /// <summary>
        /// Continues a multiple-part combined decryption and
        /// digesting operation, by mference decryption with digesting.
        /// </summary>
        /// <param name="data">The cipher data to decrypt and digest</param>
        /// <returns>the cleartext data part</returns>
        public Byte[] DecryptDigestUpdate([In, MarshalAs(UnmanagedType.LPArray)] Byte[] data)
        {
            List<Byte> toReturn = new List<Byte>();
            Int64 rv = m_provider.C_DecryptDigestUpdate(m_sessionId, data, toReturn);

            if (rv != 0)
                throw new CryptokiException(rv);

            return toReturn.ToArray();
        }
        /// <summary>
        /// Continues a multiple-part combined decryption and
        /// verifying operation, by mference decryption with verification. This is the decryption 
        /// and signature check corresponding to <see cref="M:Jaldelio.NCryptoki.Session.SignEncryptUpdate(System.Byte[])" />.
        /// </summary>
        /// <param name="data">cipher data to decrypt and verify signature</param>
        /// <returns>cleartext data part</returns>
        public Byte[] DecryptVerifyUpdate([In, MarshalAs(UnmanagedType.LPArray)] Byte[] data)
        {
            List<Byte> toReturn = new List<Byte>();
            Int64 rv = m_provider.C_DecryptVerifyUpdate(m_sessionId, data, toReturn);

            if (rv != 0)
                throw new CryptokiException(rv);

            return toReturn.ToArray();
        }
        /// <summary>
        /// Continues multiple-part combined signature and
        /// encryption operation, processing another data part.
        /// </summary>
        /// <param name="data">data to be signed and encrypted</param>
        /// <returns>encrypted data part (may be empty)</returns>
        public Byte[] SignEncryptUpdate([In, MarshalAs(UnmanagedType.LPArray)] Byte[] data)
        {
            List<Byte> toReturn = new List<Byte>();
            Int64 rv = m_provider.C_SignEncryptUpdate(m_sessionId, data, toReturn);

            if (rv != 0)
                throw new CryptokiException(rv);

            return toReturn.ToArray();
        }
        /// <summary>
        /// Wraps (i.e., encrypts) a private or secret key.
        /// </summary>
        /// <param name="mech">How to wrap the key</param>
        /// <param name="wrappingKey">wrapping key</param>
        /// <param name="keyToWrap">key to be wrapped</param>
        /// <returns>wrapped key</returns>
        public Byte[] WrapKey(Mechanism mech, Key wrappingKey, Key keyToWrap)
        {
            List<Byte> toReturn = new List<Byte>();
            Int64 rv = m_provider.C_WrapKey(m_sessionId, mech, wrappingKey.Handle, keyToWrap.Handle, toReturn);

            if (rv != 0)
                throw new CryptokiException(rv);

            return toReturn.ToArray();
        }

        /// <summary>
        /// Unwraps (i.e. decrypts) a wrapped key, creating a new private
        /// key or secret key object.
        /// </summary>
        /// <param name="mech">unwrapping mechanism</param>
        /// <param name="unwrappingKey">unwrapping key</param>
        /// <param name="wrappedKey">the wrapped key</param>
        /// <param name="attList">new key's template</param>
        /// <returns>new key</returns>
        public Key UnwrapKey(Mechanism mech, Key unwrappingKey, [In, MarshalAs(UnmanagedType.LPArray)] Byte[] wrappedKey, CryptokiCollection attList)
        {
            int hObject;
            Int64 rv = 0;
            rv = m_provider.C_UnwrapKey(
                m_sessionId,
                mech,
                unwrappingKey.Handle,
                wrappedKey,
                attList,
                out hObject);

            if (rv != 0)
                throw new CryptokiException(rv);

            return (Key)CryptokiObject.FromHandle(m_sessionId, hObject, m_provider);
        }
        /// <summary>
        /// Generates a secret key, creating a new key object.
        /// </summary>
        /// <param name="mech">Generation mechanism</param>
        /// <param name="attList">atribute template for new key</param>
        /// <returns>handle of the new key</returns>
        public Key GenerateKey(Mechanism mech, CryptokiCollection attList)
        {
            Int32 phKey;
            Int64 rv = 0;
            rv = m_provider.C_GenerateKey(m_sessionId, mech, attList, out phKey);

            if (rv != 0)
                throw new CryptokiException(rv);

            return (Key)CryptokiObject.FromHandle(m_sessionId, phKey, m_provider);
        }
        /// <summary>
        /// Generates a public/private key pair, creating new key objects.
        /// </summary>
        /// <param name="mech">key-gen mechanism</param>
        /// <param name="attListPub">template for new public key</param>
        /// <param name="attListPri">template for new private key</param>
        /// <returns>new private and public keys</returns>
        public Key[] GenerateKeyPair(Mechanism mech, CryptokiCollection attListPub, CryptokiCollection attListPri)
        {
            Int32 phPublicKey, phPrivateKey;
            Int64 rv = 0;
            rv = m_provider.C_GenerateKeyPair(
                m_sessionId,
                mech,
                attListPub,
                attListPri,
                out phPublicKey,
                out phPrivateKey);

            if (rv != 0)
                throw new CryptokiException(rv);

            // The order is fixed: index 0 holds the public key and index 1 the private key.
            Key[] toReturn = new Key[2];
            toReturn[0] = (Key)CryptokiObject.FromHandle(m_sessionId, phPublicKey, m_provider);
            toReturn[1] = (Key)CryptokiObject.FromHandle(m_sessionId, phPrivateKey, m_provider);

            return toReturn;
        }
        /// <summary>
        /// Generates random data.
        /// </summary>
        /// <param name="len">the length in bytes to generate</param>
        /// <returns></returns>
        public Byte[] GenerateRandom(Int32 len)
        {
            // len only sets the list's initial capacity; the list starts empty and the provider
            // adds the random bytes.
            List<Byte> toReturn = new List<byte>(len);
            long rv = m_provider.C_GenerateRandom(m_sessionId, toReturn, len);

            if (rv != 0)
                throw new CryptokiException(rv);

            return toReturn.ToArray();
        }
        /// <summary>
        /// Obsolete. Legacy support only.
        /// </summary>
        /// <remarks>Obsolete. Legacy support only.</remarks>
        /// <returns></returns>
        public Int32 GetFunctionStatus()
        {
            return m_provider.C_GetFunctionStatus(m_sessionId);
        }
        /// <summary>
        /// Saves the state of a cryptographic session. 
        /// </summary>
        /// <returns>Successfully saved session state</returns>
        public Byte[] GetOperationState()
        {
            List<Byte> state = new List<Byte>();
            Int64 rv = m_provider.C_GetOperationState(m_sessionId, state);

            if (rv != 0)
                throw new CryptokiException(rv);

            return state.ToArray();
        }
        /// <summary>
        /// Mixes additional seed material into the token's random number 
        /// generator.
        /// </summary>
        /// <param name="seed">the seed material</param>
        public Int32 SeedRandom([In, MarshalAs(UnmanagedType.LPArray)] Byte[] seed)
        {
            return m_provider.C_SeedRandom(m_sessionId, seed);
        }
        /// <summary>
        /// Restores the state of a cryptographic session.
        /// </summary>
        /// <param name="data">The saved state of a session</param>
        /// <param name="encKey">an encrpyption key, if required</param>
        /// <param name="autKey">an authentication key</param>
        /// <returns></returns>
        public Int32 SetOperationState([In, MarshalAs(UnmanagedType.LPArray)] Byte[] data, Key encKey, Key autKey)
        {
            // A key that is not given (null) is passed as the empty handle 0.
            return m_provider.C_SetOperationState(m_sessionId, data,
                encKey == null ? 0 : encKey.Handle, autKey == null ? 0 : autKey.Handle);
        }
    }
}
