/*
 * Bridges managed code to a native Cryptoki (PKCS#11) module. NativeLibrary loads the module
 * through NativeLibraryLoader, which uses dlopen/dlsym/dlclose on Unix and macOS and kernel32
 * LoadLibrary/GetProcAddress/FreeLibrary elsewhere, then keeps the handle and a FunctionList whose
 * pointer fields mirror the module's function table. The Cdecl delegate types give managed
 * signatures for calling those pointers, and InitializeArgs is the argument block for
 * initialization. NativeLibraryLoader also allocates zero-filled unmanaged memory and copies bytes
 * and structures in and out of it. DecodeTables turns base-32 text into bytes, and ByteScrambler
 * rewrites a byte array in place under a seed.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using Jaldelio.NCryptoki;

/// <summary>
/// Holds the lookup table and routine that turn base-32 characters into packed bytes.
/// </summary>
internal sealed class DecodeTables
{
	/// <summary>
	/// Indexed by a character's code minus '0'; an entry of 255 marks a character that Decode
	/// rejects, and any other entry is that character's five-bit value.
	/// </summary>
	private static readonly int[] decodeMap = new int[]
	{
		255, 255, 26, 27, 28, 29, 30, 31, 255, 255, 
		255, 255, 255, 255, 255, 255, 255, 0, 1, 2, 
		3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 
		13, 14, 15, 16, 17, 18, 19, 20, 21, 22, 
		23, 24, 25, 255, 255, 255, 255, 255, 255, 0, 
		1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 
		11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 
		21, 22, 23, 24, 25, 255, 255, 255, 255, 255
	};

	/// <summary>
	/// Decodes length characters of base-32 text from offset on, five bits a character, into bytes;
	/// a character that is not base-32 throws FormatException.
	/// </summary>
	internal static byte[] Decode(string text, int offset, int length)
	{
		// Trailing bits that do not fill a whole byte are dropped: 8 characters give 40 bits and 5
		// bytes, while 5 characters give 25 bits, so 5*5/8 = 3 bytes and one bit is lost.
		byte[] result = new byte[length * 5 / 8];
		int buffer = 0;
		int bits = 0;
		int pos = 0;
		for (int i = offset; i < offset + length; i++)
		{
			int value = decodeMap[text[i] - '0'];
			if (value == 255)
			{
				throw new FormatException();
			}
			// At most 7 unread bits remain before the shift, and adding 5 gives at most 12, so
			// masking with 0xFFF keeps every pending bit and discards bits already emitted.
			buffer = (buffer << 5 | value) & 0xFFF;
			bits += 5;
			// For example, after values v0 and v1 the buffer holds 10 bits; bits drops to 2 and
			// the byte written is buffer >> 2, the top eight of those ten bits, leaving two bits
			// for the next character.
			if (bits >= 8)
			{
				bits -= 8;
				result[pos++] = (byte)(buffer >> bits);
			}
		}
		return result;
	}
}
internal sealed partial class NativeLibrary : IDisposable
{
    /// <summary>
    /// Set by the disposal path so that repeated Dispose calls, or the finalizer after an explicit
    /// Dispose, can recognise prior cleanup.
    /// </summary>
    private bool disposed;

    /// <summary>
    /// Filled by the constructors, either through LoadFunctionList or ResolveFunctions.
    /// </summary>
    private FunctionList functionList;

    /// <summary>
    /// Zero until the constructor loads the module; LoadLibraryChecked throws rather than returning
    /// zero, so a constructed instance holds a non-zero handle.
    /// </summary>
    private IntPtr libraryHandle = IntPtr.Zero;

    /// <summary>
    /// The module is loaded before the function table is filled, because both filling routines work
    /// against the handle stored in libraryHandle.
    /// </summary>
    internal NativeLibrary(string library)
    {
        if (library == null)
        {
            throw new ArgumentNullException("library");
        }
        this.libraryHandle = NativeLibraryLoader.LoadLibraryChecked(library);
        LoadFunctionList(out this.functionList);
    }

    /// <summary>
    /// When load is true this behaves like the single-argument constructor; when false the table is
    /// filled by ResolveFunctions instead of LoadFunctionList.
    /// </summary>
    internal NativeLibrary(string library, bool load)
    {
        if (library == null)
        {
            throw new ArgumentNullException("library");
        }
        this.libraryHandle = NativeLibraryLoader.LoadLibraryChecked(library);
        if (load)
        {
            LoadFunctionList(out this.functionList);
            return;
        }
        ResolveFunctions(out this.functionList);
    }

    /// <summary>
    /// Cleanup is done in Dispose(true), and suppressing finalization afterwards keeps the
    /// finalizer from running a second cleanup pass.
    /// </summary>
    public void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Runs only if Dispose was not called; passing false lets the cleanup skip touching other
    /// managed objects that may already be finalized.
    /// </summary>
    ~NativeLibrary()
	{
        this.Dispose(false);
	}

    /// <summary>
    /// Every delegate type here is marked Cdecl so a delegate built over a native pointer calls
    /// with the C convention. InitializeArgs is a class with sequential layout, so passing it by
    /// value marshals a pointer to its fields.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int InitializeCallback(InitializeArgs args);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int FinalizeCallback(IntPtr reserved);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int GetLibraryInfoCallback(ref RawInfo info);

    /// <summary>
    /// Under the Cryptoki convention the caller may pass a null slotList to learn the count, then
    /// allocate and call again; count is read as the buffer capacity and written back with the
    /// number of entries.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int GetSlotListCallback(bool tokenPresent, int[] slotList, ref int count);

    /// <summary>
    /// Hands back, through the out parameter, a pointer to the native function table whose layout
    /// FunctionList mirrors.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int GetFunctionListCallback(out IntPtr functionList);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int GetSlotInfoCallback(int slotID, ref RawSlotInfo info);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int GetTokenInfoCallback(int slotID, ref RawTokenInfo info);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int GetMechanismListCallback(int slotID, int[] mechanismList, ref int count);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int GetMechanismInfoCallback(int slotID, int type, ref RawMechanismInfo info);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int SeedRandomCallback(int session, byte[] seed, int seedLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int SetPINCallback(int session, byte[] oldPin, int oldLen, byte[] newPin, int newLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int InitTokenCallback(int slotID, byte[] pin, int pinLen, byte[] label);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int CloseSessionCallback(int session);

    /// <summary>
    /// application and notify are passed as raw pointers; IntPtr.Zero passes no application data
    /// and no notification callback.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int OpenSessionCallback(int slotID, int flags, IntPtr application, IntPtr notify, ref int session);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int GetSessionInfoCallback(int session, ref RawSessionInfo info);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int GetOperationStateCallback(int session, byte[] state, ref int stateLen);

    /// <summary>
    /// The native side reads count entries from template, so count must not exceed the array
    /// length; the new object's handle comes back through hObject.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int CreateObjectCallback(int session, AttributeTemplate[] template, int count, ref int hObject);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FindObjectsFinalCallback(int session);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int LoginCallback(int session, int userType, byte[] pin, int pinLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int GetFunctionStatusCallback(int session);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int SetOperationStateCallback(int session, byte[] state, int stateLen, int encryptionKey, int authenticationKey);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int DestroyObjectCallback(int session, int hObject);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int CopyObjectCallback(int session, int hObject, AttributeTemplate[] template, int count, ref int hCopy);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FindObjectsInitCallback(int session, AttributeTemplate[] template, int count);

    /// <summary>
    /// maxCount bounds how many handles the module may write into objects, so it must not exceed
    /// the array length; count returns how many were written, and zero means the search has no more
    /// results.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FindObjectsCallback(int session, int[] objects, int maxCount, ref int count);

    /// <summary>
    /// In and Out make the marshaller copy the array back after the call, so values and lengths the
    /// module writes into each AttributeTemplate reach the managed array.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int GetAttributeValueCallback(int session, int hObject, [In] [Out] AttributeTemplate[] template, int count);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int SetAttributeValueCallback(int session, int hObject, AttributeTemplate[] template, int count);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int GetObjectSizeCallback(int session, int hObject, ref int size);

    /// <summary>
    /// As with the other output-buffer callbacks, digestLen goes in as the buffer size and comes
    /// back as the length written; under the Cryptoki convention a null buffer asks only for the
    /// required length.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int DigestCallback(int session, byte[] data, int dataLen, byte[] digest, ref int digestLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int EncryptFinalCallback(int session, byte[] encrypted, ref int encryptedLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int LogoutCallback(int session);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int EncryptInitCallback(int session, ref RawMechanism mechanism, int key);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int EncryptUpdateCallback(int session, byte[] part, int partLen, byte[] encrypted, ref int encryptedLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int DecryptCallback(int session, byte[] encrypted, int encryptedLen, byte[] data, ref int dataLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int DecryptInitCallback(int session, ref RawMechanism mechanism, int key);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int DecryptFinalCallback(int session, byte[] part, ref int partLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int InitPINCallback(int session, byte[] pin, int pinLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int DigestKeyCallback(int session, int key);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int EncryptCallback(int session, byte[] data, int dataLen, byte[] encrypted, ref int encryptedLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int DigestInitCallback(int session, ref RawMechanism mechanism);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int DigestFinalCallback(int session, byte[] digest, ref int digestLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int SignCallback(int session, byte[] data, int dataLen, byte[] signature, ref int signatureLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int SignInitCallback(int session, ref RawMechanism mechanism, int key);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int VerifyRecoverCallback(int session, byte[] signature, int signatureLen, byte[] data, ref int dataLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int VerifyInitCallback(int session, ref RawMechanism mechanism, int key);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int SignFinalCallback(int session, byte[] signature, ref int signatureLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int SignRecoverInitCallback(int session, ref RawMechanism mechanism, int key);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int SignRecoverCallback(int session, byte[] data, int dataLen, byte[] signature, ref int signatureLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int GenerateRandomCallback(int session, byte[] random, int randomLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int DigestEncryptUpdateCallback(int session, byte[] part, int partLen, byte[] encrypted, ref int encryptedLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int SignEncryptUpdateCallback(int session, byte[] part, int partLen, byte[] encrypted, ref int encryptedLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int DecryptVerifyUpdateCallback(int session, byte[] encrypted, int encryptedLen, byte[] part, ref int partLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int VerifyRecoverInitCallback(int session, ref RawMechanism mechanism, int key);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int SignUpdateCallback(int session, byte[] part, int partLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int VerifyCallback(int session, byte[] data, int dataLen, byte[] signature, int signatureLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int VerifyUpdateCallback(int session, byte[] part, int partLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int WrapKeyCallback(int session, ref RawMechanism mechanism, int wrappingKey, int key, byte[] wrapped, ref int wrappedLen);

    /// <summary>
    /// Takes separate templates and counts for the public and private halves, and returns both new
    /// key handles through the two ref parameters.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int GenerateKeyPairCallback(int session, ref RawMechanism mechanism, AttributeTemplate[] publicTemplate, int publicCount, AttributeTemplate[] privateTemplate, int privateCount, ref int publicKey, ref int privateKey);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int DeriveKeyCallback(int session, ref RawMechanism mechanism, int baseKey, AttributeTemplate[] template, int count, ref int key);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int UnwrapKeyCallback(int session, ref RawMechanism mechanism, int unwrappingKey, byte[] wrapped, int wrappedLen, AttributeTemplate[] template, int count, ref int key);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int DecryptUpdateCallback(int session, byte[] encrypted, int encryptedLen, byte[] part, ref int partLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int DecryptDigestUpdateCallback(int session, byte[] encrypted, int encryptedLen, byte[] part, ref int partLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int GenerateKeyCallback(int session, ref RawMechanism mechanism, AttributeTemplate[] template, int count, ref int key);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int DigestUpdateCallback(int session, byte[] part, int partLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int CancelFunctionCallback(int session);

    /// <summary>
    /// The chosen slot comes back through slot; the flags value is passed to the module unchanged.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int WaitForSlotEventCallback(int flags, ref int slot, IntPtr reserved);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int CloseAllSessionsCallback(int slotID);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int VerifyFinalCallback(int session, byte[] signature, int signatureLen);
}
/// <summary>
/// The private constructor keeps code outside the class from creating instances.
/// </summary>
internal sealed class NativeUtility
{
	private NativeUtility()
	{
	}
}

/// <summary>
/// Pack=1 with sequential layout makes field order define the offsets, so the fields must stay in
/// the exact order of the native function table; inserting, removing or reordering one shifts every
/// later pointer onto the wrong function.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode, Pack=1)]
internal sealed class FunctionList
{
	/// <summary>
	/// The table starts with the version structure, so the function pointers begin right after
	/// RawVersion's marshalled size.
	/// </summary>
	internal RawVersion Version;

	internal IntPtr Initialize;

	internal IntPtr Finalize;

	internal IntPtr GetInfo;

	internal IntPtr GetFunctionList;

	internal IntPtr GetSlotList;

	internal IntPtr GetSlotInfo;

	internal IntPtr GetTokenInfo;

	internal IntPtr GetMechanismList;

	internal IntPtr GetMechanismInfo;

	internal IntPtr InitToken;

	internal IntPtr InitPin;

	internal IntPtr SetPin;

	internal IntPtr OpenSession;

	internal IntPtr CloseSession;

	internal IntPtr CloseAllSessions;

	internal IntPtr GetSessionInfo;

	internal IntPtr GetOperationState;

	internal IntPtr SetOperationState;

	internal IntPtr Login;

	internal IntPtr Logout;

	internal IntPtr CreateObject;

	internal IntPtr CopyObject;

	internal IntPtr DestroyObject;

	internal IntPtr GetObjectSize;

	internal IntPtr GetAttributeValue;

	internal IntPtr SetAttributeValue;

	internal IntPtr FindObjectsInit;

	internal IntPtr FindObjects;

	internal IntPtr FindObjectsFinal;

	internal IntPtr EncryptInit;

	internal IntPtr Encrypt;

	internal IntPtr EncryptUpdate;

	internal IntPtr EncryptFinal;

	internal IntPtr DecryptInit;

	internal IntPtr Decrypt;

	internal IntPtr DecryptUpdate;

	internal IntPtr DecryptFinal;

	internal IntPtr DigestInit;

	internal IntPtr Digest;

	internal IntPtr DigestUpdate;

	internal IntPtr DigestKey;

	internal IntPtr DigestFinal;

	internal IntPtr SignInit;

	internal IntPtr Sign;

	internal IntPtr SignUpdate;

	internal IntPtr SignFinal;

	internal IntPtr SignRecoverInit;

	internal IntPtr SignRecover;

	internal IntPtr VerifyInit;

	internal IntPtr Verify;

	internal IntPtr VerifyUpdate;

	internal IntPtr VerifyFinal;

	internal IntPtr VerifyRecoverInit;

	internal IntPtr VerifyRecover;

	internal IntPtr DigestEncryptUpdate;

	internal IntPtr DecryptDigestUpdate;

	internal IntPtr SignEncryptUpdate;

	internal IntPtr DecryptVerifyUpdate;

	internal IntPtr GenerateKey;

	internal IntPtr GenerateKeyPair;

	internal IntPtr WrapKey;

	internal IntPtr UnwrapKey;

	internal IntPtr DeriveKey;

	internal IntPtr SeedRandom;

	internal IntPtr GenerateRandom;

	internal IntPtr GetFunctionStatus;

	internal IntPtr CancelFunction;

	internal IntPtr WaitForSlotEvent;
}

/// <summary>
/// The initialization argument block: four mutex callback pointers, a flags word and a reserved
/// pointer, in that order. With every pointer left at zero no mutex callbacks are supplied.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode, Pack=1)]
internal sealed class InitializeArgs
{
	public IntPtr CreateMutex = IntPtr.Zero;

	public IntPtr DestroyMutex = IntPtr.Zero;

	public IntPtr LockMutex = IntPtr.Zero;

	public IntPtr UnlockMutex = IntPtr.Zero;

	public uint Flags;

	public IntPtr Reserved = IntPtr.Zero;
}
/// <summary>
/// Wraps platform loader calls and unmanaged memory helpers; each public helper checks its
/// arguments before touching native code.
/// </summary>
internal sealed class NativeLibraryLoader
{
	/// <summary>
	/// SetLastError=true is what lets Marshal.GetLastWin32Error report the failure reason after a
	/// zero return.
	/// </summary>
	[DllImport("kernel32", BestFitMapping=false, EntryPoint="LoadLibrary", SetLastError=true)]
	internal static extern IntPtr LoadLibrary([MarshalAs(UnmanagedType.LPStr)] string library);

    [DllImport("kernel32", EntryPoint = "FreeLibrary", SetLastError = true)]
    internal static extern bool FreeLibrary(IntPtr module);

    [DllImport("kernel32", BestFitMapping=false, EntryPoint="GetProcAddress", SetLastError=true)]
	internal static extern IntPtr GetProcAddress(IntPtr module, [MarshalAs(UnmanagedType.LPStr)] string functionName);

    /// <summary>
    /// dlerror returns a pointer to a message describing the latest dl failure, or zero when there
    /// is none, and reading it clears that state.
    /// </summary>
    [DllImport("libdl", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.None, ExactSpelling = false, SetLastError = false, PreserveSig = true, EntryPoint = "dlerror")]
    internal static extern IntPtr dlerror();

    [DllImport("libdl", CallingConvention = CallingConvention.Cdecl, BestFitMapping = false, CharSet = CharSet.Ansi, ExactSpelling = false, SetLastError = false, PreserveSig = true, EntryPoint = "dlopen")]
    internal static extern IntPtr dlopen(string library, int flags);

    [DllImport("libdl", CallingConvention = CallingConvention.Cdecl, ExactSpelling = false, SetLastError = false, PreserveSig = true, EntryPoint = "dlclose")]
    internal static extern int dlclose(IntPtr module);

    [DllImport("libdl", CallingConvention = CallingConvention.Cdecl, BestFitMapping = false, CharSet = CharSet.Ansi, ExactSpelling = false, SetLastError = false, PreserveSig = true, EntryPoint = "dlsym")]
    internal static extern IntPtr dlsym(IntPtr module, string symbol);

    [DllImport("kernel32.dll", EntryPoint = "LocalAlloc", PreserveSig = true, SetLastError = false, ExactSpelling = false, CharSet = CharSet.None)]
    internal static extern IntPtr LocalAlloc(int flags, int size);

    [DllImport("kernel32.dll", EntryPoint = "LocalFree", PreserveSig = true, SetLastError = false, ExactSpelling = false, CharSet = CharSet.None)]
    internal static extern IntPtr LocalFree(IntPtr memory);

    /// <summary>
    /// Chooses the loader by platform: Unix and MacOSX go through dlopen with flags 2, every other
    /// platform through LoadLibrary. A failed load throws instead of returning zero, with the
    /// dlerror text or the Win32 error code.
    /// </summary>
    internal static IntPtr LoadLibraryChecked(string library)
	{
		if (library == null)
		{
			throw new ArgumentNullException("library");
		}
		PlatformID platform = Environment.OSVersion.Platform;
		IntPtr handle;
		if (platform == PlatformID.Unix || platform == PlatformID.MacOSX)
		{
			handle = NativeLibraryLoader.dlopen(library, 2);
			if (handle == IntPtr.Zero)
			{
				IntPtr error = NativeLibraryLoader.dlerror();
				if (error != IntPtr.Zero)
				{
					throw new InternalException(string.Format(CultureInfo.CurrentCulture, "error loading library: {0}", Marshal.PtrToStringAnsi(error)));
				}
				throw new InternalException("unkown error.");
			}
		}
		else
		{
			handle = NativeLibraryLoader.LoadLibrary(library);
			if (handle == IntPtr.Zero)
			{
				throw new Win32Exception(Marshal.GetLastWin32Error());
			}
		}
		return handle;
	}

    /// <summary>
    /// A zero handle is rejected before any native call; a non-zero dlclose result or a false
    /// FreeLibrary result becomes an exception.
    /// </summary>
    internal static void CloseLibrary(IntPtr module)
	{
		if (module == IntPtr.Zero)
		{
			throw new ArgumentNullException("module");
		}
		PlatformID platform = Environment.OSVersion.Platform;
		if (platform == PlatformID.Unix || platform == PlatformID.MacOSX)
		{
			if (NativeLibraryLoader.dlclose(module) != 0)
			{
				IntPtr error = NativeLibraryLoader.dlerror();
				if (error != IntPtr.Zero)
				{
					throw new InternalException(string.Format(CultureInfo.CurrentCulture, "error freein library: {0}", Marshal.PtrToStringAnsi(error)));
				}
				throw new InternalException("unkown error.");
			}
		}
		else if (!NativeLibraryLoader.FreeLibrary(module))
		{
			throw new Win32Exception(Marshal.GetLastWin32Error());
		}
	}

    /// <summary>
    /// On Unix a symbol's address may itself be zero, so success is judged by dlerror rather than
    /// by the returned pointer; the first dlerror call clears any stale message so that only a
    /// failure from this dlsym is seen.
    /// </summary>
    internal static IntPtr GetProcedureAddress(IntPtr module, string functionName)
	{
		if (module == IntPtr.Zero)
		{
			throw new ArgumentNullException("module");
		}
		if (functionName == null)
		{
			throw new ArgumentNullException("functionName");
		}
		IntPtr address = IntPtr.Zero;
		PlatformID platform = Environment.OSVersion.Platform;
		IntPtr result;
		if (platform == PlatformID.Unix || platform == PlatformID.MacOSX)
		{
			NativeLibraryLoader.dlerror();
			address = NativeLibraryLoader.dlsym(module, functionName);
			IntPtr error = NativeLibraryLoader.dlerror();
			if (error != IntPtr.Zero)
			{
				throw new InternalException(string.Format(CultureInfo.CurrentCulture, "error loading symbol: {0}", Marshal.PtrToStringAnsi(error)));
			}
			result = address;
		}
		else
		{
			// On Windows a zero address is the failure signal, and the last Win32 error carries
			// the reason.
			address = NativeLibraryLoader.GetProcAddress(module, functionName);
			if (address == IntPtr.Zero)
			{
				throw new Win32Exception(Marshal.GetLastWin32Error());
			}
			result = address;
		}
		return result;
	}

    /// <summary>
    /// Allocates cb bytes of unmanaged memory and writes cb zero bytes over it, so the buffer
    /// starts cleared; cb of zero allocates an empty block and copies nothing. The caller owns the
    /// block and releases it with FreeHandle.
    /// </summary>
    internal static IntPtr AllocateBuffer(int cb)
	{
		if (cb < 0)
		{
			throw new ArgumentException(StringResources.LookupString(1653562674), "cb");
		}
		IntPtr buffer = NativeLibraryLoader.AllocateLocal(cb);
		NativeLibraryLoader.CopyToNative(buffer, new byte[cb]);
		return buffer;
	}

	/// <summary>
	/// Resets the caller's variable to zero after freeing, so calling again on the same variable
	/// does nothing rather than freeing twice.
	/// </summary>
	internal static void FreeHandle(ref IntPtr data)
	{
		if (data != IntPtr.Zero)
		{
			NativeLibraryLoader.FreeLocal(data);
			data = IntPtr.Zero;
		}
	}

    internal static int GetStructSize(Type t)
	{
		if (t == null)
		{
			throw new ArgumentNullException("t");
		}
		return Marshal.SizeOf(t);
	}

	/// <summary>
	/// Copies the whole array, so the unmanaged block must be at least array.Length bytes.
	/// </summary>
	internal static void CopyToNative(IntPtr data, byte[] array)
	{
		if (data == IntPtr.Zero)
		{
			throw new ArgumentNullException("data");
		}
		if (array == null)
		{
			throw new ArgumentNullException("array");
		}
		Marshal.Copy(array, 0, data, array.Length);
	}

	/// <summary>
	/// Passing false to StructureToPtr means any memory referenced by structure data already at
	/// that address is not freed before overwriting.
	/// </summary>
	internal static void WriteStructure(IntPtr data, object obj)
	{
		if (data == IntPtr.Zero)
		{
			throw new ArgumentNullException("data");
		}
		if (obj == null)
		{
			throw new ArgumentNullException("obj");
		}
		Marshal.StructureToPtr(obj, data, false);
	}

	/// <summary>
	/// Copies cb bytes out of unmanaged memory into a new array; cb of zero gives an empty array
	/// and a negative cb throws.
	/// </summary>
	internal static byte[] ReadBytes(IntPtr data, int cb)
	{
		if (data == IntPtr.Zero)
		{
			throw new ArgumentNullException("data");
		}
		if (cb < 0)
		{
			throw new ArgumentException(StringResources.LookupString(1653562674), "cb");
		}
		byte[] array = new byte[cb];
		Marshal.Copy(data, array, 0, cb);
		return array;
	}

	/// <summary>
	/// t needs a public parameterless constructor for Activator.CreateInstance and must be a class
	/// with layout, because PtrToStructure into an existing object rejects value types. The SizeOf
	/// calls discard their results; Marshal.SizeOf throws for a type it cannot marshal, so they
	/// fail before any copy.
	/// </summary>
	internal static object ReadStructure(IntPtr data, Type t)
	{
		if (data == IntPtr.Zero)
		{
			throw new ArgumentNullException("data");
		}
		if (t == null)
		{
			throw new ArgumentNullException("t");
		}
		Marshal.SizeOf(t);
		object obj = Activator.CreateInstance(t);
		Marshal.SizeOf(obj);
		Marshal.PtrToStructure(data, obj);
		return obj;
	}

	/// <summary>
	/// Fills an existing object in place rather than creating one, so obj must be a class instance
	/// with sequential or explicit layout.
	/// </summary>
	internal static void ReadStructureInto(IntPtr data, object obj)
	{
		if (data == IntPtr.Zero)
		{
			throw new ArgumentNullException("data");
		}
		if (obj == null)
		{
			throw new ArgumentNullException("obj");
		}
		Marshal.PtrToStructure(data, obj);
	}

	/// <summary>
	/// Memory comes from the process heap through AllocHGlobal and must be returned with FreeLocal,
	/// not with LocalFree or a dl routine.
	/// </summary>
	private static IntPtr AllocateLocal(int cb)
	{
		return Marshal.AllocHGlobal(cb);
	}

	private static void FreeLocal(IntPtr data)
	{
		Marshal.FreeHGlobal(data);
	}
}
/// <summary>
/// Transforms a byte array in place from a seed and the array's length.
/// </summary>
internal static class ByteScrambler
{
	/// <summary>
	/// seed needs at least three bytes, since indexes 0, 1 and 2 are read; data is changed in place
	/// and the same array is returned, and an empty array comes back unchanged.
	/// </summary>
	public static byte[] Scramble(byte[] seed, byte[] data)
	{
		byte seedByte = seed[1];
		int length = data.Length;
		// Addition binds tighter than XOR, so this is (length + 11) XOR (seedByte + 7), cut to a
		// byte. With length 4 and seedByte 0 that is 15 XOR 7 = 8.
		byte previous = (byte)((long)length + 11L ^ (long)((ulong)seedByte + 7uL));
		// The starting state mixes seed bytes 0 and 2 with the length-derived byte, so the same
		// seed gives a different key stream for arrays of different lengths.
		uint state = (uint)seed[0] + ((uint)seed[2] << 8) + ((uint)previous << 3);
		ushort bits = 0;
		for (int i = 0; i < length; i++)
		{
			// The state advances once per pair of bytes: even indexes take the low byte of the new
			// state's upper 16 bits and odd indexes the high byte, so for length 4 indexes 0 and 1
			// share one step and 2 and 3 the next.
			if ((i & 1) == 0)
			{
				state = state * 214013u + 2531011u;
				bits = (ushort)(state >> 16);
			}
			byte keyByte = (byte)bits;
			bits = (ushort)(bits >> 8);
			byte current = data[i];
			// Each output mixes the input byte with seedByte, the previous input byte plus 3 and
			// the key byte; since previous is then set to the unmodified input byte, every output
			// depends on the byte before it.
			data[i] = (byte)((ulong)current ^ (ulong)seedByte ^ (ulong)((long)((ulong)previous + 3uL)) ^ (ulong)keyByte);
			previous = current;
		}
		return data;
	}
}
