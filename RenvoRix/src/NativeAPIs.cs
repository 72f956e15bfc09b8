/*
 * Declares the advapi32 call that turns a SID's string form into a binary SID.
 */
using System;
using System.Runtime.InteropServices;

namespace RenvoRix
{
    public static class NativeAPIs
    {
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool ConvertStringSidToSid(string StringSid, out IntPtr ptrSid);
    }
}
