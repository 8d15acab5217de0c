using System;
using System.Collections;
using System.Collections.Generic;
using Jaldelio.NCryptoki;

/// <summary>
/// Moves templates, mechanism parameters and byte lists between the managed types and the native
/// blocks that the module reads.
/// </summary>
internal sealed partial class NativeCryptokiProvider
{
  private static byte[] ToArray(IList<byte> list)
  {
    byte[] array = new byte[list.Count];
    list.CopyTo(array, 0);
    return array;
  }

  /// <summary>
  /// Puts each ObjectAttribute's type and raw value into the matching entry; a null value stays a
  /// null pointer of length 0. FreeAttributesValues releases the blocks.
  /// </summary>
  private static void ToStructArray(ICollection template, AttributeTemplate[] ckeTemplate)
  {
    int pos = 0;
    foreach (ObjectAttribute attr in template)
    {
      ckeTemplate[pos].Type = (uint)attr.AttributeType;
      if (attr.RawValue != null)
      {
        ckeTemplate[pos].Value = NativeLibraryLoader.AllocateBuffer(attr.RawValue.Length);
        NativeLibraryLoader.CopyToNative(ckeTemplate[pos].Value, attr.RawValue);
        ckeTemplate[pos].ValueLen = (uint)attr.RawValue.Length;
      }
      pos++;
    }
  }

  private static void FreeAttributesValues(AttributeTemplate[] ckeTemplate)
  {
    for (int pos = 0; pos < ckeTemplate.Length; ++pos)
      NativeLibraryLoader.FreeHandle(ref ckeTemplate[pos].Value);
  }

  /// <summary>
  /// Puts a mechanism's parameter into native memory and points the mechanism at it: none for null,
  /// the bytes of a byte[], otherwise the marshalled struct. Returns the block to free after the call.
  /// </summary>
  private static IntPtr ToStructArray(Object parameter, ref RawMechanism natMechanism)
  {
    if (parameter == null)
      return IntPtr.Zero;

    byte[] bytes = parameter as byte[];
    int size = bytes != null ? bytes.Length : NativeLibraryLoader.GetStructSize(parameter.GetType());
    IntPtr pParam = NativeLibraryLoader.AllocateBuffer(size);
    if (bytes != null)
      NativeLibraryLoader.CopyToNative(pParam, bytes);
    else
      NativeLibraryLoader.WriteStructure(pParam, parameter);

    natMechanism.Parameter = pParam;
    natMechanism.ParameterLen = (uint)size;
    return pParam;
  }

  private static void FreeMechanismParameter(IntPtr pParam)
  {
    NativeLibraryLoader.FreeHandle(ref pParam);
  }

  private static int GetLength(String licensee)
  {
    return licensee.Length;
  }
}
