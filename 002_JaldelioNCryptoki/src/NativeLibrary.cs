/*
 * Binds a loaded PKCS#11 module's entry points and calls them. LoadFunctionList gets the module's
 * own table through C_GetFunctionList, while ResolveFunctions builds a table by looking up each
 * entry point by name. Each C_ wrapper reads its entry from the functionList field, makes a fresh
 * delegate of the matching signature, and passes its arguments straight through. The module's
 * return code comes back unchanged, 0 being CKR_OK; checking it is left to callers. Dispose closes
 * the module handle.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Jaldelio.NCryptoki;

/// <summary>
/// The calls into the loaded module: each C_ method turns its entry in the function table into the
/// delegate of the same signature and calls it.
/// </summary>
internal sealed partial class NativeLibrary
{
    /// <summary>
    /// Asks the module's C_GetFunctionList for its table and reads the table as it lies in memory.
    /// </summary>
    private void LoadFunctionList(out FunctionList list)
    {
        // Only C_GetFunctionList is looked up by name here; the other entry points come from the
        // table it returns.
        IntPtr table;
        int rc = Function<GetFunctionListCallback>(NativeLibraryLoader.GetProcedureAddress(this.libraryHandle, "C_GetFunctionList"))(out table);
        if (rc != 0)
        {
            // A nonzero code throws before the table pointer is read, since the pointer holds
            // nothing usable then.
            throw new CryptokiException(rc);
        }
        // The table is copied by layout, so FunctionList's fields must follow the module's table
        // in order and size.
        list = (FunctionList)NativeLibraryLoader.ReadStructure(table, typeof(FunctionList));
    }

    /// <summary>
    /// Fills the table with each entry point looked up by its own name, C_ and the field's name
    /// (C_InitPIN and C_SetPIN spell PIN in capitals).
    /// </summary>
    private void ResolveFunctions(out FunctionList list)
    {
        // Starts from an empty table, so any field that is not an IntPtr keeps its default value.
        list = new FunctionList();
        // Field order does not matter here, unlike in LoadFunctionList, because each entry is
        // found by its name.
        foreach (FieldInfo field in typeof(FunctionList).GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
        {
            if (field.FieldType == typeof(IntPtr))
            {
                // Replace touches every Pin in the name: InitPin becomes C_InitPIN and SetPin
                // becomes C_SetPIN, while GetInfo becomes C_GetInfo.
                field.SetValue(list, NativeLibraryLoader.GetProcedureAddress(this.libraryHandle, "C_" + field.Name.Replace("Pin", "PIN")));
            }
        }
    }

    /// <summary>
    /// Closes the module once, if it was opened; later calls do nothing.
    /// </summary>
    private void Dispose(bool disposing)
    {
        if (!this.disposed)
        {
            // The flag is set before the module is closed, so a second call does nothing, even
            // when CloseLibrary threw the first time.
            this.disposed = true;
            if (this.libraryHandle != IntPtr.Zero)
                NativeLibraryLoader.CloseLibrary(this.libraryHandle);
            this.libraryHandle = IntPtr.Zero;
        }
    }

    internal void FreeLibrary()
    {
        this.Dispose();
    }

    /// <summary>
    /// T must be the delegate type whose signature matches the entry; a mismatch makes the module
    /// misread its arguments.
    /// </summary>
    private static T Function<T>(IntPtr address) where T : class
    {
        // The cast goes through object because T is only constrained to class; a zero address
        // makes GetDelegateForFunctionPointer throw ArgumentNullException.
        return (T)(object)Marshal.GetDelegateForFunctionPointer(address, typeof(T));
    }

    internal int C_Initialize(InitializeArgs args)
    {
        return Function<InitializeCallback>(this.functionList.Initialize)(args);
    }

    /// <summary>
    /// PKCS#11 requires reserved to be a null pointer.
    /// </summary>
    internal int C_Finalize(IntPtr reserved)
    {
        return Function<FinalizeCallback>(this.functionList.Finalize)(reserved);
    }

    internal int C_GetInfo(ref RawInfo info)
    {
        return Function<GetLibraryInfoCallback>(this.functionList.GetInfo)(ref info);
    }

    /// <summary>
    /// With slotList null, the module only sets count to the number of slots; a second call with an
    /// array of that size fills it. tokenPresent true limits the list to slots that hold a token.
    /// </summary>
    internal int C_GetSlotList(bool tokenPresent, int[] slotList, ref int count)
    {
        return Function<GetSlotListCallback>(this.functionList.GetSlotList)(tokenPresent, slotList, ref count);
    }

    internal int C_GetSlotInfo(int slotID, ref RawSlotInfo info)
    {
        return Function<GetSlotInfoCallback>(this.functionList.GetSlotInfo)(slotID, ref info);
    }

    /// <summary>
    /// The token's text fields are blank-padded rather than null-terminated, which is why Program
    /// trims the label.
    /// </summary>
    internal int C_GetTokenInfo(int slotID, ref RawTokenInfo info)
    {
        return Function<GetTokenInfoCallback>(this.functionList.GetTokenInfo)(slotID, ref info);
    }

    internal int C_GetMechanismList(int slotID, int[] mechanismList, ref int count)
    {
        return Function<GetMechanismListCallback>(this.functionList.GetMechanismList)(slotID, mechanismList, ref count);
    }

    internal int C_GetMechanismInfo(int slotID, int type, ref RawMechanismInfo info)
    {
        return Function<GetMechanismInfoCallback>(this.functionList.GetMechanismInfo)(slotID, type, ref info);
    }

    /// <summary>
    /// pinLen is passed separately because the PIN bytes carry no terminator; PKCS#11 expects label
    /// as 32 blank-padded bytes.
    /// </summary>
    internal int C_InitToken(int slotID, byte[] pin, int pinLen, byte[] label)
    {
        return Function<InitTokenCallback>(this.functionList.InitToken)(slotID, pin, pinLen, label);
    }

    internal int C_InitPIN(int session, byte[] pin, int pinLen)
    {
        return Function<InitPINCallback>(this.functionList.InitPin)(session, pin, pinLen);
    }

    internal int C_SetPIN(int session, byte[] oldPin, int oldLen, byte[] newPin, int newLen)
    {
        return Function<SetPINCallback>(this.functionList.SetPin)(session, oldPin, oldLen, newPin, newLen);
    }

    /// <summary>
    /// PKCS#11 accepts only flags that include CKF_SERIAL_SESSION; session receives the new handle.
    /// </summary>
    internal int C_OpenSession(int slotID, int flags, IntPtr application, IntPtr notify, ref int session)
    {
        return Function<OpenSessionCallback>(this.functionList.OpenSession)(slotID, flags, application, notify, ref session);
    }

    internal int C_CloseSession(int session)
    {
        return Function<CloseSessionCallback>(this.functionList.CloseSession)(session);
    }

    internal int C_CloseAllSessions(int slotID)
    {
        return Function<CloseAllSessionsCallback>(this.functionList.CloseAllSessions)(slotID);
    }

    internal int C_GetSessionInfo(int session, ref RawSessionInfo info)
    {
        return Function<GetSessionInfoCallback>(this.functionList.GetSessionInfo)(session, ref info);
    }

    internal int C_GetOperationState(int session, byte[] state, ref int stateLen)
    {
        return Function<GetOperationStateCallback>(this.functionList.GetOperationState)(session, state, ref stateLen);
    }

    internal int C_SetOperationState(int session, byte[] state, int stateLen, int encryptionKey, int authenticationKey)
    {
        return Function<SetOperationStateCallback>(this.functionList.SetOperationState)(session, state, stateLen, encryptionKey, authenticationKey);
    }

    /// <summary>
    /// userType picks the role, CKU_USER in Program; a wrong PIN comes back as a nonzero code, not
    /// an exception.
    /// </summary>
    internal int C_Login(int session, int userType, byte[] pin, int pinLen)
    {
        return Function<LoginCallback>(this.functionList.Login)(session, userType, pin, pinLen);
    }

    internal int C_Logout(int session)
    {
        return Function<LogoutCallback>(this.functionList.Logout)(session);
    }

    /// <summary>
    /// count is the number of entries in template; the module returns the new object's handle in
    /// hObject.
    /// </summary>
    internal int C_CreateObject(int session, AttributeTemplate[] template, int count, ref int hObject)
    {
        return Function<CreateObjectCallback>(this.functionList.CreateObject)(session, template, count, ref hObject);
    }

    /// <summary>
    /// The copy takes template's attributes in place of the original's; its handle comes back in
    /// hCopy.
    /// </summary>
    internal int C_CopyObject(int session, int hObject, AttributeTemplate[] template, int count, ref int hCopy)
    {
        return Function<CopyObjectCallback>(this.functionList.CopyObject)(session, hObject, template, count, ref hCopy);
    }

    internal int C_DestroyObject(int session, int hObject)
    {
        return Function<DestroyObjectCallback>(this.functionList.DestroyObject)(session, hObject);
    }

    internal int C_GetObjectSize(int session, int hObject, ref int size)
    {
        return Function<GetObjectSizeCallback>(this.functionList.GetObjectSize)(session, hObject, ref size);
    }

    /// <summary>
    /// Under PKCS#11, an entry with a null value pointer gets only its length filled in, so a first
    /// call can size the buffers for a second.
    /// </summary>
    internal int C_GetAttributeValue(int session, int hObject, AttributeTemplate[] template, int count)
    {
        return Function<GetAttributeValueCallback>(this.functionList.GetAttributeValue)(session, hObject, template, count);
    }

    internal int C_SetAttributeValue(int session, int hObject, AttributeTemplate[] template, int count)
    {
        return Function<SetAttributeValueCallback>(this.functionList.SetAttributeValue)(session, hObject, template, count);
    }

    /// <summary>
    /// Starts a search that C_FindObjects continues and C_FindObjectsFinal must close; a session
    /// can have only one search open at a time.
    /// </summary>
    internal int C_FindObjectsInit(int session, AttributeTemplate[] template, int count)
    {
        return Function<FindObjectsInitCallback>(this.functionList.FindObjectsInit)(session, template, count);
    }

    /// <summary>
    /// Writes at most maxCount handles into objects and the number written into count; a count of 0
    /// means the search is exhausted.
    /// </summary>
    internal int C_FindObjects(int session, int[] objects, int maxCount, ref int count)
    {
        return Function<FindObjectsCallback>(this.functionList.FindObjects)(session, objects, maxCount, ref count);
    }

    internal int C_FindObjectsFinal(int session)
    {
        return Function<FindObjectsFinalCallback>(this.functionList.FindObjectsFinal)(session);
    }

    /// <summary>
    /// ref passes a pointer to the RawMechanism, as CK_MECHANISM_PTR requires; key is the handle of
    /// the key to use.
    /// </summary>
    internal int C_EncryptInit(int session, ref RawMechanism mechanism, int key)
    {
        return Function<EncryptInitCallback>(this.functionList.EncryptInit)(session, ref mechanism, key);
    }

    /// <summary>
    /// For single-part encryption, a null encrypted only sets encryptedLen to the size needed; a
    /// successful full call ends the operation.
    /// </summary>
    internal int C_Encrypt(int session, byte[] data, int dataLen, byte[] encrypted, ref int encryptedLen)
    {
        return Function<EncryptCallback>(this.functionList.Encrypt)(session, data, dataLen, encrypted, ref encryptedLen);
    }

    /// <summary>
    /// Encrypts one chunk at a time; the output can be shorter than the input while bytes wait for
    /// a full block.
    /// </summary>
    internal int C_EncryptUpdate(int session, byte[] part, int partLen, byte[] encrypted, ref int encryptedLen)
    {
        return Function<EncryptUpdateCallback>(this.functionList.EncryptUpdate)(session, part, partLen, encrypted, ref encryptedLen);
    }

    /// <summary>
    /// Flushes what the updates held back, such as the last padded block under CKM_AES_CBC_PAD, and
    /// ends the operation.
    /// </summary>
    internal int C_EncryptFinal(int session, byte[] encrypted, ref int encryptedLen)
    {
        return Function<EncryptFinalCallback>(this.functionList.EncryptFinal)(session, encrypted, ref encryptedLen);
    }

    /// <summary>
    /// Set up like encryption; Program reuses one Mechanism so that both sides see the same IV.
    /// </summary>
    internal int C_DecryptInit(int session, ref RawMechanism mechanism, int key)
    {
        return Function<DecryptInitCallback>(this.functionList.DecryptInit)(session, ref mechanism, key);
    }

    /// <summary>
    /// With data null, dataLen receives the size needed; under padded mechanisms it can exceed the
    /// plain text actually returned.
    /// </summary>
    internal int C_Decrypt(int session, byte[] encrypted, int encryptedLen, byte[] data, ref int dataLen)
    {
        return Function<DecryptCallback>(this.functionList.Decrypt)(session, encrypted, encryptedLen, data, ref dataLen);
    }

    internal int C_DecryptUpdate(int session, byte[] encrypted, int encryptedLen, byte[] part, ref int partLen)
    {
        return Function<DecryptUpdateCallback>(this.functionList.DecryptUpdate)(session, encrypted, encryptedLen, part, ref partLen);
    }

    internal int C_DecryptFinal(int session, byte[] part, ref int partLen)
    {
        return Function<DecryptFinalCallback>(this.functionList.DecryptFinal)(session, part, ref partLen);
    }

    internal int C_DigestInit(int session, ref RawMechanism mechanism)
    {
        return Function<DigestInitCallback>(this.functionList.DigestInit)(session, ref mechanism);
    }

    internal int C_Digest(int session, byte[] data, int dataLen, byte[] digest, ref int digestLen)
    {
        return Function<DigestCallback>(this.functionList.Digest)(session, data, dataLen, digest, ref digestLen);
    }

    internal int C_DigestUpdate(int session, byte[] part, int partLen)
    {
        return Function<DigestUpdateCallback>(this.functionList.DigestUpdate)(session, part, partLen);
    }

    /// <summary>
    /// Feeds a secret key's value into the running digest by its handle, so the key bytes stay on
    /// the token.
    /// </summary>
    internal int C_DigestKey(int session, int key)
    {
        return Function<DigestKeyCallback>(this.functionList.DigestKey)(session, key);
    }

    /// <summary>
    /// Uses the same null-buffer sizing as C_Digest and ends the digest operation once the digest
    /// is returned.
    /// </summary>
    internal int C_DigestFinal(int session, byte[] digest, ref int digestLen)
    {
        return Function<DigestFinalCallback>(this.functionList.DigestFinal)(session, digest, ref digestLen);
    }

    /// <summary>
    /// Records the mechanism and key for the C_Sign or C_SignUpdate calls that follow.
    /// </summary>
    internal int C_SignInit(int session, ref RawMechanism mechanism, int key)
    {
        return Function<SignInitCallback>(this.functionList.SignInit)(session, ref mechanism, key);
    }

    internal int C_Sign(int session, byte[] data, int dataLen, byte[] signature, ref int signatureLen)
    {
        return Function<SignCallback>(this.functionList.Sign)(session, data, dataLen, signature, ref signatureLen);
    }

    internal int C_SignUpdate(int session, byte[] part, int partLen)
    {
        return Function<SignUpdateCallback>(this.functionList.SignUpdate)(session, part, partLen);
    }

    internal int C_SignFinal(int session, byte[] signature, ref int signatureLen)
    {
        return Function<SignFinalCallback>(this.functionList.SignFinal)(session, signature, ref signatureLen);
    }

    internal int C_SignRecoverInit(int session, ref RawMechanism mechanism, int key)
    {
        return Function<SignRecoverInitCallback>(this.functionList.SignRecoverInit)(session, ref mechanism, key);
    }

    internal int C_SignRecover(int session, byte[] data, int dataLen, byte[] signature, ref int signatureLen)
    {
        return Function<SignRecoverCallback>(this.functionList.SignRecover)(session, data, dataLen, signature, ref signatureLen);
    }

    internal int C_VerifyInit(int session, ref RawMechanism mechanism, int key)
    {
        return Function<VerifyInitCallback>(this.functionList.VerifyInit)(session, ref mechanism, key);
    }

    /// <summary>
    /// signatureLen is passed by value because the module only reads the signature; a mismatch
    /// comes back as a nonzero code.
    /// </summary>
    internal int C_Verify(int session, byte[] data, int dataLen, byte[] signature, int signatureLen)
    {
        return Function<VerifyCallback>(this.functionList.Verify)(session, data, dataLen, signature, signatureLen);
    }

    internal int C_VerifyUpdate(int session, byte[] part, int partLen)
    {
        return Function<VerifyUpdateCallback>(this.functionList.VerifyUpdate)(session, part, partLen);
    }

    internal int C_VerifyFinal(int session, byte[] signature, int signatureLen)
    {
        return Function<VerifyFinalCallback>(this.functionList.VerifyFinal)(session, signature, signatureLen);
    }

    internal int C_VerifyRecoverInit(int session, ref RawMechanism mechanism, int key)
    {
        return Function<VerifyRecoverInitCallback>(this.functionList.VerifyRecoverInit)(session, ref mechanism, key);
    }

    internal int C_VerifyRecover(int session, byte[] signature, int signatureLen, byte[] data, ref int dataLen)
    {
        return Function<VerifyRecoverCallback>(this.functionList.VerifyRecover)(session, signature, signatureLen, data, ref dataLen);
    }

    /// <summary>
    /// The dual-function updates run two started operations over one chunk; each must first have
    /// been set up with its own Init call.
    /// </summary>
    internal int C_DigestEncryptUpdate(int session, byte[] part, int partLen, byte[] encrypted, ref int encryptedLen)
    {
        return Function<DigestEncryptUpdateCallback>(this.functionList.DigestEncryptUpdate)(session, part, partLen, encrypted, ref encryptedLen);
    }

    internal int C_DecryptDigestUpdate(int session, byte[] encrypted, int encryptedLen, byte[] part, ref int partLen)
    {
        return Function<DecryptDigestUpdateCallback>(this.functionList.DecryptDigestUpdate)(session, encrypted, encryptedLen, part, ref partLen);
    }

    internal int C_SignEncryptUpdate(int session, byte[] part, int partLen, byte[] encrypted, ref int encryptedLen)
    {
        return Function<SignEncryptUpdateCallback>(this.functionList.SignEncryptUpdate)(session, part, partLen, encrypted, ref encryptedLen);
    }

    internal int C_DecryptVerifyUpdate(int session, byte[] encrypted, int encryptedLen, byte[] part, ref int partLen)
    {
        return Function<DecryptVerifyUpdateCallback>(this.functionList.DecryptVerifyUpdate)(session, encrypted, encryptedLen, part, ref partLen);
    }

    /// <summary>
    /// Creates one key from the mechanism and template, as Program does with AES_KEY_GEN; key
    /// receives its handle.
    /// </summary>
    internal int C_GenerateKey(int session, ref RawMechanism mechanism, AttributeTemplate[] template, int count, ref int key)
    {
        return Function<GenerateKeyCallback>(this.functionList.GenerateKey)(session, ref mechanism, template, count, ref key);
    }

    internal int C_GenerateKeyPair(int session, ref RawMechanism mechanism, AttributeTemplate[] publicTemplate, int publicCount, AttributeTemplate[] privateTemplate, int privateCount, ref int publicKey, ref int privateKey)
    {
        return Function<GenerateKeyPairCallback>(this.functionList.GenerateKeyPair)(session, ref mechanism, publicTemplate, publicCount, privateTemplate, privateCount, ref publicKey, ref privateKey);
    }

    internal int C_WrapKey(int session, ref RawMechanism mechanism, int wrappingKey, int key, byte[] wrapped, ref int wrappedLen)
    {
        return Function<WrapKeyCallback>(this.functionList.WrapKey)(session, ref mechanism, wrappingKey, key, wrapped, ref wrappedLen);
    }

    /// <summary>
    /// The unwrapped key gets its attributes from template, since the wrapped bytes carry only the
    /// key value.
    /// </summary>
    internal int C_UnwrapKey(int session, ref RawMechanism mechanism, int unwrappingKey, byte[] wrapped, int wrappedLen, AttributeTemplate[] template, int count, ref int key)
    {
        return Function<UnwrapKeyCallback>(this.functionList.UnwrapKey)(session, ref mechanism, unwrappingKey, wrapped, wrappedLen, template, count, ref key);
    }

    internal int C_DeriveKey(int session, ref RawMechanism mechanism, int baseKey, AttributeTemplate[] template, int count, ref int key)
    {
        return Function<DeriveKeyCallback>(this.functionList.DeriveKey)(session, ref mechanism, baseKey, template, count, ref key);
    }

    internal int C_SeedRandom(int session, byte[] seed, int seedLen)
    {
        return Function<SeedRandomCallback>(this.functionList.SeedRandom)(session, seed, seedLen);
    }

    /// <summary>
    /// Fills random with randomLen bytes from the token; Program uses this for its 16-byte IV.
    /// </summary>
    internal int C_GenerateRandom(int session, byte[] random, int randomLen)
    {
        return Function<GenerateRandomCallback>(this.functionList.GenerateRandom)(session, random, randomLen);
    }

    internal int C_GetFunctionStatus(int session)
    {
        return Function<GetFunctionStatusCallback>(this.functionList.GetFunctionStatus)(session);
    }

    internal int C_CancelFunction(int session)
    {
        return Function<CancelFunctionCallback>(this.functionList.CancelFunction)(session);
    }

    /// <summary>
    /// flags may hold CKF_DONT_BLOCK; without it the call waits for a slot event, and slot receives
    /// the slot that changed.
    /// </summary>
    internal int C_WaitForSlotEvent(int flags, ref int slot, IntPtr reserved)
    {
        return Function<WaitForSlotEventCallback>(this.functionList.WaitForSlotEvent)(flags, ref slot, reserved);
    }
}
