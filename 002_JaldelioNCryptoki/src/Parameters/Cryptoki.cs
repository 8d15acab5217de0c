/*
 * Defines managed copies of fixed-layout native Cryptoki structures, so the interop marshaler can
 * copy them to and from unmanaged memory field by field, in declaration order. Most of them use
 * Pack = 1, so each field's offset is the sum of the sizes before it, with no padding.
 * Fixed-length text fields are byte arrays of a set length, not strings, so the CharSet setting
 * does not affect them.
 */
using System;
using System.Runtime.InteropServices;

using CK_OBJECT_HANDLE = System.UInt32;
using CK_SESSION_HANDLE = System.UInt32;
using CK_SLOT_ID = System.UInt32;
using CK_USER_TYPE = System.UInt32;
using CK_MECHANISM_TYPE = System.UInt32;
using CK_VOID_PTR = System.IntPtr;
using CK_ULONG = System.UInt32;

using CK_RV = System.UInt32;
using CK_ULONG_PTR = System.Int32;
using System.Windows.Browser;
using Jaldelio.NCryptoki.Parameters;

/// <summary>
/// There is no Pack setting, so default alignment applies and each IntPtr sits on a pointer-size
/// boundary. The size is the padded Version plus 68 times IntPtr.Size, which gives 544 bytes of
/// pointers in a 64-bit process and 272 in a 32-bit one.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct NativeContextBuffer
{
	internal RawVersion Version;
	internal IntPtr Slot01; internal IntPtr Slot02; internal IntPtr Slot03; internal IntPtr Slot04; internal IntPtr Slot05; internal IntPtr Slot06; internal IntPtr Slot07; internal IntPtr Slot08; internal IntPtr Slot09; internal IntPtr Slot10;
	internal IntPtr Slot11; internal IntPtr Slot12; internal IntPtr Slot13; internal IntPtr Slot14; internal IntPtr Slot15; internal IntPtr Slot16; internal IntPtr Slot17; internal IntPtr Slot18; internal IntPtr Slot19; internal IntPtr Slot20;
	internal IntPtr Slot21; internal IntPtr Slot22; internal IntPtr Slot23; internal IntPtr Slot24; internal IntPtr Slot25; internal IntPtr Slot26; internal IntPtr Slot27; internal IntPtr Slot28; internal IntPtr Slot29; internal IntPtr Slot30;
	internal IntPtr Slot31; internal IntPtr Slot32; internal IntPtr Slot33; internal IntPtr Slot34; internal IntPtr Slot35; internal IntPtr Slot36; internal IntPtr Slot37; internal IntPtr Slot38; internal IntPtr Slot39; internal IntPtr Slot40;
	internal IntPtr Slot41; internal IntPtr Slot42; internal IntPtr Slot43; internal IntPtr Slot44; internal IntPtr Slot45; internal IntPtr Slot46; internal IntPtr Slot47; internal IntPtr Slot48; internal IntPtr Slot49; internal IntPtr Slot50;
	internal IntPtr Slot51; internal IntPtr Slot52; internal IntPtr Slot53; internal IntPtr Slot54; internal IntPtr Slot55; internal IntPtr Slot56; internal IntPtr Slot57; internal IntPtr Slot58; internal IntPtr Slot59; internal IntPtr Slot60;
	internal IntPtr Slot61; internal IntPtr Slot62; internal IntPtr Slot63; internal IntPtr Slot64; internal IntPtr Slot65; internal IntPtr Slot66; internal IntPtr Slot67; internal IntPtr Slot68;
};

[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
internal struct RawInfo
{
	public RawVersion CryptokiVersion;
	/// <summary>
	/// ByValArray embeds the SizeConst bytes inline in the struct rather than storing a pointer to
	/// them, so Flags follows at offset sizeof(RawVersion) plus 32.
	/// </summary>
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
	public byte[] ManufacturerID;
	public uint Flags;
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
	public byte[] LibraryDescription;
	public RawVersion LibraryVersion;
}

[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
internal struct RawSlotInfo
{
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
	internal byte[] SlotDescription;
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
	public byte[] ManufacturerID;
	/// <summary>
	/// With Pack = 1 this uint begins straight after the 96 bytes of SlotDescription and
	/// ManufacturerID, that is 64 plus 32, with no alignment gap.
	/// </summary>
	internal uint Flags;
	internal RawVersion HardwareVersion;
	internal RawVersion FirmwareVersion;
}
/// <summary>
/// The four arrays take 32 + 32 + 16 + 16 = 96 bytes, so Flags starts at offset 96.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
internal struct RawTokenInfo
{
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
	public byte[] Label;
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
	public byte[] ManufacturerID;
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
	public byte[] Model;
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
	public byte[] SerialNumber;
	public uint Flags;
	public uint MaxSessionCount;
	public uint SessionCount;
	public uint MaxRwSessionCount;
	public uint RwSessionCount;
	public uint MaxPinLen;
	public uint MinPinLen;
	public uint TotalPublicMemory;
	public uint FreePublicMemory;
	public uint TotalPrivateMemory;
	public uint FreePrivateMemory;
	/// <summary>
	/// The eleven uints from Flags to FreePrivateMemory add 44 bytes, so HardwareVersion starts at
	/// offset 96 + 44 = 140.
	/// </summary>
	public RawVersion HardwareVersion;
	public RawVersion FirmwareVersion;
	/// <summary>
	/// UtcTime comes after the two versions, so changing the size of RawVersion moves its offset as well.
	/// </summary>
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
	public byte[] UtcTime;
}

namespace Jaldelio.NCryptoki.Parameters
{
    /// <summary>
    /// With Pack = 1, each uint length is followed by its pointer with no gap. That makes seven
    /// 12-byte pairs, 84 bytes, in a 64-bit process and seven 8-byte pairs, 56 bytes, in a 32-bit
    /// one. ScriptableType exposes the type through System.Windows.Browser.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    [ScriptableType]
    public struct SKIPJACK_RELAYX_PARAMS
    {
        public uint OldWrappedXLen;
        /// <summary>
        /// Each IntPtr carries only an address of unmanaged memory, and the uint just before it
        /// holds that buffer's length in bytes. The struct does not allocate or free these buffers,
        /// so whoever fills it owns that memory.
        /// </summary>
        public IntPtr OldWrappedX;
        public uint OldPasswordLen;
        public IntPtr OldPassword;
        public uint OldPublicDataLen;
        public IntPtr OldPublicData;
        public uint OldRandomLen;
        public IntPtr OldRandomA;
        /// <summary>
        /// The New fields repeat the Old layout for password, public data and random, but have no
        /// counterpart to OldWrappedX.
        /// </summary>
        public uint NewPasswordLen;
        public IntPtr NewPassword;
        public uint NewPublicDataLen;
        public IntPtr NewPublicData;
        public uint NewRandomLen;
        public IntPtr NewRandomA;
    }
}
