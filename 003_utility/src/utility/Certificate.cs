using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace Utility
{
    /// <summary>
    /// Used to verify the authenticity of a program.
    /// Ref:  https://msdn.microsoft.com/en-us/library/s3y13bcf(v=vs.100).aspx
    /// </summary>
    public class CertificateHelper
    {
        // WinTrust Action.
        static Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");

        internal static class NativeMethods
        {
            [DllImport("Wintrust.dll", EntryPoint = "WinVerifyTrust", SetLastError = true)]
            public static extern UInt32 WinVerifyTrust(
                IntPtr hWnd,
                [In, MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID,
                IntPtr pWVTData);
        }

        internal struct WINTRUST_FILE_INFO
        {
            public UInt32 cbStruct;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        internal struct WINTRUST_DATA
        {
            public UInt32 cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPCallbackData;
            public UInt32 dwUIChoice;
            public UInt32 fdwRevocationChecks;
            public UInt32 dwUnionChoice;
            public IntPtr pFile;
            public UInt32 dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public UInt32 dwProvFlags;
            public UInt32 dwUIContext;
        }

        // Define constants.
        private const uint WTD_UI_ALL = 1;
        private const uint WTD_UI_NONE = 2;
        private const uint WTD_UI_NOBAD = 3;
        private const uint WTD_UI_NOGOOD = 4;

        private const uint WTD_REVOKE_NONE = 0;
        private const uint WTD_REVOKE_WHOLECHAIN = 1;

        private const uint WTD_CHOICE_FILE = 1;
        private const uint WTD_CHOICE_CATALOG = 2;
        private const uint WTD_CHOICE_BLOB = 3;
        private const uint WTD_CHOICE_SIGNER = 4;
        private const uint WTD_CHOICE_CERT = 5;

        private const uint WTD_STATEACTION_IGNORE = 0;
        private const uint WTD_STATEACTION_VERIFY = 1;
        private const uint WTD_STATEACTION_CLOSE = 2;
        private const uint WTD_STATEACTION_AUTO_CACHE = 3;
        private const uint WTD_STATEACTION_AUTO_CACHE_FLUSH = 4;

        private const uint WTD_USE_IE4_TRUST_FLAG = 0x1;
        private const uint WTD_NO_IE4_CHAIN_FLAG = 0x2;
        private const uint WTD_NO_POLICY_USAGE_FLAG = 0x4;
        private const uint WTD_REVOCATION_CHECK_NONE = 0x10;
        private const uint WTD_REVOCATION_CHECK_END_CERT = 0x20;
        private const uint WTD_REVOCATION_CHECK_CHAIN = 0x40;
        private const uint WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT = 0x80;
        private const uint WTD_SAFER_FLAG = 0x100;
        private const uint WTD_HASH_ONLY_FLAG = 0x200;
        private const uint WTD_USE_DEFAULT_OSVER_CHECK = 0x400;
        private const uint WTD_LIFETIME_SIGNING_FLAG = 0x800;

        private const uint WTD_UICONTEXT_EXECUTE = 0;
        private const uint WTD_UICONTEXT_INSTALL = 1;

        private const uint TRUST_E_SYSTEM_ERROR = 0x80096001;     // Error verifying trust (e.g. some form of invalid signature or CRL check failed).
        private const uint TRUST_E_NO_SIGNER_CERT = 0x80096002;     // The certificate for the signer of the message is invalid or not found.
        private const uint TRUST_E_COUNTER_SIGNER = 0x80096003;     // One of the counter signatures was invalid.
        private const uint TRUST_E_CERT_SIGNATURE = 0x80096004;     // The signature of the certificate can not be verified.
        private const uint TRUST_E_TIME_STAMP = 0x80096005;     // The timestamp could not be verified.
        private const uint TRUST_E_BAD_DIGEST = 0x80096010;     // The digital signature of the object did not verify.
        private const uint TRUST_E_BASIC_CONSTRAINTS = 0x80096019;     // A certificate's basic constraint extension has not been observed.
        private const uint TRUST_E_FINANCIAL_CRITERIA = 0x8009601E;     // Indicates that the certificate does not meet or exceed the financial criteria passed in the dwFinancialCriteria member of the WINTRUST_DATA structure if the certificate is used to sign a file.
        private const uint TRUST_E_PROVIDER_UNKNOWN = 0x800B0001;     // Trust provider is not recognized on this system.
        private const uint TRUST_E_ACTION_UNKNOWN = 0x800B0002;     // The trust provider does not support the specified action.
        private const uint TRUST_E_SUBJECT_FORM_UNKNOWN = 0x800B0003;     // The trust provider does not support the form specified for the subject.
        private const uint TRUST_E_SUBJECT_NOT_TRUSTED = 0x800B0004;     // The subject failed the specified verification action.
        private const uint TRUST_E_NOSIGNATURE = 0x800B0100;     // No signature was present in the subject.
        private const uint CERT_E_UNTRUSTEDROOT = 0x800B0109;     // A certification chain processed correctly but terminated in a root certificate that is not trusted by the trust provider.
        private const uint TRUST_E_FAIL = 0x800B010B;     // The subject failed to pass SAFER check
        private const uint TRUST_E_EXPLICIT_DISTRUST = 0x800B0111;     // The certificate has been explicitly marked as untrusted by the user.
        private const uint CERT_E_CHAINING = 0x800B010A;     // A certificate chain could not be built to a trusted root authority.

        /// <summary>
        /// Verifies a digital signature file using the native WinVerifyTrust function.
        /// Ref: https://www.codeproject.com/Articles/30079/How-to-Verify-a-Digital-Signature-on-a-File
        ///      http://support.citrix.com/article/CTX106689
        /// </summary>
        public static UInt32 WinVerifyTrust(string file)
        {
            IntPtr p1 = IntPtr.Zero;
            IntPtr p2 = IntPtr.Zero;
            try
            {
                WINTRUST_FILE_INFO WFI = new WINTRUST_FILE_INFO();

                WFI.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
                WFI.pcwszFilePath = file;
                WFI.hFile = IntPtr.Zero;
                WFI.pgKnownSubject = IntPtr.Zero;

                WINTRUST_DATA WTD = new WINTRUST_DATA();

                WTD.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
                WTD.pPolicyCallbackData = IntPtr.Zero;
                WTD.pSIPCallbackData = IntPtr.Zero;
                WTD.dwUIChoice = WTD_UI_NONE;
                WTD.fdwRevocationChecks = WTD_REVOKE_NONE;
                WTD.dwUnionChoice = WTD_CHOICE_FILE;
                WTD.dwStateAction = WTD_STATEACTION_IGNORE;
                WTD.hWVTStateData = IntPtr.Zero;
                WTD.pwszURLReference = IntPtr.Zero;
                WTD.dwProvFlags = WTD_SAFER_FLAG;
                WTD.dwUIContext = WTD_UICONTEXT_EXECUTE;

                p1 = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
                Marshal.StructureToPtr(WFI, p1, false);
                WTD.pFile = p1;

                p2 = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_DATA)));
                Marshal.StructureToPtr(WTD, p2, false);
        
                uint warResult = NativeMethods.WinVerifyTrust(
                    IntPtr.Zero,
                    WINTRUST_ACTION_GENERIC_VERIFY_V2,
                    p2);

                return warResult;
            }
            catch (Exception ex)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex));
                if (ex.GetType() == typeof(System.Threading.ThreadInterruptedException))
                {
                    throw new System.Threading.ThreadInterruptedException();
                }
            }
            finally
            {
                if (p1 != IntPtr.Zero)
                {
                    Marshal.DestroyStructure(p1, typeof(WINTRUST_FILE_INFO));
                    Marshal.FreeHGlobal(p1);
                }
                if (p2 != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(p2);
                }
            }
            return 1;
        }

        /// <summary>
        /// Check whether a given file is signed by Jaldaza.
        /// </summary>
        public static bool VerifyOrganization(string file)
        {
            try
            {
                X509Certificate cer = X509Certificate.CreateFromSignedFile(file);

                if (!cer.Subject.Contains("O=\"Jaldaza, Inc\""))
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), "Unknown subject. " + cer.Subject);
                    return false;
                }

                if (!cer.Issuer.Contains("O=\"DigiCert, Inc.\""))
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), "Unknown issuer. " + cer.Issuer);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), "Installer is probably not signed. " + Util.GetExceptionMsg(ex));
                if (ex.GetType() == typeof(System.Threading.ThreadInterruptedException))
                {
                    throw new System.Threading.ThreadInterruptedException();
                }
            }
            return false;
        }
    }
}
