/*
 * Stand-in PKCS#11 token for Jaldelio.NCryptoki: a small PKCS#11 module that hands every call on
 * to SoftHSM2, a software token, in place of a smart card's or an HSM's driver.
 *
 * The library speaks the binary interface that SLCryptoki.cs and Parameters/Cryptoki.cs declare:
 * every CK_ULONG (handles, counts, lengths, flags, types) is 32 bits, and every structure, the
 * function table too, is packed to one byte. SoftHSM2 uses the platform's CK_ULONG and natural
 * alignment. So C_GetFunctionList returns a table in the library's layout, and each function
 * converts its arguments between the two and calls the same function of SoftHSM2.
 *
 * SoftHSM2 is loaded from $SOFTHSM2_MODULE, by default Debian's /usr/lib/softhsm/libsofthsm2.so;
 * it reads its token folder from the file that $SOFTHSM2_CONF names.
 */
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <p11-kit/pkcs11.h>

typedef uint32_t U32;

#pragma pack(push, 1)
typedef struct { CK_VERSION cryptokiVersion; CK_UTF8CHAR manufacturerID[32]; U32 flags;
                 CK_UTF8CHAR libraryDescription[32]; CK_VERSION libraryVersion; } INFO32;
typedef struct { CK_UTF8CHAR slotDescription[64]; CK_UTF8CHAR manufacturerID[32]; U32 flags;
                 CK_VERSION hardwareVersion, firmwareVersion; } SLOT_INFO32;
typedef struct { CK_UTF8CHAR label[32], manufacturerID[32], model[16], serialNumber[16];
                 U32 flags, maxSessionCount, sessionCount, maxRwSessionCount, rwSessionCount,
                     maxPinLen, minPinLen, totalPublicMemory, freePublicMemory,
                     totalPrivateMemory, freePrivateMemory;
                 CK_VERSION hardwareVersion, firmwareVersion; CK_UTF8CHAR utcTime[16]; } TOKEN_INFO32;
typedef struct { U32 minKeySize, maxKeySize, flags; } MECHANISM_INFO32;
typedef struct { U32 slotID, state, flags, deviceError; } SESSION_INFO32;
typedef struct { void *createMutex, *destroyMutex, *lockMutex, *unlockMutex; U32 flags;
                 void *reserved; } INITIALIZE_ARGS32;
typedef struct { U32 mechanism; void *parameter; U32 parameterLen; } MECHANISM32;
typedef struct { U32 type; void *value; U32 valueLen; } ATTRIBUTE32;
typedef struct { CK_VERSION version; void *functions[68]; } FUNCTION_LIST32;
#pragma pack(pop)

static CK_FUNCTION_LIST_PTR softhsm;

/* Attributes whose value is a CK_ULONG, or an array of them: 4 bytes each on the library's side. */
static int is_ulong(U32 type)
{
    switch (type) {
    case CKA_CLASS: case CKA_CERTIFICATE_TYPE: case CKA_CERTIFICATE_CATEGORY:
    case CKA_JAVA_MIDP_SECURITY_DOMAIN: case CKA_NAME_HASH_ALGORITHM: case CKA_KEY_TYPE:
    case CKA_MODULUS_BITS: case CKA_PRIME_BITS: case CKA_SUB_PRIME_BITS: case CKA_VALUE_BITS:
    case CKA_VALUE_LEN: case CKA_KEY_GEN_MECHANISM: case CKA_AUTH_PIN_FLAGS: case CKA_OTP_FORMAT:
    case CKA_OTP_LENGTH: case CKA_OTP_TIME_INTERVAL: case CKA_OTP_CHALLENGE_REQUIREMENT:
    case CKA_OTP_TIME_REQUIREMENT: case CKA_OTP_COUNTER_REQUIREMENT: case CKA_OTP_PIN_REQUIREMENT:
    case CKA_HW_FEATURE_TYPE: case CKA_PIXEL_X: case CKA_PIXEL_Y: case CKA_RESOLUTION:
    case CKA_CHAR_ROWS: case CKA_CHAR_COLUMNS: case CKA_BITS_PER_PIXEL: case CKA_MECHANISM_TYPE:
    case CKA_ALLOWED_MECHANISMS:
        return 1;
    }
    return 0;
}

static void narrow(void *to, const CK_ULONG *from, CK_ULONG count)
{
    for (CK_ULONG i = 0; i < count; i++) {
        U32 value = (U32)from[i];
        memcpy((char *)to + 4 * i, &value, 4);
    }
}

/* The library's template in SoftHSM2's layout; free_template releases it. */
static CK_ATTRIBUTE *widen_template(const ATTRIBUTE32 *template, U32 count)
{
    CK_ATTRIBUTE *wide = calloc(count + 1, sizeof *wide);
    for (U32 i = 0; i < count; i++) {
        wide[i].type = template[i].type;
        wide[i].pValue = template[i].value;
        wide[i].ulValueLen = template[i].valueLen;
        if (is_ulong(template[i].type) && template[i].value) {
            CK_ULONG n = template[i].valueLen / 4;
            CK_ULONG *values = malloc((n + 1) * sizeof *values);
            for (CK_ULONG j = 0; j < n; j++) {
                U32 value;
                memcpy(&value, (char *)template[i].value + 4 * j, 4);
                values[j] = value;
            }
            wide[i].pValue = values;
            wide[i].ulValueLen = n * sizeof *values;
        }
    }
    return wide;
}

static void free_template(CK_ATTRIBUTE *wide, const ATTRIBUTE32 *template, U32 count)
{
    for (U32 i = 0; i < count; i++)
        if (wide[i].pValue != template[i].value)
            free(wide[i].pValue);
    free(wide);
}

static CK_MECHANISM widen_mechanism(const MECHANISM32 *mechanism)
{
    CK_MECHANISM wide = { mechanism->mechanism, mechanism->parameter, mechanism->parameterLen };
    return wide;
}

static CK_RV P_Initialize(INITIALIZE_ARGS32 *args)
{
    if (!args)
        return softhsm->C_Initialize(NULL);
    CK_C_INITIALIZE_ARGS wide = { args->createMutex, args->destroyMutex, args->lockMutex,
                                  args->unlockMutex, args->flags, args->reserved };
    return softhsm->C_Initialize(&wide);
}

static CK_RV P_Finalize(void *reserved)
{
    return softhsm->C_Finalize(reserved);
}

static CK_RV P_GetInfo(INFO32 *info)
{
    CK_INFO wide;
    CK_RV rv = softhsm->C_GetInfo(&wide);
    if (rv == CKR_OK) {
        info->cryptokiVersion = wide.cryptokiVersion;
        memcpy(info->manufacturerID, wide.manufacturerID, 32);
        info->flags = wide.flags;
        memcpy(info->libraryDescription, wide.libraryDescription, 32);
        info->libraryVersion = wide.libraryVersion;
    }
    return rv;
}

/* Slot, mechanism and object-handle lists: asked for in CK_ULONGs, handed back in 32 bits. */
#define ULONG_LIST(call, list, count)                                       \
    CK_ULONG n = *(count);                                                  \
    CK_ULONG *wide = (list) ? malloc((n + 1) * sizeof *wide) : NULL;        \
    CK_RV rv = call;                                                        \
    if (rv == CKR_OK && (list))                                             \
        narrow(list, wide, n);                                              \
    *(count) = (U32)n;                                                      \
    free(wide);                                                             \
    return rv;

static CK_RV P_GetSlotList(U32 tokenPresent, U32 *list, U32 *count)
{
    ULONG_LIST(softhsm->C_GetSlotList((CK_BBOOL)tokenPresent, wide, &n), list, count)
}

static CK_RV P_GetSlotInfo(U32 slot, SLOT_INFO32 *info)
{
    CK_SLOT_INFO wide;
    CK_RV rv = softhsm->C_GetSlotInfo(slot, &wide);
    if (rv == CKR_OK) {
        memcpy(info->slotDescription, wide.slotDescription, 64);
        memcpy(info->manufacturerID, wide.manufacturerID, 32);
        info->flags = wide.flags;
        info->hardwareVersion = wide.hardwareVersion;
        info->firmwareVersion = wide.firmwareVersion;
    }
    return rv;
}

static CK_RV P_GetTokenInfo(U32 slot, TOKEN_INFO32 *info)
{
    CK_TOKEN_INFO wide;
    CK_RV rv = softhsm->C_GetTokenInfo(slot, &wide);
    if (rv == CKR_OK) {
        memcpy(info->label, wide.label, 32);
        memcpy(info->manufacturerID, wide.manufacturerID, 32);
        memcpy(info->model, wide.model, 16);
        memcpy(info->serialNumber, wide.serialNumber, 16);
        info->flags = wide.flags;
        info->maxSessionCount = wide.ulMaxSessionCount;
        info->sessionCount = wide.ulSessionCount;
        info->maxRwSessionCount = wide.ulMaxRwSessionCount;
        info->rwSessionCount = wide.ulRwSessionCount;
        info->maxPinLen = wide.ulMaxPinLen;
        info->minPinLen = wide.ulMinPinLen;
        info->totalPublicMemory = wide.ulTotalPublicMemory;
        info->freePublicMemory = wide.ulFreePublicMemory;
        info->totalPrivateMemory = wide.ulTotalPrivateMemory;
        info->freePrivateMemory = wide.ulFreePrivateMemory;
        info->hardwareVersion = wide.hardwareVersion;
        info->firmwareVersion = wide.firmwareVersion;
        memcpy(info->utcTime, wide.utcTime, 16);
    }
    return rv;
}

static CK_RV P_GetMechanismList(U32 slot, U32 *list, U32 *count)
{
    ULONG_LIST(softhsm->C_GetMechanismList(slot, wide, &n), list, count)
}

static CK_RV P_GetMechanismInfo(U32 slot, U32 type, MECHANISM_INFO32 *info)
{
    CK_MECHANISM_INFO wide;
    CK_RV rv = softhsm->C_GetMechanismInfo(slot, type, &wide);
    if (rv == CKR_OK) {
        info->minKeySize = wide.ulMinKeySize;
        info->maxKeySize = wide.ulMaxKeySize;
        info->flags = wide.flags;
    }
    return rv;
}

static CK_RV P_InitToken(U32 slot, CK_UTF8CHAR *pin, U32 pinLen, CK_UTF8CHAR *label)
{
    return softhsm->C_InitToken(slot, pin, pinLen, label);
}

static CK_RV P_InitPIN(U32 session, CK_UTF8CHAR *pin, U32 pinLen)
{
    return softhsm->C_InitPIN(session, pin, pinLen);
}

static CK_RV P_SetPIN(U32 session, CK_UTF8CHAR *oldPin, U32 oldLen, CK_UTF8CHAR *newPin, U32 newLen)
{
    return softhsm->C_SetPIN(session, oldPin, oldLen, newPin, newLen);
}

static CK_RV P_OpenSession(U32 slot, U32 flags, void *application, CK_NOTIFY notify, U32 *session)
{
    CK_SESSION_HANDLE wide;
    CK_RV rv = softhsm->C_OpenSession(slot, flags, application, notify, &wide);
    if (rv == CKR_OK)
        *session = (U32)wide;
    return rv;
}

static CK_RV P_GetSessionInfo(U32 session, SESSION_INFO32 *info)
{
    CK_SESSION_INFO wide;
    CK_RV rv = softhsm->C_GetSessionInfo(session, &wide);
    if (rv == CKR_OK) {
        info->slotID = wide.slotID;
        info->state = wide.state;
        info->flags = wide.flags;
        info->deviceError = wide.ulDeviceError;
    }
    return rv;
}

static CK_RV P_SetOperationState(U32 session, CK_BYTE *state, U32 stateLen, U32 encryptionKey, U32 authenticationKey)
{
    return softhsm->C_SetOperationState(session, state, stateLen, encryptionKey, authenticationKey);
}

static CK_RV P_Login(U32 session, U32 userType, CK_UTF8CHAR *pin, U32 pinLen)
{
    return softhsm->C_Login(session, userType, pin, pinLen);
}

static CK_RV P_CreateObject(U32 session, ATTRIBUTE32 *template, U32 count, U32 *object)
{
    CK_OBJECT_HANDLE wide = 0;
    CK_ATTRIBUTE *attributes = widen_template(template, count);
    CK_RV rv = softhsm->C_CreateObject(session, attributes, count, &wide);
    free_template(attributes, template, count);
    *object = (U32)wide;
    return rv;
}

static CK_RV P_CopyObject(U32 session, U32 object, ATTRIBUTE32 *template, U32 count, U32 *copy)
{
    CK_OBJECT_HANDLE wide = 0;
    CK_ATTRIBUTE *attributes = widen_template(template, count);
    CK_RV rv = softhsm->C_CopyObject(session, object, attributes, count, &wide);
    free_template(attributes, template, count);
    *copy = (U32)wide;
    return rv;
}

static CK_RV P_DestroyObject(U32 session, U32 object)
{
    return softhsm->C_DestroyObject(session, object);
}

static CK_RV P_GetObjectSize(U32 session, U32 object, U32 *size)
{
    CK_ULONG wide = 0;
    CK_RV rv = softhsm->C_GetObjectSize(session, object, &wide);
    *size = (U32)wide;
    return rv;
}

/* Values and lengths come back converted: a CK_ULONG value in 4 bytes, CK_UNAVAILABLE_INFORMATION
 * as 0xFFFFFFFF. */
static CK_RV P_GetAttributeValue(U32 session, U32 object, ATTRIBUTE32 *template, U32 count)
{
    CK_ATTRIBUTE *wide = calloc(count + 1, sizeof *wide);
    for (U32 i = 0; i < count; i++) {
        wide[i].type = template[i].type;
        if (template[i].value) {
            wide[i].ulValueLen = is_ulong(template[i].type) ? template[i].valueLen / 4 * sizeof(CK_ULONG) : template[i].valueLen;
            wide[i].pValue = is_ulong(template[i].type) ? malloc(wide[i].ulValueLen + 1) : template[i].value;
        }
    }
    CK_RV rv = softhsm->C_GetAttributeValue(session, object, wide, count);
    for (U32 i = 0; i < count; i++) {
        int convert = is_ulong(template[i].type) && wide[i].ulValueLen != CK_UNAVAILABLE_INFORMATION;
        if (convert && template[i].value)
            narrow(template[i].value, wide[i].pValue, wide[i].ulValueLen / sizeof(CK_ULONG));
        template[i].valueLen = convert ? wide[i].ulValueLen / sizeof(CK_ULONG) * 4 : (U32)wide[i].ulValueLen;
        if (wide[i].pValue != template[i].value)
            free(wide[i].pValue);
    }
    free(wide);
    return rv;
}

static CK_RV P_SetAttributeValue(U32 session, U32 object, ATTRIBUTE32 *template, U32 count)
{
    CK_ATTRIBUTE *attributes = widen_template(template, count);
    CK_RV rv = softhsm->C_SetAttributeValue(session, object, attributes, count);
    free_template(attributes, template, count);
    return rv;
}

static CK_RV P_FindObjectsInit(U32 session, ATTRIBUTE32 *template, U32 count)
{
    CK_ATTRIBUTE *attributes = widen_template(template, count);
    CK_RV rv = softhsm->C_FindObjectsInit(session, attributes, count);
    free_template(attributes, template, count);
    return rv;
}

static CK_RV P_FindObjects(U32 session, U32 *objects, U32 maxCount, U32 *count)
{
    *count = maxCount;
    ULONG_LIST(softhsm->C_FindObjects(session, wide, maxCount, &n), objects, count)
}

/* The calls that only take a session (or slot) handle, bytes, or a mechanism and a key. */
#define HANDLE_CALL(name)                                                   \
    static CK_RV P_##name(U32 handle) { return softhsm->C_##name(handle); }
#define BYTES_IN(name)                                                      \
    static CK_RV P_##name(U32 session, CK_BYTE *data, U32 dataLen)         \
    { return softhsm->C_##name(session, data, dataLen); }
#define BYTES_OUT(name)                                                     \
    static CK_RV P_##name(U32 session, CK_BYTE *out, U32 *outLen)          \
    {                                                                       \
        CK_ULONG n = *outLen;                                               \
        CK_RV rv = softhsm->C_##name(session, out, &n);                     \
        *outLen = (U32)n;                                                   \
        return rv;                                                          \
    }
#define BYTES_IN_OUT(name)                                                  \
    static CK_RV P_##name(U32 session, CK_BYTE *in, U32 inLen, CK_BYTE *out, U32 *outLen) \
    {                                                                       \
        CK_ULONG n = *outLen;                                               \
        CK_RV rv = softhsm->C_##name(session, in, inLen, out, &n);          \
        *outLen = (U32)n;                                                   \
        return rv;                                                          \
    }
#define MECHANISM_INIT(name)                                                \
    static CK_RV P_##name(U32 session, MECHANISM32 *mechanism, U32 key)    \
    {                                                                       \
        CK_MECHANISM wide = widen_mechanism(mechanism);                     \
        return softhsm->C_##name(session, &wide, key);                      \
    }

HANDLE_CALL(CloseSession)
HANDLE_CALL(CloseAllSessions)
HANDLE_CALL(Logout)
HANDLE_CALL(FindObjectsFinal)
HANDLE_CALL(GetFunctionStatus)
HANDLE_CALL(CancelFunction)
BYTES_IN(DigestUpdate)
BYTES_IN(SignUpdate)
BYTES_IN(VerifyUpdate)
BYTES_IN(VerifyFinal)
BYTES_IN(SeedRandom)
BYTES_IN(GenerateRandom)
BYTES_OUT(GetOperationState)
BYTES_OUT(EncryptFinal)
BYTES_OUT(DecryptFinal)
BYTES_OUT(DigestFinal)
BYTES_OUT(SignFinal)
BYTES_IN_OUT(Encrypt)
BYTES_IN_OUT(EncryptUpdate)
BYTES_IN_OUT(Decrypt)
BYTES_IN_OUT(DecryptUpdate)
BYTES_IN_OUT(Digest)
BYTES_IN_OUT(Sign)
BYTES_IN_OUT(SignRecover)
BYTES_IN_OUT(VerifyRecover)
BYTES_IN_OUT(DigestEncryptUpdate)
BYTES_IN_OUT(DecryptDigestUpdate)
BYTES_IN_OUT(SignEncryptUpdate)
BYTES_IN_OUT(DecryptVerifyUpdate)
MECHANISM_INIT(EncryptInit)
MECHANISM_INIT(DecryptInit)
MECHANISM_INIT(SignInit)
MECHANISM_INIT(SignRecoverInit)
MECHANISM_INIT(VerifyInit)
MECHANISM_INIT(VerifyRecoverInit)

static CK_RV P_DigestInit(U32 session, MECHANISM32 *mechanism)
{
    CK_MECHANISM wide = widen_mechanism(mechanism);
    return softhsm->C_DigestInit(session, &wide);
}

static CK_RV P_DigestKey(U32 session, U32 key)
{
    return softhsm->C_DigestKey(session, key);
}

static CK_RV P_Verify(U32 session, CK_BYTE *data, U32 dataLen, CK_BYTE *signature, U32 signatureLen)
{
    return softhsm->C_Verify(session, data, dataLen, signature, signatureLen);
}

static CK_RV P_GenerateKey(U32 session, MECHANISM32 *mechanism, ATTRIBUTE32 *template, U32 count, U32 *key)
{
    CK_MECHANISM wide = widen_mechanism(mechanism);
    CK_OBJECT_HANDLE handle = 0;
    CK_ATTRIBUTE *attributes = widen_template(template, count);
    CK_RV rv = softhsm->C_GenerateKey(session, &wide, attributes, count, &handle);
    free_template(attributes, template, count);
    *key = (U32)handle;
    return rv;
}

static CK_RV P_GenerateKeyPair(U32 session, MECHANISM32 *mechanism, ATTRIBUTE32 *publicTemplate, U32 publicCount,
                               ATTRIBUTE32 *privateTemplate, U32 privateCount, U32 *publicKey, U32 *privateKey)
{
    CK_MECHANISM wide = widen_mechanism(mechanism);
    CK_OBJECT_HANDLE publicHandle = 0, privateHandle = 0;
    CK_ATTRIBUTE *publicAttributes = widen_template(publicTemplate, publicCount);
    CK_ATTRIBUTE *privateAttributes = widen_template(privateTemplate, privateCount);
    CK_RV rv = softhsm->C_GenerateKeyPair(session, &wide, publicAttributes, publicCount,
                                          privateAttributes, privateCount, &publicHandle, &privateHandle);
    free_template(publicAttributes, publicTemplate, publicCount);
    free_template(privateAttributes, privateTemplate, privateCount);
    *publicKey = (U32)publicHandle;
    *privateKey = (U32)privateHandle;
    return rv;
}

static CK_RV P_WrapKey(U32 session, MECHANISM32 *mechanism, U32 wrappingKey, U32 key, CK_BYTE *wrapped, U32 *wrappedLen)
{
    CK_MECHANISM wide = widen_mechanism(mechanism);
    CK_ULONG n = *wrappedLen;
    CK_RV rv = softhsm->C_WrapKey(session, &wide, wrappingKey, key, wrapped, &n);
    *wrappedLen = (U32)n;
    return rv;
}

static CK_RV P_UnwrapKey(U32 session, MECHANISM32 *mechanism, U32 unwrappingKey, CK_BYTE *wrapped, U32 wrappedLen,
                         ATTRIBUTE32 *template, U32 count, U32 *key)
{
    CK_MECHANISM wide = widen_mechanism(mechanism);
    CK_OBJECT_HANDLE handle = 0;
    CK_ATTRIBUTE *attributes = widen_template(template, count);
    CK_RV rv = softhsm->C_UnwrapKey(session, &wide, unwrappingKey, wrapped, wrappedLen, attributes, count, &handle);
    free_template(attributes, template, count);
    *key = (U32)handle;
    return rv;
}

static CK_RV P_DeriveKey(U32 session, MECHANISM32 *mechanism, U32 baseKey, ATTRIBUTE32 *template, U32 count, U32 *key)
{
    CK_MECHANISM wide = widen_mechanism(mechanism);
    CK_OBJECT_HANDLE handle = 0;
    CK_ATTRIBUTE *attributes = widen_template(template, count);
    CK_RV rv = softhsm->C_DeriveKey(session, &wide, baseKey, attributes, count, &handle);
    free_template(attributes, template, count);
    *key = (U32)handle;
    return rv;
}

static CK_RV P_WaitForSlotEvent(U32 flags, U32 *slot, void *reserved)
{
    CK_SLOT_ID wide = 0;
    CK_RV rv = softhsm->C_WaitForSlotEvent(flags, &wide, reserved);
    *slot = (U32)wide;
    return rv;
}

CK_RV C_GetFunctionList(CK_FUNCTION_LIST_PTR_PTR list);

/* In the order of the library's FunctionList. */
static FUNCTION_LIST32 table = { { 2, 20 }, {
    P_Initialize, P_Finalize, P_GetInfo, C_GetFunctionList, P_GetSlotList, P_GetSlotInfo,
    P_GetTokenInfo, P_GetMechanismList, P_GetMechanismInfo, P_InitToken, P_InitPIN, P_SetPIN,
    P_OpenSession, P_CloseSession, P_CloseAllSessions, P_GetSessionInfo, P_GetOperationState,
    P_SetOperationState, P_Login, P_Logout, P_CreateObject, P_CopyObject, P_DestroyObject,
    P_GetObjectSize, P_GetAttributeValue, P_SetAttributeValue, P_FindObjectsInit, P_FindObjects,
    P_FindObjectsFinal, P_EncryptInit, P_Encrypt, P_EncryptUpdate, P_EncryptFinal, P_DecryptInit,
    P_Decrypt, P_DecryptUpdate, P_DecryptFinal, P_DigestInit, P_Digest, P_DigestUpdate,
    P_DigestKey, P_DigestFinal, P_SignInit, P_Sign, P_SignUpdate, P_SignFinal, P_SignRecoverInit,
    P_SignRecover, P_VerifyInit, P_Verify, P_VerifyUpdate, P_VerifyFinal, P_VerifyRecoverInit,
    P_VerifyRecover, P_DigestEncryptUpdate, P_DecryptDigestUpdate, P_SignEncryptUpdate,
    P_DecryptVerifyUpdate, P_GenerateKey, P_GenerateKeyPair, P_WrapKey, P_UnwrapKey, P_DeriveKey,
    P_SeedRandom, P_GenerateRandom, P_GetFunctionStatus, P_CancelFunction, P_WaitForSlotEvent } };

/* Loads SoftHSM2 and hands out the table in the library's layout. */
CK_RV C_GetFunctionList(CK_FUNCTION_LIST_PTR_PTR list)
{
    if (!softhsm) {
        const char *path = getenv("SOFTHSM2_MODULE");
        void *module = dlopen(path ? path : "/usr/lib/softhsm/libsofthsm2.so", RTLD_NOW);
        CK_C_GetFunctionList getFunctionList = module ? (CK_C_GetFunctionList)dlsym(module, "C_GetFunctionList") : NULL;
        if (!getFunctionList || getFunctionList(&softhsm) != CKR_OK)
            return CKR_GENERAL_ERROR;
    }
    *list = (CK_FUNCTION_LIST_PTR)(void *)&table;
    return CKR_OK;
}
