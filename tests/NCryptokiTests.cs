/*
 * Checks the parts of Jaldelio.NCryptoki that work without a token. ObjectAttribute turns .NET
 * values into raw bytes, chosen by the value's type, and turns raw bytes back into values, chosen
 * by the attribute type. Attribute constants and error codes get their names. Utils.ToByteArray
 * copies a ScriptObject, LogWriter writes into a folder per day, and attaching to a file that is
 * not a module reports the loader's error. The last test runs in a separate csharp process, so
 * that an exception from a finalizer ends only that process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Browser;
using Jaldelio.NCryptoki;
using Xunit;

namespace Tests
{
    // The library's parts that run without a token.
    public class NCryptokiTests
    {
        [Fact]
        public void ObjectAttributeEncodesEachValueType()
        {
            // Integers are encoded little-endian at their own width, so 0x01020304 gives 4, 3, 2,
            // 1.
            Assert.Equal(new byte[] { 4, 3, 2, 1 }, new ObjectAttribute(ObjectAttribute.CKA_VALUE, 0x01020304).RawValue);
            // A uint above int.MaxValue keeps its top byte, 0x81, as is.
            Assert.Equal(new byte[] { 4, 3, 2, 0x81 }, new ObjectAttribute(ObjectAttribute.CKA_VALUE, 0x81020304u).RawValue);
            Assert.Equal(new byte[] { 8, 7, 6, 5, 4, 3, 2, 1 }, new ObjectAttribute(ObjectAttribute.CKA_VALUE, 0x0102030405060708UL).RawValue);
            // A double is stored as a 4-byte integer with its fraction dropped, so 3.2 becomes 3.
            Assert.Equal(new byte[] { 3, 0, 0, 0 }, new ObjectAttribute(ObjectAttribute.CKA_VALUE, 3.2).RawValue);
            Assert.Equal(new byte[] { 2, 1 }, new ObjectAttribute(ObjectAttribute.CKA_VALUE, (short)0x0102).RawValue);
            Assert.Equal(new byte[] { 7 }, new ObjectAttribute(ObjectAttribute.CKA_VALUE, (byte)7).RawValue);
            Assert.Equal(new byte[] { 1 }, new ObjectAttribute(ObjectAttribute.CKA_TOKEN, true).RawValue);
            // Strings are encoded as UTF-8, so the single character é becomes the two bytes 0xC3
            // 0xA9.
            Assert.Equal(new byte[] { 0xC3, 0xA9 }, new ObjectAttribute(ObjectAttribute.CKA_LABEL, "\u00e9").RawValue);
            Assert.Equal(new byte[] { 9, 8 }, new ObjectAttribute(ObjectAttribute.CKA_ID, new List<byte> { 9, 8 }).RawValue);
            // A null value leaves RawValue null; a char is not an accepted type and throws.
            Assert.Null(new ObjectAttribute(ObjectAttribute.CKA_ID, null).RawValue);
            Assert.Throws<ArgumentException>(() => new ObjectAttribute(ObjectAttribute.CKA_ID, 'c'));
        }

        [Fact]
        public void ObjectAttributeDecodesByItsType()
        {
            // Numeric attributes decode 4 little-endian bytes: 3, 0, 0, 0 gives 3, and 0x80, 0x10,
            // 0, 0 gives 0x1080.
            Assert.Equal(3, new ObjectAttribute(ObjectAttribute.CKA_CLASS, new byte[] { 3, 0, 0, 0 }).AttributeValue);
            Assert.Equal(0x1080, new ObjectAttribute(ObjectAttribute.CKA_KEY_GEN_MECHANISM, new byte[] { 0x80, 0x10, 0, 0 }).AttributeValue);
            // Any non-zero byte reads as true, so 2 does too.
            Assert.Equal(true, new ObjectAttribute(ObjectAttribute.CKA_SENSITIVE, new byte[] { 2 }).AttributeValue);
            Assert.Equal(false, new ObjectAttribute(ObjectAttribute.CKA_SENSITIVE, new byte[] { 0 }).AttributeValue);
            Assert.Equal("key", new ObjectAttribute(ObjectAttribute.CKA_LABEL, "key").AttributeValue);
            // A label with no value reads as an empty string, not null, and a date stays a string.
            Assert.Equal(String.Empty, new ObjectAttribute(ObjectAttribute.CKA_LABEL).AttributeValue);
            Assert.Equal("20261214", new ObjectAttribute(ObjectAttribute.CKA_START_DATE, "20261214").AttributeValue);
            byte[] modulus = { 1, 2, 3 };
            // A byte-array attribute hands back the very array it was given.
            Assert.Same(modulus, new ObjectAttribute(ObjectAttribute.CKA_MODULUS, modulus).AttributeValue);
        }

        [Fact]
        public void AttributeNameIsTheConstantLessItsPrefix()
        {
            Assert.Equal("LABEL", new ObjectAttribute(ObjectAttribute.CKA_LABEL).AttributeName);
            Assert.Equal("TOKEN", new ObjectAttribute(ObjectAttribute.CKA_TOKEN).AttributeName);
            // A type with no name shows in hex without leading zeros.
            Assert.Equal("Unknown Attribute [0x12345]", new ObjectAttribute(0x12345).AttributeName);
        }

        [Fact]
        public void CryptokiExceptionNamesKnownCodes()
        {
            Assert.Equal("CKR_HOST_MEMORY", new CryptokiException(CryptokiException.CKR_HOST_MEMORY).ToString());
            // A code with no name falls back to its decimal digits: 0x80000000 is 2147483648.
            Assert.Equal("2147483648", new CryptokiException(0x80000000L).ToString());
        }

        [Fact]
        public void ToByteArrayCopiesAScriptArray()
        {
            // ScriptObject reports its length as a double; each item is converted with an overflow
            // check, so 256 throws instead of wrapping to 0.
            Assert.Equal(new byte[] { 1, 2, 255 }, Utils.ToByteArray(new ScriptObject(1, 2, 255)));
            Assert.Throws<OverflowException>(() => Utils.ToByteArray(new ScriptObject(256)));
        }

        [Fact]
        public void LogWriterAppendsToTheFileOfTheDay()
        {
            string dir = Path.Combine(Path.GetTempPath(), "log-" + Guid.NewGuid().ToString("N"));
            // The log goes to LogDir + yyyyMMdd + "/" + LogFile; the test creates the day folder
            // itself before logging.
            string day = Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd"));
            Directory.CreateDirectory(day);
            LogWriter.LogDir = dir + "/";
            LogWriter.LogFile = "app.log";

            LogWriter.Log("opened, slot 0");

            string[] lines = File.ReadAllLines(Path.Combine(day, "app.log"));
            Assert.Single(lines);
            // Each line is a time as hh:mm:ss, a comma, then the message.
            Assert.Matches("^[0-9]{2}:[0-9]{2}:[0-9]{2},opened, slot 0$", lines[0]);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void AttachToAFileThatIsNoModuleThrowsTheLoadersError()
        {
            // A program of its own, which catches the failed attach and collects garbage: the test host
            // ignores an exception in a finalizer, which would end a program.
            string notAModule = Path.GetTempFileName();
            string program = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".cs");
            // The script constructs a Cryptoki on an empty temp file, prints the InternalException
            // message, then forces collection and finalizers to run inside that process.
            File.WriteAllText(program, "try { new Jaldelio.NCryptoki.Cryptoki(\"" + notAModule + "\", null, null); }\n"
                + "catch (Jaldelio.NCryptoki.InternalException e) { Console.WriteLine(e.Message); }\n"
                + "GC.Collect();\nGC.WaitForPendingFinalizers();\n");
            // Mono's csharp runs the script with a reference to the built library.
            ProcessStartInfo start = new ProcessStartInfo("csharp", "\"-r:" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Jaldelio.NCryptoki.dll") + "\" \"" + program + "\"");
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000));
                // The message names the library path after a fixed prefix.
                Assert.StartsWith("error loading library: " + notAModule, output);
                // Exit code 0 shows that running the finalizers did not end the process.
                Assert.Equal(0, process.ExitCode);
            }
            File.Delete(program);
            File.Delete(notAModule);
        }
    }
}
