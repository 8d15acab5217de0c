using System;
using System.Runtime.InteropServices;

/// <summary>
/// CK_VERSION: one byte each for the major and the minor number.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
internal struct RawVersion
{
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
	public byte[] Major;
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
	public byte[] Minor;
}

/// <summary>
/// CK_MECHANISM: the mechanism type and its parameter block.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
internal struct RawMechanism
{
	public uint Mechanism;
	public IntPtr Parameter;
	public uint ParameterLen;
}

/// <summary>
/// CK_ATTRIBUTE: one template entry, its type and a native block with its value.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
internal struct AttributeTemplate
{
	public uint Type;
	public IntPtr Value;
	public uint ValueLen;
}

/// <summary>
/// CK_MECHANISM_INFO.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
internal struct RawMechanismInfo
{
	public uint MinKeySize;
	public uint MaxKeySize;
	public uint Flags;
}

/// <summary>
/// CK_SESSION_INFO.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
internal struct RawSessionInfo
{
	public uint SlotID;
	public uint State;
	public uint Flags;
	public uint DeviceError;
}
