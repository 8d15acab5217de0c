/*
 * Runs each PKCS#11 call the library wraps against a SoftHSM2 module loaded from libcryptoki32.so.
 * The constructor writes a softhsm2.conf that points the token directory at a fresh folder, sets
 * SOFTHSM2_CONF, then attaches and initializes. Dispose finalizes, detaches and deletes the
 * folder, so each test starts with one slot that holds no initialized token. InitializedSlot and
 * UserSession walk the needed order: initialize the token with the SO PIN, open a read/write
 * session, log in as SO, set the user PIN, log out, and log in as user. Some calls return a CKR
 * code as an int; others throw a CryptokiException that carries ErrorCode.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Jaldelio.NCryptoki;
using Xunit;

namespace Tests
{
    // Every token job from new Cryptoki on, against the stand-in module in stubs/pkcs11 over a
    // fresh SoftHSM2 token folder for each test.
    public class TokenTests : IDisposable
    {
        /// <summary>
        /// Both PINs are 4 characters, the token's MinPINLen checked in InitTokenAndTokenInfo.
        /// </summary>
        private const String SoPin = "1234";
        private const String UserPin = "5678";
        /// <summary>
        /// Resolved once for the class, four folders up from the test output directory.
        /// </summary>
        private static readonly String Module = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/pkcs11/bin/libcryptoki32.so"));
        /// <summary>
        /// 39 bytes in UTF-8; the AES lengths checked below follow from this count.
        /// </summary>
        private static readonly byte[] Data = Encoding.UTF8.GetBytes("forty bytes of plain text for the token");

        /// <summary>
        /// A GUID in "N" form, so each test instance has its own token folder.
        /// </summary>
        private readonly String m_folder = Path.Combine(Path.GetTempPath(), "softhsm-" + Guid.NewGuid().ToString("N"));
        private readonly Cryptoki m_cryptoki;

        public TokenTests()
        {
            Directory.CreateDirectory(Path.Combine(m_folder, "tokens"));
            File.WriteAllText(Path.Combine(m_folder, "softhsm2.conf"), "directories.tokendir = " + Path.Combine(m_folder, "tokens") + "\n");
            // Set before the module is attached and initialized, so that it uses this folder; the
            // variable is process-wide, so it is overwritten for every test.
            Environment.SetEnvironmentVariable("SOFTHSM2_CONF", Path.Combine(m_folder, "softhsm2.conf"));
            m_cryptoki = new Cryptoki(Module, null, null);
            // 0 is CKR_OK.
            Assert.Equal(0, m_cryptoki.Initialize(false));
        }

        public void Dispose()
        {
            // Finalize must come before Detach while the module is still loaded; its return code
            // is not checked.
            m_cryptoki.Finalize();
            m_cryptoki.Detach();
            Directory.Delete(m_folder, true);
        }

        private Slot InitializedSlot()
        {
            // GetSlotList(false) also lists slots whose token is not initialized; at this point
            // there is only one.
            Slot slot = m_cryptoki.GetSlotList(false)[0];
            // The label "jobs" comes back padded to 32 characters in TokenInfo.
            Assert.Equal(0, slot.InitToken(SoPin, "jobs"));
            return slot;
        }

        private Session UserSession()
        {
            // Logging in as SO and creating objects both need a read/write session.
            Session session = InitializedSlot().Token.OpenSession(Session.CKF_SERIAL_SESSION | Session.CKF_RW_SESSION);
            Assert.Equal(0, session.Login(Session.CKU_SO, SoPin));
            Assert.Equal(0, session.InitPIN(UserPin));
            // A session holds one login at a time, so the SO logs out before the user logs in with
            // the new PIN.
            Assert.Equal(0, session.Logout());
            Assert.Equal(0, session.Login(Session.CKU_USER, UserPin));
            return session;
        }

        private static CryptokiCollection Template(params object[] typesAndValues)
        {
            CryptokiCollection template = new CryptokiCollection();
            // Arguments come in type/value pairs; the type must be a boxed int, and an odd count
            // runs past the end of the array.
            for (int i = 0; i < typesAndValues.Length; i += 2)
                template.Add(new ObjectAttribute((int)typesAndValues[i], typesAndValues[i + 1]));
            return template;
        }

        private static SecretKey AesKey(Session session, int length, params object[] more)
        {
            // The key is a session object (CKA_TOKEN false), and being non-sensitive and
            // extractable lets tests read KeyValue; CKA_VALUE_LEN is in bytes, so 16 means
            // AES-128.
            CryptokiCollection template = Template(ObjectAttribute.CKA_VALUE_LEN, length, ObjectAttribute.CKA_TOKEN, false,
                ObjectAttribute.CKA_SENSITIVE, false, ObjectAttribute.CKA_EXTRACTABLE, true, ObjectAttribute.CKA_LABEL, "aes");
            // Extra pairs go after the defaults.
            template.AddRange(Template(more));
            // The returned object's class follows the key's attributes, so the cast to SecretKey
            // holds for an AES key.
            return (SecretKey)session.GenerateKey(Mechanism.AES_KEY_GEN, template);
        }

        private static byte[] Concat(params byte[][] parts)
        {
            // Joins the chunks in order, so the results of a multi-part call can be compared with
            // a single call.
            return parts.SelectMany(p => p).ToArray();
        }

        [Fact]
        public void InitializeInfoAndFinalize()
        {
            CryptokiInfo info = m_cryptoki.Info;
            Assert.StartsWith("SoftHSM", info.ManufacturerID);
            Assert.StartsWith("Implementation of PKCS11", info.LibDescription);
            // The version string starts with "2" and ends with "40".
            Assert.StartsWith("2", info.Version);
            Assert.EndsWith("40", info.Version);
            // A second Initialize returns the code rather than throwing.
            Assert.Equal((int)CryptokiException.CKR_CRYPTOKI_ALREADY_INITIALIZED, m_cryptoki.Initialize(true));

            Assert.Equal(0, m_cryptoki.Finalize());
            // After Finalize, reading Info throws CKR_CRYPTOKI_NOT_INITIALIZED.
            Assert.Equal(CryptokiException.CKR_CRYPTOKI_NOT_INITIALIZED, Assert.Throws<CryptokiException>(() => m_cryptoki.Info).ErrorCode);
            // Initializes again so that Dispose's Finalize has a live library to end.
            Assert.Equal(0, m_cryptoki.Initialize(true));
        }

        [Fact]
        public void SlotListAndSlotInfo()
        {
            SlotList slots = m_cryptoki.GetSlotList(false);
            Slot slot = Assert.Single(slots.Cast<Slot>());
            // GetSlot hands back the same instance for a known ID, and null for an unknown one.
            Assert.Same(slot, slots.GetSlot(slot.SlotID));
            Assert.Null(slots.GetSlot(slot.SlotID + 1));
            Assert.StartsWith("SoftHSM slot", slot.Info.Description);
            Assert.True(slot.IsTokenPresent);
            Assert.False(slot.Info.IsRemovableDevice);
        }

        [Fact]
        public void InitTokenAndTokenInfo()
        {
            TokenInfo info = InitializedSlot().Token.Info;
            // PKCS#11 label fields are blank-padded to 32 characters.
            Assert.Equal("jobs".PadRight(32), info.Label);
            Assert.StartsWith("SoftHSM", info.ManufacturerID);
            Assert.NotEqual(0, info.Flags & TokenInfo.CKF_TOKEN_INITIALIZED);
            // No user PIN has been set yet; only the SO PIN exists.
            Assert.Equal(0, info.Flags & TokenInfo.CKF_USER_PIN_INITIALIZED);
            Assert.Equal(4, info.MinPINLen);
            // Once its token is initialized, SoftHSM2 adds a new empty slot, so two slots now
            // report a present token.
            Assert.Equal(2, m_cryptoki.GetSlotList(true).Count);
        }

        [Fact]
        public void MechanismListWithNamesAndFlags()
        {
            MechanismList mechanisms = m_cryptoki.GetSlotList(false)[0].Token.MechanismList;
            MechanismInfo aes = mechanisms.FindMechanism(Mechanism.CKM_AES_CBC);
            Assert.Equal("AES_CBC", aes.MechanismName);
            Assert.NotEqual(0, aes.Flags & MechanismInfo.CKF_ENCRYPT);
            Assert.Equal(0, aes.Flags & MechanismInfo.CKF_SIGN);
            // AES key sizes are reported in bytes: 16 to 32.
            Assert.Equal(16, aes.MinKeySize);
            Assert.Equal(32, aes.MaxKeySize);
            Assert.Equal("RSA_PKCS_KEY_PAIR_GEN", mechanisms.FindMechanism(Mechanism.CKM_RSA_PKCS_KEY_PAIR_GEN).ToString());
            // A mechanism the module lists but the library has no name for shows its code in hex;
            // one the module lacks gives null.
            Assert.Equal("Unknown Mechanism [0x1087]", mechanisms.FindMechanism(0x1087).MechanismName);
            Assert.Null(mechanisms.FindMechanism(0x7FFFFFFF));
        }

        [Fact]
        public void OpenSessionInfoAndClose()
        {
            Slot slot = InitializedSlot();
            Session session = slot.Token.OpenSession(Session.CKF_SERIAL_SESSION);
            // A session without CKF_RW_SESSION and without a login is CKS_RO_PUBLIC_SESSION.
            Assert.Equal(SessionInfo.CKS_RO_PUBLIC_SESSION, session.Info.State);
            Assert.Equal(slot.SlotID, session.Info.SlotID);
            Assert.Equal(SessionInfo.CKF_SERIAL_SESSION, session.Info.Flags);

            Assert.Equal(0, session.Close());
            Assert.False(session.IsOpen);
            // A closed session's handle is gone, so Info throws CKR_SESSION_HANDLE_INVALID.
            Assert.Equal(CryptokiException.CKR_SESSION_HANDLE_INVALID, Assert.Throws<CryptokiException>(() => session.Info).ErrorCode);

            Session first = slot.Token.OpenSession(Session.CKF_SERIAL_SESSION);
            Session second = slot.Token.OpenSession(Session.CKF_SERIAL_SESSION | Session.CKF_RW_SESSION);
            Assert.Equal(SessionInfo.CKS_RW_PUBLIC_SESSION, second.Info.State);
            // CloseAllSessions ends both sessions on the slot, so the read-only one fails
            // afterwards as well.
            Assert.Equal(0, slot.CloseAllSessions());
            Assert.Throws<CryptokiException>(() => first.Info);
        }

        [Fact]
        public void LoginLogoutAndPins()
        {
            Session session = InitializedSlot().Token.OpenSession(Session.CKF_SERIAL_SESSION | Session.CKF_RW_SESSION);
            // A wrong PIN comes back as a return code, not an exception.
            Assert.Equal((int)CryptokiException.CKR_PIN_INCORRECT, session.Login(Session.CKU_SO, "4321"));
            Assert.Equal(0, session.Login(Session.CKU_SO, SoPin));
            // An SO login on a read/write session gives CKS_RW_SO_FUNCTIONS.
            Assert.Equal(SessionInfo.CKS_RW_SO_FUNCTIONS, session.Info.State);
            Assert.Equal(0, session.InitPIN(UserPin));
            Assert.Equal(0, session.Logout());
            Assert.False(session.IsLoggedIn);

            Assert.Equal((int)CryptokiException.CKR_PIN_INCORRECT, session.Login(Session.CKU_USER, "0000"));
            Assert.Equal(0, session.Login(Session.CKU_USER, UserPin));
            Assert.Equal(SessionInfo.CKS_RW_USER_FUNCTIONS, session.Info.State);
            // The PIN is changed to "8765", used as bytes, then changed back, so the final string
            // login with UserPin proves that both overloads took effect.
            Assert.Equal(0, session.SetPIN(UserPin, "8765"));
            Assert.Equal(0, session.Logout());
            Assert.Equal(0, session.Login(Session.CKU_USER, Encoding.UTF8.GetBytes("8765")));
            Assert.Equal(0, session.SetPIN(Encoding.UTF8.GetBytes("8765"), Encoding.UTF8.GetBytes(UserPin)));
            Assert.Equal(0, session.Logout());
            Assert.Equal(0, session.Login(Session.CKU_USER, UserPin));
            Assert.True(session.IsLoggedIn);
        }

        [Fact]
        public void CreateFindReadSetCopySizeAndDestroyObjects()
        {
            Session session = UserSession();
            // A CKO_DATA object comes back as Storage; its CKA_VALUE holds Data.
            Storage note = (Storage)session.Objects.Create(Template(ObjectAttribute.CKA_CLASS, CryptokiObject.CKO_DATA,
                ObjectAttribute.CKA_TOKEN, false, ObjectAttribute.CKA_LABEL, "note", ObjectAttribute.CKA_VALUE, Data));
            byte[] subject = { 0x30, 0x0B, 0x31, 0x09, 0x30, 0x07, 0x06, 0x03, 0x55, 0x04, 0x03, 0x0C, 0x00 };
            // The certificate is created from CKA_CLASS and CKA_CERTIFICATE_TYPE as an
            // X509Certificate; CKA_TOKEN true stores it in the token folder, which Dispose
            // removes.
            X509Certificate certificate = (X509Certificate)session.Objects.Create(Template(ObjectAttribute.CKA_CLASS, CryptokiObject.CKO_CERTIFICATE,
                ObjectAttribute.CKA_CERTIFICATE_TYPE, Certificate.CKC_X_509, ObjectAttribute.CKA_TOKEN, true, ObjectAttribute.CKA_LABEL, "cert",
                ObjectAttribute.CKA_SUBJECT, subject, ObjectAttribute.CKA_ISSUER, subject, ObjectAttribute.CKA_ID, new byte[] { 7 },
                ObjectAttribute.CKA_VALUE, new byte[] { 0x30, 0x00 }));

            Assert.Equal("note", note.Label);
            Assert.False(note.Token);
            // The Attributes indexer reads the value from the token.
            Assert.Equal(Data, note.Attributes[ObjectAttribute.CKA_VALUE].AttributeValue);
            Assert.Equal(subject, certificate.Subject);
            Assert.Equal(subject, certificate.Issuer);
            Assert.Equal(new byte[] { 7 }, certificate.ID);
            Assert.True(certificate.Token);
            // Asking a data object for an attribute it does not have throws
            // CKR_ATTRIBUTE_TYPE_INVALID.
            Assert.Equal(CryptokiException.CKR_ATTRIBUTE_TYPE_INVALID, Assert.Throws<CryptokiException>(() => note.Attributes[ObjectAttribute.CKA_MODULUS]).ErrorCode);

            // Find returns new wrappers, so handles are compared rather than instances.
            Assert.Equal(note.Handle, Assert.Single(session.Objects.Find(Template(ObjectAttribute.CKA_LABEL, "note"))).Handle);
            Assert.IsType<X509Certificate>(Assert.Single(session.Objects.Find(Template(ObjectAttribute.CKA_CLASS, CryptokiObject.CKO_CERTIFICATE))));
            // An empty template matches every object the session can see: here the note and the
            // certificate.
            Assert.Equal(2, session.Objects.Find(new CryptokiCollection()).Length);

            note.SetAttributeValue(Template(ObjectAttribute.CKA_LABEL, "renamed"));
            Assert.Equal("renamed", note.Label);
            // Copy gives a new handle with the label overridden and the other attributes,
            // CKA_VALUE included, carried over.
            Storage copy = (Storage)note.Copy(Template(ObjectAttribute.CKA_LABEL, "copy"));
            Assert.NotEqual(note.Handle, copy.Handle);
            Assert.Equal("copy", copy.Label);
            Assert.Equal(Data, copy.Attributes[ObjectAttribute.CKA_VALUE].AttributeValue);
            // SoftHSM2 gives CK_UNAVAILABLE_INFORMATION for an object's size.
            Assert.Equal(-1, copy.Size);

            session.Objects.Destroy(copy);
            Assert.Empty(session.Objects.Find(Template(ObjectAttribute.CKA_LABEL, "copy")));
            // A destroyed handle is invalid, so a second Destroy throws CKR_OBJECT_HANDLE_INVALID.
            Assert.Equal(CryptokiException.CKR_OBJECT_HANDLE_INVALID, Assert.Throws<CryptokiException>(() => session.Objects.Destroy(copy)).ErrorCode);
        }

        [Fact]
        public void AesKeyEncryptsAndDecryptsInOneAndManyParts()
        {
            Session session = UserSession();
            // CKA_WRAP false is read back by key.Wrap; the defaults from AesKey make Sensitive
            // false and Extractable true.
            SecretKey key = AesKey(session, 16, ObjectAttribute.CKA_ENCRYPT, true, ObjectAttribute.CKA_DECRYPT, true, ObjectAttribute.CKA_WRAP, false);
            Assert.True(key.Encrypt);
            Assert.True(key.Decrypt);
            Assert.False(key.Wrap);
            Assert.False(key.Sensitive);
            Assert.False(key.AlwaysSensitive);
            Assert.True(key.Extractable);
            Assert.False(key.NeverExtractable);
            Assert.Null(key.WrapTemplate);
            Assert.Equal(16, key.KeyValue.Length);
            Assert.Equal("AES", key.KeyTypeName);
            Assert.Equal("AES_KEY_GEN", key.KeyGenMechanismTypeName);
            // ToString gives the key type name, a colon and the label.
            Assert.Equal("AES: aes", key.ToString());

            // CBC with padding and an all-zero 16-byte IV.
            Mechanism cbc = new Mechanism(Mechanism.CKM_AES_CBC_PAD, new byte[16]);
            Assert.Equal(0, session.EncryptInit(cbc, key));
            byte[] cipherText = session.Encrypt(Data);
            // The 39 bytes are padded up to three 16-byte blocks: 48.
            Assert.Equal(48, cipherText.Length);
            Assert.Equal(0, session.EncryptInit(cbc, key));
            // Each Init starts a fresh operation: a single-part Encrypt ends the one before it.
            // The parts, split at byte 20, join to the same ciphertext.
            Assert.Equal(cipherText, Concat(session.EncryptUpdate(Data.Take(20).ToArray()), session.EncryptUpdate(Data.Skip(20).ToArray()), session.EncryptFinal()));

            Assert.Equal(0, session.DecryptInit(cbc, key));
            Assert.Equal(Data, session.Decrypt(cipherText));
            Assert.Equal(0, session.DecryptInit(cbc, key));
            // Split at the first block; the last block is returned by DecryptFinal or the Update
            // before it, depending on how the padding is held back.
            Assert.Equal(Data, Concat(session.DecryptUpdate(cipherText.Take(16).ToArray()), session.DecryptUpdate(cipherText.Skip(16).ToArray()), session.DecryptFinal()));

            Assert.Equal(0, session.DecryptInit(cbc, key));
            // 40 bytes is not a multiple of the 16-byte block, so decryption throws
            // CKR_ENCRYPTED_DATA_LEN_RANGE.
            Assert.Equal(CryptokiException.CKR_ENCRYPTED_DATA_LEN_RANGE, Assert.Throws<CryptokiException>(() => session.Decrypt(cipherText.Take(40).ToArray())).ErrorCode);
        }

        [Fact]
        public void RsaKeyPairSignsAndVerifies()
        {
            Session session = UserSession();
            // Public template: 1024-bit modulus and the exponent 65537 as the bytes 1, 0, 1. The
            // private key is sensitive.
            Key[] pair = session.GenerateKeyPair(Mechanism.RSA_PKCS_KEY_PAIR_GEN,
                Template(ObjectAttribute.CKA_TOKEN, false, ObjectAttribute.CKA_MODULUS_BITS, 1024, ObjectAttribute.CKA_PUBLIC_EXPONENT, new byte[] { 1, 0, 1 }, ObjectAttribute.CKA_VERIFY, true),
                Template(ObjectAttribute.CKA_TOKEN, false, ObjectAttribute.CKA_SIGN, true, ObjectAttribute.CKA_SENSITIVE, true));
            // pair[0] is the public key and pair[1] the private one.
            RSAPublicKey publicKey = Assert.IsType<RSAPublicKey>(pair[0]);
            RSAPrivateKey privateKey = Assert.IsType<RSAPrivateKey>(pair[1]);
            Assert.Equal(1024, publicKey.ModulusBit);
            Assert.Equal(publicKey.Modulus, privateKey.Modulus);
            Assert.Equal(new byte[] { 1, 0, 1 }, privateKey.PublicExponent);
            Assert.Equal(CryptokiObject.CKO_PRIVATE_KEY, privateKey.ObjectClass);
            Assert.True(privateKey.Sign);
            Assert.True(publicKey.Verify);
            Assert.Null(publicKey.WrapTemplate);
            Assert.Equal("RSA", publicKey.KeyTypeName);
            Assert.Equal("RSA_PKCS_KEY_PAIR_GEN", privateKey.KeyGenMechanismTypeName);
            // A sensitive private exponent cannot be read, so the getter throws
            // CKR_ATTRIBUTE_SENSITIVE.
            Assert.Equal(CryptokiException.CKR_ATTRIBUTE_SENSITIVE, Assert.Throws<CryptokiException>(() => privateKey.PrivateExponent).ErrorCode);

            Assert.Equal(0, session.SignInit(Mechanism.SHA256_RSA_PKCS, privateKey));
            byte[] signature = session.Sign(Data);
            // PKCS#1 v1.5 signatures are deterministic, so the two-part signature, split at byte
            // 10, must equal the single one.
            Assert.Equal(0, session.SignInit(Mechanism.SHA256_RSA_PKCS, privateKey));
            Assert.Equal(0, session.SignUpdate(Data.Take(10).ToArray()));
            Assert.Equal(0, session.SignUpdate(Data.Skip(10).ToArray()));
            Assert.Equal(signature, session.SignFinal());

            Assert.Equal(0, session.VerifyInit(Mechanism.SHA256_RSA_PKCS, publicKey));
            // Verify reports success as 0 and failure as a return code, as shown with the altered
            // signature below.
            Assert.Equal(0, session.Verify(Data, signature));
            Assert.Equal(0, session.VerifyInit(Mechanism.SHA256_RSA_PKCS, publicKey));
            Assert.Equal(0, session.VerifyUpdate(Data.Take(30).ToArray()));
            Assert.Equal(0, session.VerifyUpdate(Data.Skip(30).ToArray()));
            Assert.Equal(0, session.VerifyFinal(signature));

            // Flipping one bit of the signature must make verification fail.
            signature[5] ^= 1;
            Assert.Equal(0, session.VerifyInit(Mechanism.SHA256_RSA_PKCS, publicKey));
            Assert.Equal((int)CryptokiException.CKR_SIGNATURE_INVALID, session.Verify(Data, signature));
        }

        [Fact]
        public void EcKeyPairSignsAndVerifies()
        {
            // The DER encoding of the named curve prime256v1.
            byte[] curve = { 0x06, 0x08, 0x2A, 0x86, 0x48, 0xCE, 0x3D, 0x03, 0x01, 0x07 };
            Session session = UserSession();
            Key[] pair = session.GenerateKeyPair(Mechanism.EC_KEY_PAIR_GEN,
                Template(ObjectAttribute.CKA_TOKEN, false, ObjectAttribute.CKA_ECDSA_PARAMS, curve, ObjectAttribute.CKA_VERIFY, true),
                Template(ObjectAttribute.CKA_TOKEN, false, ObjectAttribute.CKA_SIGN, true, ObjectAttribute.CKA_SENSITIVE, false, ObjectAttribute.CKA_EXTRACTABLE, true));
            ECPublicKey publicKey = Assert.IsType<ECPublicKey>(pair[0]);
            ECPrivateKey privateKey = Assert.IsType<ECPrivateKey>(pair[1]);
            Assert.Equal(curve, publicKey.ECParameters);
            Assert.Equal(curve, privateKey.ECParameters);
            // The point is a DER OCTET STRING (0x04) of 65 bytes (0x41), holding an uncompressed
            // point (0x04).
            Assert.Equal(new byte[] { 0x04, 0x41, 0x04 }, publicKey.ECPoint.Take(3).ToArray());
            // SoftHSM2 gives the private value without its leading zero bytes.
            Assert.InRange(privateKey.KeyValue.Length, 1, 32);
            Assert.Equal("EC_KEY_PAIR_GEN", publicKey.KeyGenMechanismTypeName);

            // CKM_ECDSA signs a ready-made hash, so the data is hashed in .NET first; ECDSA
            // signatures are randomized, so only verification is checked.
            byte[] digest = SHA256.Create().ComputeHash(Data);
            Assert.Equal(0, session.SignInit(Mechanism.ECDSA, privateKey));
            byte[] signature = session.Sign(digest);
            Assert.Equal(0, session.VerifyInit(Mechanism.ECDSA, publicKey));
            Assert.Equal(0, session.Verify(digest, signature));
        }

        [Fact]
        public void DigestInOneAndManyPartsAndDigestKey()
        {
            Session session = UserSession();
            byte[] expected = SHA256.Create().ComputeHash(Data);
            // Both ways must match the SHA-256 of Data computed by .NET.
            Assert.Equal(0, session.DigestInit(Mechanism.SHA256));
            Assert.Equal(expected, session.Digest(Data));
            Assert.Equal(0, session.DigestInit(Mechanism.SHA256));
            Assert.Equal(0, session.DigestUpdate(Data.Take(7).ToArray()));
            Assert.Equal(0, session.DigestUpdate(Data.Skip(7).ToArray()));
            Assert.Equal(expected, session.DigestFinal());

            SecretKey key = AesKey(session, 32);
            Assert.Equal(0, session.DigestInit(Mechanism.SHA256));
            Assert.Equal(0, session.DigestUpdate(Data));
            // DigestKey feeds the key's value into the running digest, so the result is the hash
            // of Data followed by the 32 key bytes.
            session.DigestKey(key);
            Assert.Equal(SHA256.Create().ComputeHash(Concat(Data, key.KeyValue)), session.DigestFinal());
            // DigestFinal ends the operation, so a second call throws
            // CKR_OPERATION_NOT_INITIALIZED.
            Assert.Equal(CryptokiException.CKR_OPERATION_NOT_INITIALIZED, Assert.Throws<CryptokiException>(() => session.DigestFinal()).ErrorCode);
        }

        [Fact]
        public void WrapAndUnwrapAKey()
        {
            Session session = UserSession();
            // The wrapping key needs CKA_WRAP and CKA_UNWRAP; the key to be wrapped is extractable
            // by default from AesKey.
            SecretKey wrapping = AesKey(session, 16, ObjectAttribute.CKA_WRAP, true, ObjectAttribute.CKA_UNWRAP, true);
            SecretKey key = AesKey(session, 32);
            byte[] wrapped = session.WrapKey(Mechanism.AES_KEY_WRAP, wrapping, key);
            // AES key wrap adds 8 bytes to the key: 32 + 8 = 40.
            Assert.Equal(40, wrapped.Length);

            // The wrapped bytes carry only the key value, so the template supplies the class and
            // key type.
            SecretKey unwrapped = (SecretKey)session.UnwrapKey(Mechanism.AES_KEY_WRAP, wrapping, wrapped, Template(ObjectAttribute.CKA_CLASS, CryptokiObject.CKO_SECRET_KEY,
                ObjectAttribute.CKA_KEY_TYPE, Key.CKK_AES, ObjectAttribute.CKA_TOKEN, false, ObjectAttribute.CKA_SENSITIVE, false, ObjectAttribute.CKA_EXTRACTABLE, true));
            Assert.NotEqual(key.Handle, unwrapped.Handle);
            // Unwrapping makes a new object with the same value.
            Assert.Equal(key.KeyValue, unwrapped.KeyValue);
            Assert.True(wrapping.Unwrap);
        }

        [Fact]
        public void DerivedDiffieHellmanKeysAgree()
        {
            // The 1024-bit MODP group of RFC 2409, with generator 2.
            byte[] prime = Enumerable.Range(0, 128).Select(i => Byte.Parse((
                "FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DD" +
                "EF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7ED" +
                "EE386BFB5A899FA5AE9F24117C4B1FE649286651ECE65381FFFFFFFFFFFFFFFF").Substring(2 * i, 2), System.Globalization.NumberStyles.HexNumber)).ToArray();
            Session session = UserSession();
            // Both parties use the same prime and base 2, each in a pair of its own.
            Func<Key[]> generate = () => session.GenerateKeyPair(Mechanism.DH_PKCS_KEY_PAIR_GEN,
                Template(ObjectAttribute.CKA_TOKEN, false, ObjectAttribute.CKA_PRIME, prime, ObjectAttribute.CKA_BASE, new byte[] { 2 }),
                Template(ObjectAttribute.CKA_TOKEN, false, ObjectAttribute.CKA_DERIVE, true));
            Key[] alice = generate();
            Key[] bob = generate();
            X942DHPublicKey alicePublic = Assert.IsType<X942DHPublicKey>(alice[0]);
            Assert.Equal(prime, alicePublic.Prime);
            Assert.True(Assert.IsType<X942DHPrivateKey>(alice[1]).Derive);

            // The derive parameter is the other party's public value (its KeyValue); the result is
            // a readable 32-byte generic secret.
            Func<Key, Key, byte[]> derive = (privateKey, otherPublic) => ((SecretKey)session.DeriveKey(
                new Mechanism(Mechanism.CKM_DH_PKCS_DERIVE, ((X942DHPublicKey)otherPublic).KeyValue), privateKey,
                Template(ObjectAttribute.CKA_CLASS, CryptokiObject.CKO_SECRET_KEY, ObjectAttribute.CKA_KEY_TYPE, Key.CKK_GENERIC_SECRET,
                    ObjectAttribute.CKA_VALUE_LEN, 32, ObjectAttribute.CKA_TOKEN, false, ObjectAttribute.CKA_SENSITIVE, false,
                    ObjectAttribute.CKA_EXTRACTABLE, true))).KeyValue;
            byte[] secret = derive(alice[1], bob[0]);
            Assert.Equal(32, secret.Length);
            // Each private key combined with the other's public value gives the same secret.
            Assert.Equal(secret, derive(bob[1], alice[0]));
        }

        [Fact]
        public void RandomAndSeed()
        {
            Session session = UserSession();
            Assert.Equal(0, session.SeedRandom(Data));
            // Two draws of 32 bytes are expected to differ.
            byte[] random = session.GenerateRandom(32);
            Assert.Equal(32, random.Length);
            Assert.NotEqual(random, session.GenerateRandom(32));
        }

        [Fact]
        public void WaitForSlotEventWithoutBlockingHasNoEvent()
        {
            // 1 is the PKCS#11 CKF_DONT_BLOCK flag; with no slot event pending the call throws
            // CKR_NO_EVENT.
            Assert.Equal(CryptokiException.CKR_NO_EVENT, Assert.Throws<CryptokiException>(() => m_cryptoki.WaitForSlotEvent(1)).ErrorCode);
        }

        [Fact]
        public void GetFunctionStatusIsLegacy()
        {
            // C_GetFunctionStatus returns CKR_FUNCTION_NOT_PARALLEL in PKCS#11, whatever the
            // session.
            Assert.Equal((int)CryptokiException.CKR_FUNCTION_NOT_PARALLEL, UserSession().GetFunctionStatus());
        }

        [Fact]
        public void LicenceMessageOnAttachWithoutAValidKeyAndTheLibraryStillWorks()
        {
            TextWriter standardError = Console.Error;
            StringWriter messages = new StringWriter();
            // Standard error is captured because the licence message is written there; the finally
            // block puts the original writer back.
            Console.SetError(messages);
            try
            {
                // A null key prints a message, and the instance is detached at once.
                new Cryptoki(Module, "someone", null).Detach();
                Assert.NotEqual(String.Empty, messages.ToString());
                // Cleared so that the next check only sees what the second attach writes.
                messages.GetStringBuilder().Clear();
                Cryptoki cryptoki = new Cryptoki(Module, "someone", "MFRGGZDFMZTWQ2LKNNWG23TPOBYXE43UOV3HO6DZPIZDGNBVGY3TQ");
                Assert.NotEqual(String.Empty, messages.ToString());
                // Even with the message, the instance still lists its one slot.
                Assert.Equal(1, cryptoki.GetSlotList(false).Count);
                cryptoki.Detach();
            }
            finally
            {
                Console.SetError(standardError);
            }
        }
    }
}
