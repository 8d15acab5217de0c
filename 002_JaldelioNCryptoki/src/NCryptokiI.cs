/*
 * Declares the abstract set of PKCS#11 calls that the scriptable classes go through, plus a small
 * buffered file logger. Every INCryptokiMngd method returns the library's integer result code.
 * Results travel back through objects or collections the caller passes in, or through out
 * parameters for handles, sizes and IDs. Cryptoki attaches a NativeCryptokiProvider through this
 * surface and hands the same instance to the wrappers it creates. LogWriter keeps one static queue
 * of Log entries: each message is queued under a lock, and the queue is written out when it
 * reaches QueueSize or when MaxLogAge seconds have passed since the last age-driven flush.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using System.IO;

namespace Jaldelio.NCryptoki
{
    /// <summary>
    /// Each abstract member mirrors one PKCS#11 function by name. Cryptoki treats zero as success
    /// and any other returned value as an error code.
    /// </summary>
    public abstract class INCryptokiMngd
    {
        /// <summary>
        /// Cryptoki calls this once from its constructor and throws on any nonzero result; the
        /// licensee and product key travel with the library path in this one call.
        /// </summary>
        public abstract int Attach2NativeCryptoki(string strCryptokiLib,
                                                  string strLicensee,
                                                  string strProductKey);

        public abstract int Detach();

        public abstract int C_Initialize(bool multithreading);

        /// <summary>
        /// The pointer is the standard's reserved argument; Cryptoki's Finalize passes IntPtr.Zero.
        /// </summary>
        public abstract int C_Finalize(IntPtr ptr);

        /// <summary>
        /// Fills the caller's CryptokiInfo in place instead of returning a new object.
        /// </summary>
        public abstract int C_GetInfo(CryptokiInfo pInfo);

        /// <summary>
        /// Adds the found slots to the given collection; Cryptoki passes an empty List and wraps it
        /// afterwards.
        /// </summary>
        public abstract int C_GetSlotList(bool tokenPresent,
                                          ICollection<Slot> slotList);

        public abstract int C_GetSlotInfo(int slotID,
                                          SlotInfo info);

        public abstract int C_GetTokenInfo(int slotID,
                                           TokenInfo tinfo);

        /// <summary>
        /// slotID is written through the out parameter, and Cryptoki uses it only when the result
        /// is zero.
        /// </summary>
        public abstract int C_WaitForSlotEvent(int flags, out int slotID);

        public abstract int C_GetMechanismList(int slotID, List<int> mechList);

        public abstract int C_GetMechanismInfo(int slotID,
                                               int type,
                                               MechanismInfo mechInfo);

        public abstract int C_OpenSession(int slotID, int flags,
                                          out int phSession);

        public abstract int C_GetSessionInfo(int hSession, SessionInfo info);

        public abstract int C_CloseSession(int hSession);

        public abstract int C_CloseAllSessions(int slotid);

        /// <summary>
        /// The PIN can be given either as raw bytes or as a string; C_Login offers the same pair of
        /// overloads.
        /// </summary>
        public abstract int C_SetPIN(int hSession, IList<byte> oldpin,
                                     IList<byte> newpin);

        public abstract int C_SetPIN(int hSession, string oldpin,
                                     string newpin);

        public abstract int C_InitPIN(int hSession, IList<byte> pin);

        public abstract int C_Login(int hSession, int userType,
                                    IList<byte> pin);

        public abstract int C_Login(int hSession, int userType, string pin);

        public abstract int C_Logout(int hSession);

        /// <summary>
        /// Attribute templates are passed as untyped ICollection, so the implementation decides the
        /// element type; the new object's handle comes back through the out parameter.
        /// </summary>
        public abstract int C_CreateObject(int hSession,
                                           ICollection attrsColl,
                                           out int hObject);

        public abstract int C_DestroyObject(int hSession, int hObject);

        public abstract int C_CopyObject(int hSession,
                                         int hObject,
                                         ICollection attrsColl,
                                         out int phObject);

        public abstract int C_FindObjectsInit(int hSession,
                                              ICollection attrsColl);

        /// <summary>
        /// Follows the standard find sequence: C_FindObjectsInit with a template, then repeated
        /// C_FindObjects calls that append up to wanted handles to hObjects, then
        /// C_FindObjectsFinal to end the search on that session.
        /// </summary>
        public abstract int C_FindObjects(int hSession,
                                          int wanted,
                                          List<int> hObjects);

        public abstract int C_FindObjectsFinal(int hSession);

        public abstract int C_GetObjectSize(int hSession, int hObject,
                                            out int pSize);

        public abstract int C_GetAttributeValue(int hSession, int hObject,
                                                ICollection attrsColl);

        public abstract int C_SetAttributeValue(int hSession, int hObject,
                                                ICollection attrsColl);

        /// <summary>
        /// Digest, sign, verify, encrypt and decrypt all follow the standard init-then-operate
        /// pattern. An Init call binds the mechanism, and a key handle where needed, to the
        /// session. Then comes either one single-part call or a series of Update calls closed by
        /// Final, with output written into the IList&lt;byte&gt; passed in.
        /// </summary>
        public abstract int C_DigestInit(int hSession, Mechanism mech);

        public abstract int C_DigestUpdate(int hSession, IList<byte> part);

        public abstract int C_DigestFinal(int hSession, IList<byte> digest);

        public abstract int C_Digest(int hSession,
                                     IList<byte> data,
                                     IList<byte> digest);

        public abstract int C_SignInit(int hSession, Mechanism mech,
                                       int hKey);

        public abstract int C_SignUpdate(int hSession, IList<byte> part);

        public abstract int C_SignFinal(int hSession, IList<byte> signature);

        public abstract int C_Sign(int hSession,
                                   IList<byte> data,
                                   IList<byte> signature);

        public abstract int C_SignRecoverInit(int hSession, Mechanism mech,
                                              int hKey);

        public abstract int C_SignRecover(int hSession,
                                          IList<byte> data,
                                          IList<byte> signature);

        public abstract int C_VerifyInit(int hSession, Mechanism mech,
                                         int hKey);

        public abstract int C_VerifyUpdate(int hSession, IList<byte> part);

        public abstract int C_VerifyFinal(int hSession,
                                          IList<byte> signature);

        public abstract int C_Verify(int hSession,
                                     IList<byte> data,
                                     IList<byte> signature);

        public abstract int C_VerifyRecoverInit(int hSession, Mechanism mech,
                                                int hKey);

        public abstract int C_VerifyRecover(int hSession,
                                            IList<byte> data,
                                            IList<byte> signature);

        public abstract int C_EncryptInit(int hSession, Mechanism mech,
                                          int hKey);

        public abstract int C_EncryptUpdate(int hSession, IList<byte> part,
                                            IList<byte> encrypt);

        public abstract int C_EncryptFinal(int hSession, IList<byte> digest);

        public abstract int C_Encrypt(int hSession,
                                      IList<byte> data,
                                      IList<byte> encrypt);

        /// <summary>
        /// The dual-function updates continue two operations that were both initialized on the same
        /// session.
        /// </summary>
        public abstract int C_DigestEncryptUpdate(int hSession, IList<byte> part,
                                                  IList<byte> encrypt);

        public abstract int C_SignEncryptUpdate(int hSession, IList<byte> part,
                                                IList<byte> encrypt);

        public abstract int C_DecryptInit(int hSession, Mechanism mech,
                                          int hKey);

        public abstract int C_DecryptUpdate(int hSession, IList<byte> part,
                                            IList<byte> decrypt);

        public abstract int C_DecryptDigestUpdate(int hSession, IList<byte> part,
                                                  IList<byte> decrypt);

        public abstract int C_DecryptFinal(int hSession, IList<byte> digest);

        public abstract int C_Decrypt(int hSession,
                                      IList<byte> data,
                                      IList<byte> decrypt);

        public abstract int C_DecryptVerifyUpdate(int hSession, IList<byte> part,
                                                  IList<byte> decrypt);

        /// <summary>
        /// The wrapped bytes of hKey, encrypted under hWrappingKey, are written into the list
        /// passed last.
        /// </summary>
        public abstract int C_WrapKey(int hSession, Mechanism mech,
                                      int hWrappingKey, int hKey, IList<byte> wrapepdKey);

        public abstract int C_UnwrapKey(int hSession, Mechanism pMechanism,
                                        int hUnwrappingKey, IList<byte> pWrappedKey,
                                        ICollection attrsColl, out int hKey);

        public abstract int C_DigestKey(int hSession, int hKey);

        public abstract int C_DeriveKey(int hSession,
                                        Mechanism pMechanism, int hBaseKey,
                                        ICollection pTemplate, out int phKey);

        public abstract int C_GenerateKey(int hSession, Mechanism pMechanism,
                                          ICollection pTemplate, out int phKey);

        /// <summary>
        /// Takes one template per key and returns two handles, the public key's first.
        /// </summary>
        public abstract int C_GenerateKeyPair(int hSession,
                                              Mechanism pMechanism,
                                              ICollection pubKeyAttrsColl,
                                              ICollection priKeyAttrsColl,
                                              out int phPubKey,
                                              out int phPriKey);

        public abstract int C_CancelFunction(int hSession);

        public abstract int C_GetFunctionStatus(int hSession);

        public abstract int C_InitToken(int slotID, IList<byte> pin,
                                        string label);

        /// <summary>
        /// len gives how many random bytes to request into random.
        /// </summary>
        public abstract int C_GenerateRandom(int hSession,
                                             IList<byte> random, int len);

        public abstract int C_SeedRandom(int hSession, IList<byte> pSeed);

        public abstract int C_GetOperationState(int hSession,
                                                IList<byte> pOperationState);

        /// <summary>
        /// The standard may need hEncryptionKey and hAuthenticationKey when the saved state refers
        /// to keys.
        /// </summary>
        public abstract int C_SetOperationState(int hSession,
                                                IList<byte> pOperationState,
                                                int hEncryptionKey,
                                                int hAuthenticationKey);
    }

    /// <summary>
    /// One queued log entry. Its date and time are captured when it is created, not when it is
    /// written, so an entry keeps the folder and time of its creation even if it is flushed later.
    /// </summary>
    public class Log
    {
        public Log(string message)
        {
            Message = message;
            // The yyyyMMdd date becomes a folder name in FlushToLogFile, and the HH:mm:ss time
            // becomes the first column of the written line.
            LogDate = DateTime.Now.ToString("yyyyMMdd");
            LogTime = DateTime.Now.ToString("HH:mm:ss");
        }

        private string logMessage;

        public string Message
        {
            get { return logMessage; }
            set { logMessage = value; }
        }

        private string logTime;

        public string LogTime
        {
            get { return logTime; }
            set { logTime = value; }
        }

        private string logDate;

        public string LogDate
        {
            get { return logDate; }
            set { logDate = value; }
        }
    }

    public class LogWriter
    {
        /// <summary>
        /// The private constructor leaves Instance as the only way to get a LogWriter.
        /// </summary>
        private LogWriter()
        {
        }

        static private LogWriter thisInstance;
        static private Queue<Log> logQueue;
        static private readonly object instanceLock = new object();
        /// <summary>
        /// Set when the type initializes, so the first age check measures from then.
        /// </summary>
        static private DateTime lastAgeFlush = DateTime.Now;

        /// <summary>
        /// LogDir is joined to the date by plain string concatenation, so it must end with a
        /// directory separator.
        /// </summary>
        static public string LogDir
        {
            get { return logDir; }
            set { logDir = value; }
        }
        static public string LogFile
        {
            get { return logFile; }
            set { logFile = value; }
        }

        /// <summary>
        /// The number of seconds since the last age-triggered flush after which the queue is
        /// written regardless of its count.
        /// </summary>
        static public int MaxLogAge
        {
            get { return maxLogAge; }
            set { maxLogAge = value; }
        }

        /// <summary>
        /// With the default 0, Count &gt;= QueueSize is always true after the enqueue, so every
        /// message is written at once; set it above 1 to batch.
        /// </summary>
        static public int QueueSize
        {
            get { return queueSize; }
            set { queueSize = value; }
        }

        static private string logDir;
        static private string logFile;
        static private int maxLogAge = 0;
        static private int queueSize = 0;

        static public void Log(string message)
        {
            // Every message, from any caller, lands in the one shared static queue.
            Instance.WriteToLog(message);
        }

        static public LogWriter Instance
        {
            get
            {
                // The queue is created together with the instance. WriteToLog locks on it, so
                // going through Instance first is what makes the lock object non-null. Both are
                // made under one lock, so threads logging for the first time share one queue.
                lock (instanceLock)
                {
                    if (thisInstance == null)
                    {
                        thisInstance = new LogWriter();
                        logQueue = new Queue<Log>();
                    }
                }

                return thisInstance;
            }
        }


        public void WriteToLog(string message)
        {
            Log log;

            // The lock covers the enqueue, the flush test and the file writes, so a thread that
            // triggers a flush holds up all other loggers until every queued entry is on disk.
            lock (logQueue)
            {
                log = new Log(message);
                logQueue.Enqueue(log);

                // The count test comes first, so when it is true IsAgeFlushDue is skipped and the
                // age timer is not reset.
                if (logQueue.Count >= QueueSize || IsAgeFlushDue())
                {
                    FlushToLogFile();
                }
            }
        }

        /// <summary>
        /// Example with QueueSize 100 and MaxLogAge 60: a tenth message arriving 30 seconds after
        /// the last age flush stays queued. One arriving at 61 seconds flushes every queued entry
        /// and restarts the 60-second window; the timer is reset only here.
        /// </summary>
        private bool IsAgeFlushDue()
        {
            if ((DateTime.Now - lastAgeFlush).TotalSeconds >= MaxLogAge)
            {
                lastAgeFlush = DateTime.Now;
                return true;
            }
            return false;
        }

        private void FlushToLogFile()
        {
            // Drains the whole queue, opening and closing the file once per entry, so entries from
            // different days go to different date folders.
            while (logQueue.Count > 0)
            {
                Log log = logQueue.Dequeue();
                // Example: LogDir logs\ and LogFile app.log give logs\<yyyyMMdd>\app.log.
                // FileMode.Append creates the file if needed but not the folder, so a missing date
                // folder makes File.Open throw.
                string path = LogDir + log.LogDate + "\\" + LogFile;
                // If File.Open throws, the exception leaves WriteToLog, the entry just dequeued is
                // not written, and the rest stay queued for the next flush.
                using (FileStream fs = File.Open(path,
                                                 FileMode.Append,
                                                 FileAccess.Write))
                using (StreamWriter wFile = new StreamWriter(fs))
                {
                    // Each line is the HH:mm:ss time, a comma, then the message text as given.
                    wFile.WriteLine(String.Format("{0},{1}",
                                                  log.LogTime,
                                                  log.Message));
                }
            }
        }
    }
}
