// Stand-in for Silverlight's System.Windows.MessageBox, compiled into the library. No browser
// hosts it here, so it writes the caption and the text to standard error.
using System;

namespace System.Windows
{
    public enum MessageBoxButton
    {
        OK
    }

    public static class MessageBox
    {
        public static void Show(String messageBoxText, String caption, MessageBoxButton button)
        {
            Console.Error.WriteLine(caption + ": " + messageBoxText);
        }
    }
}
