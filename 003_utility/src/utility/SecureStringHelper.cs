using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Utility
{
    public static class SecureStringHelper
    {
        public static SecureString GetSecureString(string plainText)
        {
            SecureString ss = new SecureString();
            foreach (char c in plainText ?? "")
            {
                ss.AppendChar(c);
            }
            ss.MakeReadOnly();
            return ss;
        }

        public static string GetStringFromSS(SecureString ss)
        {
            if (ss == null) return "";
            IntPtr ptr = Marshal.SecureStringToGlobalAllocUnicode(ss);
            try
            {
                return Marshal.PtrToStringUni(ptr);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(ptr);
            }
        }
    }
}
