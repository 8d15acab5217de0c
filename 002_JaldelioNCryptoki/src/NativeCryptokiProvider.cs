/*
 * Forwards a managed Cryptoki interface to a native Cryptoki library that Attach2NativeCryptoki
 * loads into m_Natives, and Detach releases it again. Methods that reach the native layer need
 * that load to have happened first. Most methods turn managed inputs (byte lists, attribute
 * collections, Mechanism objects) into arrays or raw structs, make the native call, and copy raw
 * results into managed info objects or into the caller's lists. Variable-length outputs use two
 * native calls: one with a null buffer to learn the length, then one with a buffer of that size.
 * Native memory built for attribute templates and mechanism parameters is released after each
 * call, and native return codes come back unchanged as ints, with 0 meaning success.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections;
using System.Collections.Generic;
using System.Security.Permissions;
using System.Text;
using System.Windows;
using Jaldelio.NCryptoki;

internal sealed partial class NativeCryptokiProvider : INCryptokiMngd
{
  /// <summary>
  /// Leaves m_Natives null, so only Attach2NativeCryptoki makes the provider usable.
  /// </summary>
  internal NativeCryptokiProvider()
  {
  }

  /// <summary>
  /// Native library handle shared by every forwarding method; Detach frees the library but does not
  /// clear this field.
  /// </summary>
  private NativeLibrary m_Natives;

  /// <summary>
  /// Sixteen-byte key given to BlockCipher.LoadKey when Attach2NativeCryptoki checks configInfo.
  /// </summary>
  static byte[] bk = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

  /// <summary>
  /// Two stages run in order. A Win32Exception while loading returns its ErrorCode before the
  /// second stage. The second stage is a check that relates configInfo to token; any exception in
  /// it, including a null configInfo, only shows a message box, so the method returns 0 and the
  /// library stays loaded.
  /// </summary>
  public override int Attach2NativeCryptoki(string fileName, string token, string configInfo)
  {
    try
    {
      m_Natives = new NativeLibrary(fileName, true);
    }
    catch (Win32Exception ex)
    {
      return ex.ErrorCode;
    }
    try
    {
      // Drops the last two characters; a string shorter than two throws
      // ArgumentOutOfRangeException, which the catch below handles.
      configInfo = configInfo.Substring(0, configInfo.Length - 2);
      // Removes every occurrence of the looked-up string before the remaining text is decoded.
      configInfo = configInfo.Replace(StringResources.LookupString(1653560550), string.Empty);
                  
      BlockCipher cr = new BlockCipher();
      cr.LoadKey(false, bk);

      // Decodes the whole trimmed string into the bytes given to the cipher.
      byte[] cts = DecodeTables.Decode(configInfo, 0, configInfo.Length);
      byte[] D = new byte[16];

      // Decrypts one block from the start of cts into the 16-byte D.
      cr.Decrypt(cts, 0, D, 0);
      
      // Reads bytes 4 to 7 of D as a little-endian int, e.g. D[4]=0x10, D[5]=0x02 and D[6], D[7]
      // zero give 0x0210 = 528; a D[7] of 0x80 or more makes d negative.
      int d = (D[7] << 24) + (D[6] << 16) + (D[5] << 8) + D[4];
      // The value compared against d comes from GetLength(token).
      int t = GetLength(token);

      byte[] detect = new byte[1];
      // Writing index d - t of a one-element array works only when d equals t; e.g. d=528 and
      // t=527 give index 1, which throws IndexOutOfRangeException and leads to the message box.
      detect[d - t] = 0x0;
    }
    catch (Exception)
    {
      // Text and caption both come from StringResources; the exception is swallowed and execution
      // falls through to return 0.
      MessageBox.Show(StringResources.LookupString(1653560574), StringResources.LookupString(1653560382), MessageBoxButton.OK);
    }
    return 0;
  }

  public override int Detach()
  {
    // m_Natives keeps its reference, so a later call through it reaches a freed library.
    m_Natives.FreeLibrary();

    return 0;
  }

  /// <summary>
  /// With forkMultiThreaded false, a null argument struct is passed; with true, flag 2 (OS locking
  /// allowed in Cryptoki) is set and all four mutex callbacks stay null, so the library relies on
  /// operating-system locking.
  /// </summary>
  public override int C_Initialize(bool forkMultiThreaded)
  {
    InitializeArgs ckInit = null;

    if (forkMultiThreaded)
    {
      ckInit = new InitializeArgs();
      ckInit.Flags = 2u;
      ckInit.CreateMutex = IntPtr.Zero;
      ckInit.DestroyMutex = IntPtr.Zero;
      ckInit.LockMutex = IntPtr.Zero;
      ckInit.UnlockMutex = IntPtr.Zero;
      ckInit.Reserved = IntPtr.Zero;
    }

    return m_Natives.C_Initialize(ckInit);
  }

  public override int C_Finalize(IntPtr dummy)
  {
    // The argument is passed straight through unchanged.
    return m_Natives.C_Finalize(dummy);
  }

  public override int C_GetInfo(CryptokiInfo info)
  {
    // Zero-initialised struct that the native call fills in place through ref.
    RawInfo natInfo = new RawInfo();

    int rc = m_Natives.C_GetInfo(ref natInfo);
    if (rc != 0)
      return rc;

    // A byte concatenated with a string yields decimal text, so major 2 and minor 20 become "2",
    // the looked-up string, then "20".
    info.Version = natInfo.CryptokiVersion.Major[0] + StringResources.LookupString(1653561287) + natInfo.CryptokiVersion.Minor[0];
    // Cryptoki text fields are fixed width and blank padded, so the padding stays in the decoded
    // string.
    info.ManufacturerID = Encoding.UTF8.GetString(natInfo.ManufacturerID, 0, 32);
    info.LibDescription = Encoding.UTF8.GetString(natInfo.LibraryDescription, 0, 32);
    info.LibVersion = natInfo.LibraryVersion.Major[0] + StringResources.LookupString(1653561287) + natInfo.LibraryVersion.Minor[0];
    info.Flags = (int)natInfo.Flags;

    return rc;
  }

  public override int C_GetSlotList(bool tokenPresent, ICollection<Slot> pSlots)
  {
    int slotCount = 0;
    // The null array asks only for the number of slots.
    int rc = m_Natives.C_GetSlotList(tokenPresent, null, ref slotCount);

    // On failure or zero slots pSlots is left untouched; zero slots returns 0.
    if (rc == 0 && slotCount > 0)
    {
      int[] slotList = new int[slotCount];

      // The second call may lower slotCount, and the loop below uses the updated value; if more
      // slots appeared in between, the native error is returned and nothing is added.
      rc = m_Natives.C_GetSlotList(tokenPresent, slotList, ref slotCount);

      if (rc != 0)
        return rc;

      for (int i = 0; i < slotCount; ++i)
        pSlots.Add(new Slot(slotList[i], this));

      return 0;
    }

    return rc;
  }

  public override int C_GetSlotInfo(int slotID, SlotInfo info)
  {
    RawSlotInfo natInfo = new RawSlotInfo();

    int rc = m_Natives.C_GetSlotInfo(slotID, ref natInfo);
    if (rc != 0)
      return rc;

    // The slot description field is 64 bytes wide, twice the width of the manufacturer field.
    info.Description = Encoding.UTF8.GetString(natInfo.SlotDescription, 0, 64);
    info.FirmwareVersion = natInfo.FirmwareVersion.Major[0] + StringResources.LookupString(1653561287) + natInfo.FirmwareVersion.Minor[0];
    info.HardwareVersion = natInfo.HardwareVersion.Major[0] + StringResources.LookupString(1653561287) + natInfo.HardwareVersion.Minor[0];
    info.Flags = (int)natInfo.Flags;
    info.ManufacturerID = Encoding.UTF8.GetString(natInfo.ManufacturerID, 0, 32);

    return 0;
  }

  public override int C_GetTokenInfo(int slotID, TokenInfo info)
  {
    RawTokenInfo natInfo = new RawTokenInfo();

    int rc = m_Natives.C_GetTokenInfo(slotID, ref natInfo);
    if (rc != 0)
      return rc;

    info.Label = Encoding.UTF8.GetString(natInfo.Label, 0, 32);
    info.FirmwareVersion = natInfo.FirmwareVersion.Major[0] + StringResources.LookupString(1653561287) + natInfo.FirmwareVersion.Minor[0];
    info.HardwareVersion = natInfo.HardwareVersion.Major[0] + StringResources.LookupString(1653561287) + natInfo.HardwareVersion.Minor[0];
    info.Flags = (int)natInfo.Flags;
    info.ManufacturerID = Encoding.UTF8.GetString(natInfo.ManufacturerID, 0, 32);
    // The counters arrive as unsigned native values and are cast to int, so a library value above
    // int.MaxValue shows as negative.
    info.FreePrivateMemory = (int)natInfo.FreePrivateMemory;
    info.FreePublicMemory = (int)natInfo.FreePublicMemory;
    info.MaxPINLen = (int)natInfo.MaxPinLen;
    info.MinPINLen = (int)natInfo.MinPinLen;
    info.MaxRWSessionCount = (int)natInfo.MaxRwSessionCount;
    info.MaxSessionCount = (int)natInfo.MaxSessionCount;
    info.Model = Encoding.UTF8.GetString(natInfo.Model, 0, 16);
    info.SerialNumber = Encoding.UTF8.GetString(natInfo.SerialNumber, 0, 16);
    info.RWSessionCount = (int)natInfo.RwSessionCount;
    info.SessionCount = (int)natInfo.SessionCount;
    info.TotalPrivateMemory = (int)natInfo.TotalPrivateMemory;
    info.TotalPublicMemory = (int)natInfo.TotalPublicMemory;
    // UTCTime takes the whole UtcTime buffer, whatever its length, not a fixed width.
    info.UTCTime = Encoding.UTF8.GetString(natInfo.UtcTime, 0, natInfo.UtcTime.Length);

    return 0;
  }

  public override int C_WaitForSlotEvent(int flags, out int slot)
  {
    int pSlot = 0;
    // The third argument is a reserved pointer and is passed as zero.
    int rc = m_Natives.C_WaitForSlotEvent(flags, ref pSlot, IntPtr.Zero);

    if (rc != 0)
    {
      // On failure the out slot is 0, which callers must not read as a slot ID.
      slot = 0;
      return rc;
    }

    slot = pSlot;
    return 0;
  }

  public override int C_GetMechanismList(int slotID, List<int> mechanismList)
  {
    int mechanismCount = 0;
    // Unlike C_GetSlotList, a count of zero still leads to a second call with an empty array.
    int rc = m_Natives.C_GetMechanismList(slotID, null, ref mechanismCount);
    if (rc != 0)
      return rc;

    int[] natMechList = new int[mechanismCount];
    rc = m_Natives.C_GetMechanismList(slotID, natMechList, ref mechanismCount);
    if (rc != 0)
      return rc;

    // Appends only as many entries as the second call reports, after whatever mechanismList
    // already held.
    for (int i = 0; i < mechanismCount; ++i)
      mechanismList.Add(natMechList[i]);

    return 0;
  }

  public override int C_GetMechanismInfo(int slotID, int type, MechanismInfo info)
  {
    RawMechanismInfo natInfo = new RawMechanismInfo();

    int rc = m_Natives.C_GetMechanismInfo(slotID, type, ref natInfo);
    if (rc != 0)
      return rc;

    info.MinKeySize = (int)natInfo.MinKeySize;
    info.MaxKeySize = (int)natInfo.MaxKeySize;
    info.Flags = (int)natInfo.Flags;

    return 0;
  }

  public override int C_OpenSession(int slotID, int flags, out int session)
  {
    int pSession = 0;
    // Passes no application pointer and no notify callback, so the library sends no session
    // notifications.
    int rc = m_Natives.C_OpenSession(slotID, flags, IntPtr.Zero, IntPtr.Zero, ref pSession);

    if (rc != 0)
    {
      // On failure session is 0 so the out value is always assigned.
      session = 0;
      return rc;
    }

    session = pSession;
    return 0;
  }

  public override int C_GetSessionInfo(int session, SessionInfo info)
  {
    RawSessionInfo natInfo = new RawSessionInfo();

    int rc = m_Natives.C_GetSessionInfo(session, ref natInfo);
    if (rc != 0)
      return rc;

    info.Flags = (int)natInfo.Flags;
    info.State = (int)natInfo.State;
    info.DeviceError = (int)natInfo.DeviceError;
    info.SlotID = (int)natInfo.SlotID;

    return 0;
  }

  public override int C_CloseSession(int session)
  {
    return m_Natives.C_CloseSession(session);
  }

  public override int C_CloseAllSessions(int slotID)
  {
    return m_Natives.C_CloseAllSessions(slotID);
  }

  public override int C_SetPIN(int session, IList<byte> oldPIN, IList<byte> newPIN)
  {
    // Lengths come from each list's Count, matching the arrays produced by ToArray.
    return m_Natives.C_SetPIN(session, ToArray(oldPIN), oldPIN.Count, ToArray(newPIN), newPIN.Count);
  }

  public override int C_SetPIN(int session, String oldPIN, String newPIN)
  {
    // Lengths are UTF-8 byte counts, not character counts: "é" encodes to 2 bytes.
    byte[] bOldPIN = Encoding.UTF8.GetBytes(oldPIN);
    byte[] bNewPIN = Encoding.UTF8.GetBytes(newPIN);

    return m_Natives.C_SetPIN(session, bOldPIN, bOldPIN.Length, bNewPIN, bNewPIN.Length);
  }

  public override int C_InitPIN(int session, IList<byte> pin)
  {
    int rc;

    // A null pin is sent as a null pointer with length 0, which Cryptoki treats as a request to
    // use the token's protected authentication path.
    if (pin != null)
      rc = m_Natives.C_InitPIN(session, ToArray(pin), pin.Count);
    else
      rc = m_Natives.C_InitPIN(session, null, 0);

    return rc;
  }

  public override int C_Login(int session, int userType, IList<byte> pin)
  {
    int rc;

    // Same null-pin rule as C_InitPIN.
    if (pin != null)
      rc = m_Natives.C_Login(session, userType, ToArray(pin), pin.Count);
    else
      rc = m_Natives.C_Login(session, userType, null, 0);

    return rc;
  }

  public override int C_Login(int session, int userType, String pin)
  {
    int rc = 0;

    if (pin != null)
    {
      // The length passed is the UTF-8 byte count of the PIN string.
      byte[] bPin = Encoding.UTF8.GetBytes(pin);

      rc = m_Natives.C_Login(session, userType, bPin, bPin.Length);
    }
    else
    {
      rc = m_Natives.C_Login(session, userType, null, 0);
    }

    return rc;
  }

  public override int C_Logout(int session)
  {
    return m_Natives.C_Logout(session);
  }

  public override int C_CreateObject(int session, ICollection template, out int hObject)
  {
    hObject = 0;

    // An empty template is refused with CKR_TEMPLATE_INCOMPLETE before anything is marshalled, and
    // hObject stays 0.
    if (template.Count == 0)
      return (int)CryptokiException.CKR_TEMPLATE_INCOMPLETE;

    AttributeTemplate[] ckeTemplate = new AttributeTemplate[template.Count];
    // ToStructArray fills the native attribute array and allocates any value memory that
    // FreeAttributesValues releases after the call.
    ToStructArray(template, ckeTemplate);
    int pObject = 0;

    int rc = m_Natives.C_CreateObject(session, ckeTemplate, template.Count, ref pObject);

    // Assigned whatever the call returned, so on failure hObject holds 0 unless the library wrote
    // a handle.
    hObject = pObject;

    // Runs whatever rc is, so template memory is released on success and failure alike.
    FreeAttributesValues(ckeTemplate);
    return rc;
  }

  public override int C_DestroyObject(int session, int hObject)
  {
    return m_Natives.C_DestroyObject(session, hObject);
  }

  public override int C_CopyObject(int session, int hObject, ICollection template, out int hCopy)
  {
    hCopy = 0;

    // Same empty-template rule as C_CreateObject; hCopy stays 0.
    if (template.Count == 0)
      return (int)CryptokiException.CKR_TEMPLATE_INCOMPLETE;

    AttributeTemplate[] ckeTemplate = new AttributeTemplate[template.Count];
    ToStructArray(template, ckeTemplate);

    int pCopy = 0;

    int rc = m_Natives.C_CopyObject(session, hObject, ckeTemplate, template.Count, ref pCopy);

    hCopy = pCopy;

    FreeAttributesValues(ckeTemplate);
    return rc;
  }

  public override int C_FindObjectsInit(int session, ICollection template)
  {
    // No empty check here: an empty template is passed on, and in Cryptoki it matches every
    // object.
    AttributeTemplate[] ckeTemplate = new AttributeTemplate[template.Count];
    ToStructArray(template, ckeTemplate);
    int rc = m_Natives.C_FindObjectsInit(session, ckeTemplate, template.Count);
    FreeAttributesValues(ckeTemplate);
    return rc;
  }

  /// <summary>
  /// Fetches at most maxObjectCount handles into a temporary array; callers repeat it between
  /// C_FindObjectsInit and C_FindObjectsFinal until no more are found, and a negative
  /// maxObjectCount throws before the native call.
  /// </summary>
  public override int C_FindObjects(int session, int maxObjectCount, List<int> objects)
  {
    int[] foundObj = new int[maxObjectCount];
    int countFoundObj = 0;
    int rc = m_Natives.C_FindObjects(session, foundObj, maxObjectCount, ref countFoundObj);
    if (rc != 0)
      return rc;
    // Only the countFoundObj handles actually written are appended.
    for (int i = 0; i < countFoundObj; ++i)
      objects.Add(foundObj[i]);
    return rc;
  }

  public override int C_FindObjectsFinal(int session)
  {
    return m_Natives.C_FindObjectsFinal(session);
  }

  public override int C_GetObjectSize(int session, int hObject, out int objectSize)
  {
    int pObjSize = 0;
    int rc = m_Natives.C_GetObjectSize(session, hObject, ref pObjSize);
    // Copied back even when rc is an error.
    objectSize = pObjSize;
    return rc;
  }

  /// <summary>
  /// Reads in two passes: the first call with null value pointers fills only each ValueLen, the
  /// second call fills buffers sized from those lengths, and the bytes are then copied into each
  /// ObjectAttribute's AttributeValue.
  /// </summary>
  public override int C_GetAttributeValue(int session, int hObject, ICollection template)
  {
    if (template.Count == 0)
      return (int)CryptokiException.CKR_TEMPLATE_INCOMPLETE;

    AttributeTemplate[] ckeTemplate = new AttributeTemplate[template.Count];
    int pos = 0;
    // The cast throws InvalidCastException for elements that are not ObjectAttribute, and the
    // later loops rely on the collection enumerating in this same order.
    foreach (ObjectAttribute attr in template)
    {
      ckeTemplate[pos].Type = (uint)attr.AttributeType;
      ckeTemplate[pos].Value = IntPtr.Zero;
      ckeTemplate[pos].ValueLen = 0;
      pos++;
    }

    int rc;   //the return code

    rc = m_Natives.C_GetAttributeValue(session, hObject, ckeTemplate, template.Count);
    // CKR_ATTRIBUTE_SENSITIVE and CKR_ATTRIBUTE_TYPE_INVALID do not stop the read, so attributes
    // that did return a length are still fetched.
    if (rc != 0 && rc != CryptokiException.CKR_ATTRIBUTE_SENSITIVE && rc != CryptokiException.CKR_ATTRIBUTE_TYPE_INVALID)
      return rc;

    pos = 0;
    // Lengths are checked as int, so a library marker of all ones (0xFFFFFFFF) reads as -1 and
    // gets no buffer, like a length of 0.
    for (; pos < template.Count; ++pos)
      if ((int)ckeTemplate[pos].ValueLen > 0)	// Allocate new pValue field
        ckeTemplate[pos].Value = NativeLibraryLoader.AllocateBuffer((int)ckeTemplate[pos].ValueLen + 1);

    rc = m_Natives.C_GetAttributeValue(session, hObject, ckeTemplate, template.Count);
    // Only on this error path are all buffers released together through FreeAttributesValues.
    if (rc != 0 && rc != CryptokiException.CKR_ATTRIBUTE_SENSITIVE && rc != CryptokiException.CKR_ATTRIBUTE_TYPE_INVALID)
    {
      FreeAttributesValues(ckeTemplate);
      return rc;
    }

    pos = 0;
    foreach (ObjectAttribute attr in template)
    {
      // Attributes without a positive length keep their previous AttributeValue.
      if ((int)ckeTemplate[pos].ValueLen > 0)  // Only if a ValueLen is defined
      {
        byte[] tempbuf = new byte[ckeTemplate[pos].ValueLen];
        byte[] buf = NativeLibraryLoader.ReadBytes(ckeTemplate[pos].Value, tempbuf.Length);
        Array.Copy(buf, tempbuf, tempbuf.Length);
        // Each buffer is freed right after its bytes are copied out, on the success path.
        NativeLibraryLoader.FreeHandle(ref ckeTemplate[pos].Value);
        attr.AttributeValue = tempbuf;
      }
      pos++;
    }
    // rc may still be CKR_ATTRIBUTE_SENSITIVE or CKR_ATTRIBUTE_TYPE_INVALID, telling the caller
    // that only part of the template was read.
    return rc;
  }

  public override int C_SetAttributeValue(int session, int hObject, ICollection template)
  {
    // Same empty-template rule as the other template-taking methods.
    if (template.Count == 0)
      return (int)CryptokiException.CKR_TEMPLATE_INCOMPLETE;

    AttributeTemplate[] ckeTemplate = new AttributeTemplate[template.Count];
    ToStructArray(template, ckeTemplate);

    int rc = m_Natives.C_SetAttributeValue(session, hObject, ckeTemplate, template.Count);
    FreeAttributesValues(ckeTemplate);
    return rc;
  }

  public override int C_DigestInit(int session, Mechanism mechanism)
  {
    // Starts with no parameter; ToStructArray then fills Parameter and ParameterLen from
    // mechanism.Parameter, and the pointer it returns is freed once the native call is done; every
    // Init method below repeats this pattern.
    RawMechanism natMechanism = new RawMechanism();
    natMechanism.Mechanism = (uint)mechanism.MechanismType;
    natMechanism.Parameter = IntPtr.Zero;
    natMechanism.ParameterLen = 0;
    IntPtr pParam = ToStructArray(mechanism.Parameter, ref natMechanism);
    int rc = m_Natives.C_DigestInit(session, ref natMechanism);
    FreeMechanismParameter(pParam);
    return rc;
  }

  public override int C_DigestUpdate(int session, IList<byte> part)
  {
    // Part length is taken from part.Count.
    int rc = m_Natives.C_DigestUpdate(session, ToArray(part), part.Count);
    return rc;
  }

  public override int C_DigestFinal(int session, IList<byte> digest)
  {
    int pulDigestLen = 0;
    // The null-buffer call only asks for the length; in Cryptoki it does not end the digest
    // operation.
    int rc = m_Natives.C_DigestFinal(session, null, ref pulDigestLen);
    if (rc != 0)
      return rc;

    byte[] digestBytes = new byte[pulDigestLen];
    // The second call may shrink pulDigestLen, and only that many bytes are appended.
    rc = m_Natives.C_DigestFinal(session, digestBytes, ref pulDigestLen);

    if (rc != 0)
      return rc;

    for (int i = 0; i < pulDigestLen; ++i)
      digest.Add(digestBytes[i]);

    return rc;
  }

  public override int C_Digest(int session, IList<byte> data, IList<byte> digest)
  {
    int pulDigestLen = 0;
    // ToArray(data) runs for both calls, so the data is converted twice.
    int rc = m_Natives.C_Digest(session, ToArray(data), data.Count, null, ref pulDigestLen);
    if (rc != 0)
      return rc;

    byte[] digestBytes = new byte[pulDigestLen];
    rc = m_Natives.C_Digest(session, ToArray(data), data.Count, digestBytes, ref pulDigestLen);

    if (rc != 0)
      return rc;

    for (int i = 0; i < pulDigestLen; ++i)
      digest.Add(digestBytes[i]);

    return rc;
  }

  public override int C_SignInit(int session, Mechanism mechanism, int key)
  {
    RawMechanism natMechanism = new RawMechanism();
    natMechanism.Mechanism = (uint)mechanism.MechanismType;
    natMechanism.Parameter = IntPtr.Zero;
    natMechanism.ParameterLen = 0;

    IntPtr pParam = ToStructArray(mechanism.Parameter, ref natMechanism);

    int rc = m_Natives.C_SignInit(session, ref natMechanism, key);

    FreeMechanismParameter(pParam);

    return rc;
  }

  public override int C_SignUpdate(int session, IList<byte> part)
  {
    int rc = m_Natives.C_SignUpdate(session, ToArray(part), part.Count);
    return rc;
  }

  public override int C_SignFinal(int session, IList<byte> signature)
  {
    int pulSignatureLen = 0;
    // Same two-call length query as C_DigestFinal.
    int rc = m_Natives.C_SignFinal(session, null, ref pulSignatureLen);
    if (rc != 0)
      return rc;

    byte[] signatureBytes = new byte[pulSignatureLen];
    rc = m_Natives.C_SignFinal(session, signatureBytes, ref pulSignatureLen);

    if (rc != 0)
      return rc;

    for (int i = 0; i < pulSignatureLen; ++i)
      signature.Add(signatureBytes[i]);

    return rc;
  }

  public override int C_Sign(int session, IList<byte> data, IList<byte> signature)
  {
    int pulSignatureLen = 0;
    // Same two-call pattern as C_Digest, with data converted on each call.
    int rc = m_Natives.C_Sign(session, ToArray(data), data.Count, null, ref pulSignatureLen);
    if (rc != 0)
      return rc;

    byte[] signatureBytes = new byte[pulSignatureLen];
    rc = m_Natives.C_Sign(session, ToArray(data), data.Count, signatureBytes, ref pulSignatureLen);

    if (rc != 0)
      return rc;

    for (int i = 0; i < pulSignatureLen; ++i)
      signature.Add(signatureBytes[i]);

    return rc;
  }

  public override int C_SignRecoverInit(int session, Mechanism mechanism, int key)
  {
    RawMechanism natMechanism = new RawMechanism();
    natMechanism.Mechanism = (uint)mechanism.MechanismType;
    natMechanism.Parameter = IntPtr.Zero;
    natMechanism.ParameterLen = 0;

    IntPtr pParam = ToStructArray(mechanism.Parameter, ref natMechanism);

    int rc = m_Natives.C_SignRecoverInit(session, ref natMechanism, key);

    FreeMechanismParameter(pParam);
    return rc;
  }

  public override int C_SignRecover(int session, IList<byte> data, IList<byte> signature)
  {
    int pulSignatureLen = 0;
    // Length-query call first; the recovered signature is appended only after the second call
    // succeeds.
    int rc = m_Natives.C_SignRecover(session, ToArray(data), data.Count, null, ref pulSignatureLen);
    if (rc != 0)
      return rc;

    byte[] signatureBytes = new byte[pulSignatureLen];
    rc = m_Natives.C_SignRecover(session, ToArray(data), data.Count, signatureBytes, ref pulSignatureLen);

    if (rc != 0)
      return rc;

    for (int i = 0; i < pulSignatureLen; ++i)
      signature.Add(signatureBytes[i]);

    return rc;
  }

  public override int C_VerifyInit(int session, Mechanism mechanism, int key)
  {
    RawMechanism natMechanism = new RawMechanism();
    natMechanism.Mechanism = (uint)mechanism.MechanismType;
    natMechanism.Parameter = IntPtr.Zero;
    natMechanism.ParameterLen = 0;

    IntPtr pParam = ToStructArray(mechanism.Parameter, ref natMechanism);

    int rc = m_Natives.C_VerifyInit(session, ref natMechanism, key);

    FreeMechanismParameter(pParam);
    return rc;
  }

  public override int C_VerifyUpdate(int session, IList<byte> part)
  {
    int rc = m_Natives.C_VerifyUpdate(session, ToArray(part), part.Count);
    return rc;
  }

  public override int C_VerifyFinal(int session, IList<byte> signature)
  {
    // There is no output buffer; the return code alone reports whether the signature matched.
    int rc = m_Natives.C_VerifyFinal(session, ToArray(signature), signature.Count);
    return rc;
  }

  public override int C_Verify(int session, IList<byte> data, IList<byte> signature)
  {
    // Single-part verify: both data and signature go in, and rc alone carries the result.
    int rc = m_Natives.C_Verify(session, ToArray(data), data.Count, ToArray(signature), signature.Count);
    return rc;
  }

  public override int C_VerifyRecoverInit(int session, Mechanism mechanism, int key)
  {
    RawMechanism natMechanism = new RawMechanism();
    natMechanism.Mechanism = (uint)mechanism.MechanismType;
    natMechanism.Parameter = IntPtr.Zero;
    natMechanism.ParameterLen = 0;

    IntPtr pParam = ToStructArray(mechanism.Parameter, ref natMechanism);

    int rc = m_Natives.C_VerifyRecoverInit(session, ref natMechanism, key);

    FreeMechanismParameter(pParam);
    return rc;
  }

  public override int C_VerifyRecover(int session, IList<byte> data, IList<byte> signature)
  {
    int pDataLen = 0;
    // The signature is the input here and data receives the recovered bytes.
    int rc = m_Natives.C_VerifyRecover(session, ToArray(signature), signature.Count, null, ref pDataLen);
    if (rc != 0)
      return rc;

    byte[] dataBytes = new byte[pDataLen];
    rc = m_Natives.C_VerifyRecover(session, ToArray(signature), signature.Count, dataBytes, ref pDataLen);

    if (rc != 0)
      return rc;

    for (int i = 0; i < pDataLen; ++i)
      data.Add(dataBytes[i]);

    return rc;
  }

  public override int C_EncryptInit(int session, Mechanism mechanism, int key)
  {
    RawMechanism natMechanism = new RawMechanism();
    natMechanism.Mechanism = (uint)mechanism.MechanismType;
    natMechanism.Parameter = IntPtr.Zero;
    natMechanism.ParameterLen = 0;

    IntPtr pParam = ToStructArray(mechanism.Parameter, ref natMechanism);

    int rc = m_Natives.C_EncryptInit(session, ref natMechanism, key);

    FreeMechanismParameter(pParam);
    return rc;
  }

  public override int C_EncryptUpdate(int session, IList<byte> part, IList<byte> encryptedPart)
  {
    int pEncryptedPartLen = 0;
    // A part can produce no output yet; a length of 0 gives an empty array and the second call is
    // still made.
    int rc = m_Natives.C_EncryptUpdate(session, ToArray(part), part.Count, null, ref pEncryptedPartLen);
    if (rc != 0)
      return rc;

    byte[] encryptedPartBytes = new byte[pEncryptedPartLen];
    rc = m_Natives.C_EncryptUpdate(session, ToArray(part), part.Count, encryptedPartBytes, ref pEncryptedPartLen);

    if (rc != 0)
      return rc;

    for (int i = 0; i < pEncryptedPartLen; ++i)
      encryptedPart.Add(encryptedPartBytes[i]);

    return rc;
  }

  public override int C_EncryptFinal(int session, IList<byte> lastEncryptedPart)
  {
    int pLastEncryptedPartLen = 0;
    int rc = m_Natives.C_EncryptFinal(session, null, ref pLastEncryptedPartLen);
    if (rc != 0)
      return rc;

    byte[] lastEncryptedPartBytes = new byte[pLastEncryptedPartLen];
    rc = m_Natives.C_EncryptFinal(session, lastEncryptedPartBytes, ref pLastEncryptedPartLen);

    if (rc != 0)
      return rc;

    for (int i = 0; i < pLastEncryptedPartLen; ++i)
      lastEncryptedPart.Add(lastEncryptedPartBytes[i]);

    // Returns 0 literally, which equals rc at this point.
    return 0;
  }

  public override int C_Encrypt(int session, IList<byte> data, IList<byte> encryptedData)
  {
    int pEncryptedDataLen = 0;
    // Length query, then the real encryption into a buffer of that size.
    int rc = m_Natives.C_Encrypt(session, ToArray(data), data.Count, null, ref pEncryptedDataLen);
    if (rc != 0)
      return rc;

    byte[] encryptedDataBytes = new byte[pEncryptedDataLen];
    rc = m_Natives.C_Encrypt(session, ToArray(data), data.Count, encryptedDataBytes, ref pEncryptedDataLen);

    if (rc != 0)
      return rc;

    for (int i = 0; i < pEncryptedDataLen; ++i)
      encryptedData.Add(encryptedDataBytes[i]);

    return rc;
  }

  public override int C_DigestEncryptUpdate(int session, IList<byte> part, IList<byte> encryptedPart)
  {
    int pEncryptedPartLen = 0;
    // Same two-call pattern as C_EncryptUpdate.
    int rc = m_Natives.C_DigestEncryptUpdate(session, ToArray(part), part.Count, null, ref pEncryptedPartLen);
    if (rc != 0)
      return rc;

    byte[] encryptedPartBytes = new byte[pEncryptedPartLen];
    rc = m_Natives.C_DigestEncryptUpdate(session, ToArray(part), part.Count, encryptedPartBytes, ref pEncryptedPartLen);

    if (rc != 0)
      return rc;

    for (int i = 0; i < pEncryptedPartLen; ++i)
      encryptedPart.Add(encryptedPartBytes[i]);

    return rc;
  }

  public override int C_SignEncryptUpdate(int session, IList<byte> part, IList<byte> encryptedPart)
  {
    int pEncryptedPartLen = 0;
    // Same two-call pattern as C_EncryptUpdate.
    int rc = m_Natives.C_SignEncryptUpdate(session, ToArray(part), part.Count, null, ref pEncryptedPartLen);
    if (rc != 0)
      return rc;

    byte[] encryptedPartBytes = new byte[pEncryptedPartLen];
    rc = m_Natives.C_SignEncryptUpdate(session, ToArray(part), part.Count, encryptedPartBytes, ref pEncryptedPartLen);

    if (rc != 0)
      return rc;

    for (int i = 0; i < pEncryptedPartLen; ++i)
      encryptedPart.Add(encryptedPartBytes[i]);

    return rc;
  }

  public override int C_DecryptInit(int session, Mechanism mechanism, int key)
  {
    RawMechanism natMechanism = new RawMechanism();
    natMechanism.Mechanism = (uint)mechanism.MechanismType;
    natMechanism.Parameter = IntPtr.Zero;
    natMechanism.ParameterLen = 0;

    IntPtr pParam = ToStructArray(mechanism.Parameter, ref natMechanism);

    int rc = m_Natives.C_DecryptInit(session, ref natMechanism, key);

    FreeMechanismParameter(pParam);
    return rc;
  }

  public override int C_DecryptUpdate(int session, IList<byte> encryptedPart, IList<byte> part)
  {
    int pPartLen = 0;
    // Length query first, then the decrypted part is fetched into a buffer of that size.
    int rc = m_Natives.C_DecryptUpdate(session, ToArray(encryptedPart), encryptedPart.Count, null, ref pPartLen);
    if (rc != 0)
      return rc;

    byte[] partBytes = new byte[pPartLen];
    rc = m_Natives.C_DecryptUpdate(session, ToArray(encryptedPart), encryptedPart.Count, partBytes, ref pPartLen);

    if (rc != 0)
      return rc;

    for (int i = 0; i < pPartLen; ++i)
      part.Add(partBytes[i]);

    return rc;
  }

  public override int C_DecryptDigestUpdate(int session, IList<byte> encryptedPart, IList<byte> part)
  {
    int pPartLen = 0;
    // Same two-call pattern as C_DecryptUpdate.
    int rc = m_Natives.C_DecryptDigestUpdate(session, ToArray(encryptedPart), encryptedPart.Count, null, ref pPartLen);
    if (rc != 0)
      return rc;

    byte[] partBytes = new byte[pPartLen];
    rc = m_Natives.C_DecryptDigestUpdate(session, ToArray(encryptedPart), encryptedPart.Count, partBytes, ref pPartLen);

    if (rc != 0)
      return rc;

    for (int i = 0; i < pPartLen; ++i)
      part.Add(partBytes[i]);

    return rc;
  }

  public override int C_DecryptFinal(int session, IList<byte> lastPart)
  {
    int pLastPartLen = 0;
    // Same two-call length query as the other Final methods.
    int rc = m_Natives.C_DecryptFinal(session, null, ref pLastPartLen);
    if (rc != 0)
      return rc;

    byte[] lastPartBytes = new byte[pLastPartLen];
    rc = m_Natives.C_DecryptFinal(session, lastPartBytes, ref pLastPartLen);

    if (rc != 0)
      return rc;

    for (int i = 0; i < pLastPartLen; ++i)
      lastPart.Add(lastPartBytes[i]);

    return rc;
  }

  public override int C_Decrypt(int session, IList<byte> encryptedData, IList<byte> data)
  {
    int pDataLen = 0;
    // ToArray(encryptedData) runs for both calls, so the input is converted twice.
    int rc = m_Natives.C_Decrypt(session, ToArray(encryptedData), encryptedData.Count, null, ref pDataLen);
    if (rc != 0)
      return rc;

    byte[] dataBytes = new byte[pDataLen];
    rc = m_Natives.C_Decrypt(session, ToArray(encryptedData), encryptedData.Count, dataBytes, ref pDataLen);

    if (rc != 0)
      return rc;

    for (int i = 0; i < pDataLen; ++i)
      data.Add(dataBytes[i]);

    return rc;
  }

  public override int C_DecryptVerifyUpdate(int session, IList<byte> encryptedPart, IList<byte> part)
  {
    int pPartLen = 0;
    // Same two-call pattern as C_DecryptUpdate.
    int rc = m_Natives.C_DecryptVerifyUpdate(session, ToArray(encryptedPart), encryptedPart.Count, null, ref pPartLen);
    if (rc != 0)
      return rc;

    byte[] partBytes = new byte[pPartLen];
    rc = m_Natives.C_DecryptVerifyUpdate(session, ToArray(encryptedPart), encryptedPart.Count, partBytes, ref pPartLen);

    if (rc != 0)
      return rc;

    for (int i = 0; i < pPartLen; ++i)
      part.Add(partBytes[i]);

    return rc;
  }

  public override int C_WrapKey(int session, Mechanism mechanism, int wrappingKey, int key, IList<byte> wrappedKey)
  {
    RawMechanism natMechanism = new RawMechanism();
    natMechanism.Mechanism = (uint)mechanism.MechanismType;
    natMechanism.Parameter = IntPtr.Zero;
    natMechanism.ParameterLen = 0;

    // The parameter memory must outlive both native calls, so it is freed on the early-return path
    // and at the end.
    IntPtr pParam = ToStructArray(mechanism.Parameter, ref natMechanism);

    int pulWrappedKeyLen = 0;
    int rc = m_Natives.C_WrapKey(session, ref natMechanism, wrappingKey, key, null, ref pulWrappedKeyLen);
    if (rc != 0)
    {
      FreeMechanismParameter(pParam);
      return rc;
    }

    byte[] wrappedKeyBytes = new byte[pulWrappedKeyLen];
    rc = m_Natives.C_WrapKey(session, ref natMechanism, wrappingKey, key, wrappedKeyBytes, ref pulWrappedKeyLen);

    // wrappedKey gets bytes only when the second call succeeds.
    if (rc == 0)
    {
      for (int i = 0; i < pulWrappedKeyLen; ++i)
        wrappedKey.Add(wrappedKeyBytes[i]);
    }

    FreeMechanismParameter(pParam);
    return rc;
  }

  public override int C_UnwrapKey(int session, Mechanism mechanism, int unwrappingKey, IList<byte> wrappedKey, ICollection template, out int key)
  {
    key = 0;

    if (template.Count == 0)
      return (int)CryptokiException.CKR_TEMPLATE_INCOMPLETE;

    AttributeTemplate[] ckeTemplate = new AttributeTemplate[template.Count];
    // Template and mechanism parameter are both built before the call and both released after it,
    // whatever rc is.
    ToStructArray(template, ckeTemplate);

    RawMechanism natMechanism = new RawMechanism();
    natMechanism.Mechanism = (uint)mechanism.MechanismType;
    natMechanism.Parameter = IntPtr.Zero;
    natMechanism.ParameterLen = 0;

    IntPtr pParam = ToStructArray(mechanism.Parameter, ref natMechanism);

    int pKey = 0;

    int rc = m_Natives.C_UnwrapKey(session, ref natMechanism, unwrappingKey, ToArray(wrappedKey), wrappedKey.Count, ckeTemplate, template.Count, ref pKey);

    // Assigned even when rc is an error.
    key = pKey;

    FreeAttributesValues(ckeTemplate);
    FreeMechanismParameter(pParam);
    return rc;
  }

  public override int C_DigestKey(int session, int key)
  {
    int rc = m_Natives.C_DigestKey(session, key);
    return rc;
  }

  public override int C_DeriveKey(int session, Mechanism mechanism, int baseKey, ICollection template, out int derivedKey)
  {
    derivedKey = 0;

    if (template.Count == 0)
      return (int)CryptokiException.CKR_TEMPLATE_INCOMPLETE;

    AttributeTemplate[] ckeTemplate = new AttributeTemplate[template.Count];
    // Same setup and release order as C_UnwrapKey, without wrapped input.
    ToStructArray(template, ckeTemplate);

    RawMechanism natMechanism = new RawMechanism();
    natMechanism.Mechanism = (uint)mechanism.MechanismType;
    natMechanism.Parameter = IntPtr.Zero;
    natMechanism.ParameterLen = 0;

    IntPtr pParam = ToStructArray(mechanism.Parameter, ref natMechanism);

    int pDerivedKey = 0;

    int rc = m_Natives.C_DeriveKey(session, ref natMechanism, baseKey, ckeTemplate, template.Count, ref pDerivedKey);

    // Assigned even when rc is an error.
    derivedKey = pDerivedKey;

    FreeMechanismParameter(pParam);
    FreeAttributesValues(ckeTemplate);
    return rc;
  }

  public override int C_GenerateKey(int session, Mechanism mechanism, ICollection template, out int key)
  {
    key = 0;

    if (template.Count == 0)
      return (int)CryptokiException.CKR_TEMPLATE_INCOMPLETE;

    AttributeTemplate[] ckeTemplate = new AttributeTemplate[template.Count];
    // Same template and mechanism handling as C_DeriveKey.
    ToStructArray(template, ckeTemplate);

    RawMechanism natMechanism = new RawMechanism();
    natMechanism.Mechanism = (uint)mechanism.MechanismType;
    natMechanism.Parameter = IntPtr.Zero;
    natMechanism.ParameterLen = 0;

    IntPtr pParam = ToStructArray(mechanism.Parameter, ref natMechanism);

    int pKey = 0;

    int rc = m_Natives.C_GenerateKey(session, ref natMechanism, ckeTemplate, template.Count, ref pKey);

    key = pKey;

    FreeMechanismParameter(pParam);

    FreeAttributesValues(ckeTemplate);
    return rc;
  }

  public override int C_GenerateKeyPair(int session, Mechanism mechanism, ICollection publicKeyTemplate, ICollection privateKeyTemplate, out int publicKey, out int privateKey)
  {
    privateKey = 0;
    publicKey = 0;
    // Both templates must be non-empty; either empty gives CKR_TEMPLATE_INCOMPLETE with both
    // outputs 0.
    if (publicKeyTemplate.Count == 0 || privateKeyTemplate.Count == 0)
      return (int)CryptokiException.CKR_TEMPLATE_INCOMPLETE;

    AttributeTemplate[] ckeTemplatePr = new AttributeTemplate[privateKeyTemplate.Count];
    AttributeTemplate[] ckeTemplatePu = new AttributeTemplate[publicKeyTemplate.Count];
    // Each template gets its own native array, and the native call takes the public one first.
    ToStructArray(publicKeyTemplate, ckeTemplatePu);
    ToStructArray(privateKeyTemplate, ckeTemplatePr);

    RawMechanism natMechanism = new RawMechanism();
    natMechanism.Mechanism = (uint)mechanism.MechanismType;
    natMechanism.Parameter = IntPtr.Zero;
    natMechanism.ParameterLen = 0;

    IntPtr pParam = ToStructArray(mechanism.Parameter, ref natMechanism);

    int pPublicKey = 0;
    int pPrivateKey = 0;

    int rc = m_Natives.C_GenerateKeyPair(session, ref natMechanism, ckeTemplatePu, publicKeyTemplate.Count, ckeTemplatePr, privateKeyTemplate.Count, ref pPublicKey, ref pPrivateKey);

    // Both handles are copied back even when rc is an error.
    privateKey = pPrivateKey;
    publicKey = pPublicKey;

    FreeMechanismParameter(pParam);
    // Both templates and the parameter are released regardless of rc.
    FreeAttributesValues(ckeTemplatePu);
    FreeAttributesValues(ckeTemplatePr);

    return rc;
  }

  public override int C_CancelFunction(int session)
  {
    // Passed straight to the library.
    return m_Natives.C_CancelFunction(session);
  }

  public override int C_GetFunctionStatus(int session)
  {
    return m_Natives.C_GetFunctionStatus(session);
  }

  public override int C_InitToken(int session, IList<byte> oldPIN, String label)
  {
    // The label is UTF-8 encoded and blank padded to the 32 bytes that the library reads; a null
    // oldPIN throws.
    int rc = m_Natives.C_InitToken(session, ToArray(oldPIN), oldPIN.Count, Encoding.UTF8.GetBytes(label.PadRight(32)));
    return rc;
  }

  public override int C_GenerateRandom(int session, IList<byte> randomData, int length)
  {
    // The buffer size equals length, so a negative length throws before the native call;
    // randomData gets bytes only on success.
    byte[] randomBytes = new byte[length];
    int rc = m_Natives.C_GenerateRandom(session, randomBytes, length);

    if (rc == 0)
    {
      for (int i = 0; i < length; ++i)
        randomData.Add(randomBytes[i]);
    }

    return rc;
  }

  public override int C_SeedRandom(int session, IList<byte> seed)
  {
    int rc = m_Natives.C_SeedRandom(session, ToArray(seed), seed.Count);
    return rc;
  }

  public override int C_GetOperationState(int session, IList<byte> operationState)
  {
    // Single call with a fixed 1024-byte buffer and no length query, so a larger state makes the
    // library return an error and nothing is appended.
    int pOperationStateLen = 1024;
    byte[] operationStateBytes = new byte[pOperationStateLen];
    int rc = m_Natives.C_GetOperationState(session, operationStateBytes, ref pOperationStateLen);

    if (rc == 0)
    {
      // Appends only the length the library wrote back.
      for (int i = 0; i < pOperationStateLen; ++i)
        operationState.Add(operationStateBytes[i]);
    }

    return rc;
  }

  public override int C_SetOperationState(int session, IList<byte> operationState, int encryptionKey, int authenticationKey)
  {
    // The state bytes and both key handles are passed straight to the library.
    int rc = m_Natives.C_SetOperationState(session, ToArray(operationState), operationState.Count, encryptionKey, authenticationKey);
    return rc;
  }
}
