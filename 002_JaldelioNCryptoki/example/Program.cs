/*
 * Runs one round trip through a PKCS#11 token: it loads the given module, lists the tokens
 * present, logs in to the first with the PIN, and encrypts and decrypts the text with a new
 * session AES key. Check turns any nonzero return code into a CryptokiException, which Main
 * reports with exit code 1.
 */
using System;
using System.Text;
using Jaldelio.NCryptoki;

namespace NCryptokiExample
{
    /// <summary>
    /// Does the host's part: given a PKCS#11 module, a user PIN and a text, it encrypts the text
    /// with a new AES key on the first token and decrypts it again.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: mono NCryptokiExample.exe <PKCS#11 module> <user PIN> <text>");
                return 2;
            }

            Cryptoki cryptoki = new Cryptoki(args[0], null, null);
            try
            {
                Check(cryptoki.Initialize(false));
                CryptokiInfo info = cryptoki.Info;
                Console.WriteLine("Library: " + info.ManufacturerID.Trim() + ", " + info.LibDescription.Trim() + ", version " + info.LibVersion);
                foreach (Slot slot in cryptoki.GetSlotList(true))
                    Console.WriteLine("Slot " + slot.SlotID + ": token " + slot.Token.Info.Label.Trim());

                // Reads the slot list a second time and takes the first slot that holds a token,
                // opening a serial, read-write session on it.
                Session session = cryptoki.GetSlotList(true)[0].Token.OpenSession(Session.CKF_SERIAL_SESSION | Session.CKF_RW_SESSION);
                Check(session.Login(Session.CKU_USER, args[1]));

                CryptokiCollection template = new CryptokiCollection();
                template.Add(new ObjectAttribute(ObjectAttribute.CKA_CLASS, CryptokiObject.CKO_SECRET_KEY));
                template.Add(new ObjectAttribute(ObjectAttribute.CKA_KEY_TYPE, Key.CKK_AES));
                // 32 bytes gives an AES-256 key; CKA_TOKEN false keeps it a session object that
                // lasts only as long as the session.
                template.Add(new ObjectAttribute(ObjectAttribute.CKA_VALUE_LEN, 32));
                template.Add(new ObjectAttribute(ObjectAttribute.CKA_TOKEN, false));
                template.Add(new ObjectAttribute(ObjectAttribute.CKA_ENCRYPT, true));
                template.Add(new ObjectAttribute(ObjectAttribute.CKA_DECRYPT, true));
                Key key = session.GenerateKey(Mechanism.AES_KEY_GEN, template);
                // The 16-byte IV comes from the token's random generator; passing this same
                // Mechanism, and so the same IV, to DecryptInit is what lets the text come back.
                Mechanism cbc = new Mechanism(Mechanism.CKM_AES_CBC_PAD, session.GenerateRandom(16));

                Check(session.EncryptInit(cbc, key));
                byte[] cipherText = session.Encrypt(Encoding.UTF8.GetBytes(args[2]));
                // BitConverter gives 0A-FF for the bytes 0x0A and 0xFF, and dropping the dashes
                // leaves 0AFF.
                Console.WriteLine("Cipher text: " + BitConverter.ToString(cipherText).Replace("-", ""));
                Check(session.DecryptInit(cbc, key));
                Console.WriteLine("Text back: " + Encoding.UTF8.GetString(session.Decrypt(cipherText)));

                Check(session.Logout());
                Check(session.Close());
                return 0;
            }
            catch (CryptokiException e)
            {
                Console.Error.WriteLine("Token error: " + e + " (0x" + e.ErrorCode.ToString("X") + ")");
                return 1;
            }
            finally
            {
                // Runs on every exit path, including the returns of 0 and 1, so the library is
                // finalized whatever happened.
                cryptoki.Finalize();
            }
        }

        static void Check(Int32 rv)
        {
            if (rv != 0)
                throw new CryptokiException(rv);
        }
    }
}
