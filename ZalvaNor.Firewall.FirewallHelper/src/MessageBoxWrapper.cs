/*
 * Shows a Win32 MessageBoxA dialog with OK and Cancel buttons, the first button as default, and
 * returns the pressed button as MessageBoxWrapperResult.
 */
using System;
using System.Runtime.InteropServices;

namespace ZalvaNor.Firewall.FirewallHelper
{
    public static class MessageBoxWrapper
    {
        [DllImport("user32.dll")]
        static extern int MessageBoxA(IntPtr hWnd, string lpText,
           string lpCaption, uint uType);

        public static MessageBoxWrapperResult ShowOkCancel(string text, string caption)
        {
            // uType 1 is MB_OKCANCEL, ORed with the default-button bits, so the result is Ok (1)
            // or Cancel (2).
            return (MessageBoxWrapperResult)MessageBoxA(IntPtr.Zero, text, caption, 1u | (uint)MessageBoxWrapperDefaultButton.Button1);
        }
    }

    /// <summary>
    /// Values match the Win32 MB_DEFBUTTON flags.
    /// </summary>
    public enum MessageBoxWrapperDefaultButton : uint
    {
        Button1 = 0x000,
        Button2 = 0x100,
        Button3 = 0x200,
        Button4 = 0x300,
    }

    public enum MessageBoxWrapperResult : int
    {
        Abort = 3,
        Cancel = 2,
        Continue = 11,
        Ignore = 5,
        No = 7,
        Ok = 1,
        Retry = 10,
        Yes = 6,
    }
}
