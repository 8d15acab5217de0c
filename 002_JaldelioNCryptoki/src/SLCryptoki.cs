using System;
using System.Globalization;
using System.Runtime.InteropServices;
using Jaldelio.NCryptoki;

internal sealed class DecodeTables
{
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
			buffer = (buffer << 5 | value) & 0xFFF;
			bits += 5;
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
    private bool disposed;

    private FunctionList functionList;

    private IntPtr libraryHandle = IntPtr.Zero;

    /// <summary>
    /// Loads the library and then fills the function table. A null path is rejected before any
    /// native call, and loader failures propagate as exceptions.
    /// </summary>
    internal NativeLibrary(string str)
    {
        if (str == null)
        {
            throw new ArgumentNullException("library");
        }
        this.libraryHandle = NativeLibraryLoader.LoadLibraryChecked(str);
        LoadFunctionList(out this.functionList);
    }

    internal NativeLibrary(string str, bool load)
    {
        if (str == null)
        {
            throw new ArgumentNullException("library");
        }
        this.libraryHandle = NativeLibraryLoader.LoadLibraryChecked(str);
        // When load is true the table comes from LoadFunctionList, otherwise from
        // ResolveFunctions. Either way functionList is assigned before the constructor returns.
        if (load)
        {
            LoadFunctionList(out this.functionList);
            return;
        }
        ResolveFunctions(out this.functionList);
    }

    /// <summary>
    /// GC.SuppressFinalize comes after the managed dispose so the finalizer does not run
    /// Dispose(false) a second time on the same handle.
    /// </summary>
    public void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// This runs only if Dispose was never called. It passes false so that managed state is not
    /// touched from the finalizer thread.
    /// </summary>
    ~NativeLibrary()
	{
        this.Dispose(false);
	}

    /// <summary>
    /// Every delegate here is Cdecl to match the driver's exported calling convention. With another
    /// convention the stack would be unbalanced after each call. Each returns the driver's int
    /// status code.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int InitializeCallback(InitializeArgs p0);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int FinalizeCallback(IntPtr p0);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int GetLibraryInfoCallback(ref RawInfo p0);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int GetSlotListCallback(bool p0, int[] p1, ref int p2);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int GetFunctionListCallback(out IntPtr p0);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int GetSlotInfoCallback(int p0, ref RawSlotInfo p1);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int GetTokenInfoCallback(int p0, ref RawTokenInfo p1);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int GetMechanismListCallback(int p0, int[] p1, ref int p2);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int GetMechanismInfoCallback(int p0, int p1, ref RawMechanismInfo p2);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int SeedRandomCallback(int p0, byte[] p1, int p2);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int ProcessBufferPairCallback(int p0, byte[] p1, int p2, byte[] p3, int p4);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int ProcessBufferPairOnlyCallback(int p0, byte[] p1, int p2, byte[] p3);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int CloseSessionCallback(int p0);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int OpenSessionCallback(int p0, int p1, IntPtr p2, IntPtr p3, ref int p4);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int GetSessionInfoCallback(int p0, ref RawSessionInfo p1);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int GetBufferCallback(int p0, byte[] p1, ref int p2);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FindObjectsCallback(int p0, AttributeTemplate[] p1, int p2, ref int p3);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FindObjectsFinalCallback(int p0);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int EncryptBlocksCallback(int p0, int p1, byte[] p2, int p3);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int EncryptFinalCallback(int p0);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int DecryptBlocksCallback(int p0, byte[] p1, int p2, int p3, int p4);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int ReadSlotCallback(int p0, int p1);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int ReadObjectsCallback(int p0, int p1, AttributeTemplate[] p2, int p3, ref int p4);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int WriteObjectsCallback(int p0, AttributeTemplate[] p1, int p2);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int ReadIntsCallback(int p0, int[] p1, int p2, ref int p3);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int ExchangeObjectsCallback(int p0, int p1, [In] [Out] AttributeTemplate[] p2, int p3);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FillObjectsCallback(int p0, int p1, AttributeTemplate[] p2, int p3);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int CountCallback(int p0, int p1, ref int p2);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int ProcessPairCountCallback(int p0, byte[] p1, int p2, byte[] p3, ref int p4);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int ReadBytesCallback(int p0, byte[] p1, ref int p2);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int ResetCallback(int p0);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int SetAttributeCallback(int p0, ref RawMechanism p1, int p2);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int EncryptPairCallback(int p0, byte[] p1, int p2, byte[] p3, ref int p4);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int DecryptPairCallback(int p0, byte[] p1, int p2, byte[] p3, ref int p4);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int SetAttributeTwoCallback(int p0, ref RawMechanism p1, int p2);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int ReadBufferCallback(int p0, byte[] p1, ref int p2);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int WriteBufferCallback(int p0, byte[] p1, int p2);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int PairCallback(int p0, int p1);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int EncryptPairTwoCallback(int p0, byte[] p1, int p2, byte[] p3, ref int p4);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int GetAttributeCallback(int p0, ref RawMechanism p1);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int DigestCallback(int p0, byte[] p1, ref int p2);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int SignPairCallback(int p0, byte[] p1, int p2, byte[] p3, ref int p4);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int SignCallback(int p0, ref RawMechanism p1, int p2);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int VerifyPairCallback(int p0, byte[] p1, int p2, byte[] p3, ref int p4);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int VerifyCallback(int p0, ref RawMechanism p1, int p2);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int RecoverCallback(int p0, byte[] p1, ref int p2);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int RecoverPairCallback(int p0, ref RawMechanism p1, int p2);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int WrapCallback(int p0, byte[] p1, int p2, byte[] p3, ref int p4);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int UnwrapCallback(int p0, byte[] p1, int p2);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int DeriveCallback(int p0, byte[] p1, int p2, byte[] p3, ref int p4);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int GenerateCallback(int p0, byte[] p1, int p2, byte[] p3, ref int p4);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int GenerateKeyPairCallback(int p0, byte[] p1, int p2, byte[] p3, ref int p4);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int GenerateRandomCallback(int p0, ref RawMechanism p1, int p2);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int CancelCallback(int p0, byte[] p1, int p2);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int CancelPairCallback(int p0, byte[] p1, int p2, byte[] p3, int p4);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int SlotWaitCallback(int p0, byte[] p1, int p2);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int ReadAttributesCallback(int p0, ref RawMechanism p1, int p2, int p3, byte[] p4, ref int p5);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int ComplexCallback(int p0, ref RawMechanism p1, AttributeTemplate[] p2, int p3, AttributeTemplate[] p4, int p5, ref int p6, ref int p7);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int ComplexTwoCallback(int p0, ref RawMechanism p1, int p2, AttributeTemplate[] p3, int p4, ref int p5);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int ComplexThreeCallback(int p0, ref RawMechanism p1, int p2, byte[] p3, int p4, AttributeTemplate[] p5, int p6, ref int p7);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int ComplexPairCallback(int p0, byte[] p1, int p2, byte[] p3, ref int p4);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int ComplexPairTwoCallback(int p0, byte[] p1, int p2, byte[] p3, ref int p4);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int ComplexListCallback(int p0, ref RawMechanism p1, AttributeTemplate[] p2, int p3, ref int p4);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int ComplexBufferCallback(int p0, byte[] p1, int p2);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int ComplexResetCallback(int p0);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int ComplexCountCallback(int p0, ref int p1, IntPtr p2);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int ComplexCloseCallback(int p0);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int ComplexFinalCallback(int p0, byte[] p1, int p2);
}
internal sealed class NativeUtility
{
	private NativeUtility()
	{
	}
}

/// <summary>
/// Field order and packing must match the driver's native function table exactly. Inserting,
/// removing or reordering a field shifts every later pointer, and the wrong entry point would then
/// be called.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode, Pack=1)]
internal sealed class FunctionList
{
	/// <summary>
	/// This version field comes before all function pointers. Its marshalled size decides where the
	/// first pointer sits.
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
/// These are the initialisation arguments handed to the driver. All mutex pointers default to
/// IntPtr.Zero, so unless a caller sets them no locking callbacks are passed.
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
internal sealed class NativeLibraryLoader
{
	[DllImport("kernel32", BestFitMapping=false, EntryPoint="LoadLibrary", SetLastError=true)]
	internal static extern IntPtr LoadLibrary([MarshalAs(UnmanagedType.LPStr)] string str);

    [DllImport("kernel32", EntryPoint = "FreeLibrary", SetLastError = true)]
    internal static extern bool FreeLibrary(IntPtr win32Dll);

    [DllImport("kernel32", BestFitMapping=false, EntryPoint="GetProcAddress", SetLastError=true)]
	internal static extern IntPtr GetProcAddress(IntPtr win32Dll, [MarshalAs(UnmanagedType.LPStr)] string str);

    [DllImport("libdl", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.None, ExactSpelling = false, SetLastError = false, PreserveSig = true, EntryPoint = "dlerror")]
    internal static extern IntPtr dlerror();

    [DllImport("libdl", CallingConvention = CallingConvention.Cdecl, BestFitMapping = false, CharSet = CharSet.Ansi, ExactSpelling = false, SetLastError = false, PreserveSig = true, EntryPoint = "dlopen")]
    internal static extern IntPtr dlopen(string lib, int dl);

    [DllImport("libdl", CallingConvention = CallingConvention.Cdecl, ExactSpelling = false, SetLastError = false, PreserveSig = true, EntryPoint = "dlclose")]
    internal static extern int dlclose(IntPtr win32Dll);

    [DllImport("libdl", CallingConvention = CallingConvention.Cdecl, BestFitMapping = false, CharSet = CharSet.Ansi, ExactSpelling = false, SetLastError = false, PreserveSig = true, EntryPoint = "dlsym")]
    internal static extern IntPtr dlsym(IntPtr win32Dll, string str);

    [DllImport("kernel32.dll", EntryPoint = "LocalAlloc", PreserveSig = true, SetLastError = false, ExactSpelling = false, CharSet = CharSet.None)]
    internal static extern IntPtr LocalAlloc(int p0, int p1);

    [DllImport("kernel32.dll", EntryPoint = "LocalFree", PreserveSig = true, SetLastError = false, ExactSpelling = false, CharSet = CharSet.None)]
    internal static extern IntPtr LocalFree(IntPtr p0);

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
			// A null handle alone does not say why loading failed, so dlerror is read for the
			// loader's message. When it has none, a generic exception is thrown instead.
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
				// This reads the error code that GetLastWin32Error captured thanks to
				// SetLastError=true on the import. Any other native call made before this point
				// could overwrite it.
				throw new Win32Exception(Marshal.GetLastWin32Error());
			}
		}
		return handle;
	}

    /// <summary>
    /// A zero module is rejected as an argument error before any platform call. Failures from the
    /// loader are raised as exceptions, not returned.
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
			// dlclose reports failure as nonzero, while FreeLibrary reports it as false, so the
			// two branches test opposite senses.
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
    /// Both arguments are checked before the platform branch. The returned address is meant to be
    /// turned into one of the delegate types declared in NativeLibrary.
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
			// This call clears any stale error first. A symbol may legitimately resolve to a null
			// address, so only a non-null dlerror right after dlsym marks a failure, not the
			// returned pointer.
			NativeLibraryLoader.dlerror();
			address = NativeLibraryLoader.dlsym(module, functionName);
			IntPtr error = NativeLibraryLoader.dlerror();
			if (error != IntPtr.Zero)
			{
				throw new InternalException(string.Format(CultureInfo.CurrentCulture, "error loading symbol: {0}", Marshal.PtrToStringAnsi(error)));
			}
			// On Unix a null address with no pending error is returned as is, so callers must
			// accept IntPtr.Zero here. The Windows branch instead throws on a null result.
			result = address;
		}
		else
		{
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
    /// Returns native memory of cb bytes that has been zeroed by copying a fresh managed array over
    /// it. A negative cb is rejected. With cb of 0 the copy writes nothing.
    /// </summary>
    internal static IntPtr AllocateBuffer(int cb)
	{
		if (cb < 0)
		{
			throw new ArgumentException(StringResources.LookupString(1653562674), "cb");
		}
		// If the allocation fails and returns IntPtr.Zero, CopyToNative throws
		// ArgumentNullException rather than writing through a null pointer.
		IntPtr buffer = NativeLibraryLoader.AllocateLocal(cb);
		NativeLibraryLoader.CopyToNative(buffer, new byte[cb]);
		return buffer;
	}

	/// <summary>
	/// The caller's variable is reset to IntPtr.Zero so that a repeated call is a no-op instead of
	/// a second free. A zero handle is ignored.
	/// </summary>
	internal static void FreeHandle(ref IntPtr data)
	{
		if (data != IntPtr.Zero)
		{
			NativeLibraryLoader.FreeLocal(data);
			data = IntPtr.Zero;
		}
	}

    /// <summary>
    /// Marshal.SizeOf throws for types without a marshallable layout, so this fails early for an
    /// unsuitable type.
    /// </summary>
    internal static int GetStructSize(Type t)
	{
		if (t == null)
		{
			throw new ArgumentNullException("t");
		}
		return Marshal.SizeOf(t);
	}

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
		// This copies exactly array.Length bytes. The native block must be at least that large,
		// because Marshal.Copy cannot check the destination size.
		Marshal.Copy(array, 0, data, array.Length);
	}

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
		// fDeleteOld is false, so any native memory already referenced by the destination is not
		// released before it is overwritten.
		Marshal.StructureToPtr(obj, data, false);
	}

	/// <summary>
	/// Reads cb bytes starting at data into a new array. The caller must guarantee that the native
	/// region holds at least cb bytes. A cb of 0 yields an empty array.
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
		// The type needs a public parameterless constructor, since Activator.CreateInstance throws
		// otherwise.
		object obj = Activator.CreateInstance(t);
		Marshal.SizeOf(obj);
		Marshal.PtrToStructure(data, obj);
		return obj;
	}

	/// <summary>
	/// Fills an existing instance in place. The object must be a class with sequential or explicit
	/// layout, because Marshal.PtrToStructure cannot write into a boxed value type.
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
/// Transforms data in place and returns the same array instance, so the caller's buffer is changed.
/// </summary>
internal static class ByteScrambler
{
	/// <summary>
	/// seed must hold at least three bytes, and seed and data must be non-null, or an index or null
	/// exception is thrown. Empty data is returned unchanged.
	/// </summary>
	public static byte[] Scramble(byte[] seed, byte[] data)
	{
		byte seedByte = seed[1];
		int length = data.Length;
		// This initial value depends on the data length. For example, length 5 with seed[1] = 0
		// gives (5 + 11) ^ (0 + 7) = 16 ^ 7 = 23. The same bytes at a different length therefore
		// give different output.
		byte previous = (byte)((long)length + 11L ^ (long)((ulong)seedByte + 7uL));
		// The state combines seed[0], seed[2] shifted by 8 and the length-derived value shifted by
		// 3. The addition wraps in uint arithmetic.
		uint state = (uint)seed[0] + ((uint)seed[2] << 8) + ((uint)previous << 3);
		ushort bits = 0;
		for (int i = 0; i < length; i++)
		{
			// The linear congruential state advances only on even indices. Each 16-bit draw
			// supplies two key bytes, the low byte first and then the high byte.
			if ((i & 1) == 0)
			{
				// Multiplication and addition wrap modulo 2^32 with no overflow check, because the
				// project is not compiled as checked.
				state = state * 214013u + 2531011u;
				bits = (ushort)(state >> 16);
			}
			byte keyByte = (byte)bits;
			bits = (ushort)(bits >> 8);
			byte current = data[i];
			data[i] = (byte)((ulong)current ^ (ulong)seedByte ^ (ulong)((long)((ulong)previous + 3uL)) ^ (ulong)keyByte);
			// The chained value is the input byte, not the output byte. Each output therefore
			// depends on the preceding original byte, and bytes must be processed strictly in
			// order.
			previous = current;
		}
		return data;
	}
}
