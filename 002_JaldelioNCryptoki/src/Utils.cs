/*
 * Copies a script array object into a byte array, reading its length and indexed properties and
 * converting each element with Convert.ToByte.
 */
using System;
using System.Windows.Browser;

namespace Jaldelio.NCryptoki
{
    public class Utils
    {
        public Utils()
        {

        }

        public static byte[] ToByteArray(object bytesArray)
        {
            ScriptObject js = ((ScriptObject)bytesArray);

            //get lenght
            int length = (int)(double)js.GetProperty("length");

            byte[] toReturn = new byte[length];

            for (int i = 0; i < length; i++)
            {
                // Fractional numbers are rounded, and values outside 0–255 throw
                // OverflowException.
                toReturn[i] = Convert.ToByte(js.GetProperty(i));
            }

            return toReturn;
        }
    }
}
