/*
 * Reads the processor brand string by running the CPUID instruction directly. A small machine-code
 * stub, chosen by pointer size, is copied into newly allocated executable memory, called through a
 * delegate that fills a 16-byte buffer, and freed afterwards. GetCpuID formats that buffer as hex
 * text. GetProcessorBrandString joins the three brand-string leaves 0x80000002 to 0x80000004,
 * turns the hex back into characters and tidies the spacing. The CpuTimeReduction passed in may
 * sleep between steps.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Text.RegularExpressions;
using System.Threading;

namespace Utility {
  //https://stackoverflow.com/questions/1132716/is-there-a-way-to-programatically-ascertain-the-12-brand-id-string-of-an-intel
  public class CpuID {
    #region consts
    private const string DllName = "kernel32.dll";
    private const uint MEM_COMMIT = 0x00001000;
    private const uint MEM_RESERVE = 0x00002000;
    private const uint MEM_RESET = 0x00080000;
    private const uint MEM_LARGE_PAGES = 0x20000000;
    private const uint MEM_PHYSICAL = 0x00400000;
    private const uint MEM_TOP_DOWN = 0x00100000;
    private const uint MEM_WRITE_WATCH = 0x00200000;
    private const uint PAGE_EXECUTE = 0x10;
    private const uint PAGE_EXECUTE_READ = 0x20;
    private const uint PAGE_EXECUTE_READWRITE = 0x40;
    private const uint PAGE_EXECUTE_WRITECOPY = 0x80;
    private const uint PAGE_NOACCESS = 0x01;
    private const uint PAGE_READONLY = 0x02;
    private const uint PAGE_READWRITE = 0x04;
    private const uint PAGE_WRITECOPY = 0x08;
    private const uint PAGE_GUARD = 0x100;
    private const uint PAGE_NOCACHE = 0x200;
    private const uint PAGE_WRITECOMBINE = 0x400;
    private const uint MEM_RELEASE = 0x8000;
    #endregion

    /// <summary>
    /// Construct the CPU Id string
    /// </summary>
    /// <returns></returns>
    [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.LinkDemand, Name = "FullTrust")]
    public static string GetProcessorBrandString(CpuTimeReduction CTR) {
      try {
        // Each call yields 16 bytes as "XX XX ..." text, so the split gives 48 hex tokens. Each
        // token is parsed as a base-16 byte and cast to a char. "00" tokens are skipped so NUL
        // padding drops out.
        string[] arr = Regex.Split(GetCpuID(0x80000002, 0, CTR) + " " + GetCpuID(0x80000003, 0, CTR) + " " + GetCpuID(0x80000004, 0, CTR), @"\s+");
        CTR.ReduceCpuTime();
        String strB = "";
        foreach (String s in arr) {
          CTR.ReduceCpuTime();
          if (s != "00") {
            strB += Convert.ToChar(Convert.ToByte(s, 16));
          }
        }
        // Second pass: splitting on whitespace and rejoining with single spaces, then trimming,
        // removes leading and repeated spaces from the decoded text.
        String[] arr1 = Regex.Split(strB, @"\s+");
        CTR.ReduceCpuTime();
        strB = "";
        foreach (String s1 in arr1) {
          CTR.ReduceCpuTime();
          strB += s1 + " ";
        }
        strB = strB.Trim();
        return strB;
      }
      catch (Exception ex1) {
        Logger.WriteLine(System.Reflection.MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex1));
        if (ex1.GetType() == typeof(ThreadInterruptedException)) {
          throw new System.Threading.ThreadInterruptedException();
        }
      }
      return "";
    }

    /// <summary>
    /// Get the CpuId for a specific value
    /// </summary>
    /// <param name="functionNum"></param>
    /// <param name="ecx"></param>
    /// <returns></returns>
    [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.LinkDemand, Name = "FullTrust")]
    public static string GetCpuID(uint functionNum, uint ecx, CpuTimeReduction CTR) {
      try {
        // ecx selects the subleaf. Each byte is written as two uppercase hex digits with a space
        // between, for example {0x0A, 0xFF} becomes "0A FF". Failure returns "".
        byte[] b = Invoke(functionNum, ecx);
        CTR.ReduceCpuTime();
        String s = "";
        foreach (byte x in b) {
          CTR.ReduceCpuTime();
          s += x.ToString("X2") + " ";
        }
        s = s.TrimEnd();

        return s;
      }
      catch (Exception ex1) {
        Logger.WriteLine(System.Reflection.MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex1));
        if (ex1.GetType() == typeof(ThreadInterruptedException)) {
          throw new System.Threading.ThreadInterruptedException();
        }
      }
      return "";
    }


    /// <summary>
    /// Cdecl delegate whose parameter order matches the stubs: subleaf first, leaf second, 16-byte
    /// output buffer third.
    /// </summary>
    [UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
    private delegate void CpuIdDelegate(uint ecx, uint level, byte[] buffer);

    // x86 CPUID stub
    private static readonly byte[] x86CodeBytes = new byte[] { 0x55, 0x8B, 0xEC, 0x53, 0x57, 0x8B, 0x4D, 0x08, 0x8B, 0x45, 0x0C,
                                                                0x0F, 0xA2, 0x8B, 0x7D, 0x10, 0x89, 0x07, 0x89, 0x5F, 0x04, 0x89, 0x4F, 0x08, 0x89, 0x57, 0x0C, 0x5F, 0x5B, 0x8B, 0xE5, 0x5D, 0xC3 };

    // x64 CPUID stub
    //  push  rbx
    //  mov   eax,edx
    //  cpuid
    //  mov   [r8],eax
    //  mov   [r8+4],ebx
    //  mov   [r8+8],ecx
    //  mov   [r8+C],edx
    //  pop   rbx
    //  ret
    private static readonly byte[] x64CodeBytes = new byte[] { 0x53, 0x89, 0xD0, 0x0F, 0xA2, 0x41, 0x89, 0x40, 0x00, 0x41, 0x89, 0x58, 0x04, 0x41, 0x89, 0x48, 0x08, 0x41, 0x89, 0x50, 0x0C, 0x5B, 0xC3 };

    private static byte[] Invoke(uint functionNum, uint ecx) {
      IntPtr codeBytes = IntPtr.Zero;
      try {
        byte[] codeBytesArray;
        // A 4-byte IntPtr means a 32-bit process, which needs the x86 stub.
        if (IntPtr.Size == 4) {
          codeBytesArray = x86CodeBytes;
        }
        else {
          codeBytesArray = x64CodeBytes;
        }

        // The memory is reserved and committed as read-write-execute so the stub can be copied in
        // and then run.
        codeBytes = NativeMethods.VirtualAlloc(IntPtr.Zero, new UIntPtr((uint)codeBytesArray.Length),
                    MEM_COMMIT | MEM_RESERVE,
                    PAGE_EXECUTE_READWRITE);

        Marshal.Copy(codeBytesArray, 0, codeBytes, codeBytesArray.Length);

        CpuIdDelegate cpuId = (CpuIdDelegate)Marshal.GetDelegateForFunctionPointer(codeBytes, typeof(CpuIdDelegate));

        GCHandle pinnedBuffer = new GCHandle();

        byte[] buffer = new byte[16];
        try {
          // Pinning keeps the garbage collector from moving the array while native code writes
          // into it.
          pinnedBuffer = GCHandle.Alloc(buffer, GCHandleType.Pinned);
          cpuId(ecx, functionNum, buffer);
        }
        finally {
          // Comparing with default means Free runs only if Alloc succeeded.
          if (pinnedBuffer != default(GCHandle)) {
            pinnedBuffer.Free();
          }
        }
        Util.CheckMemory("CpuID.Invoke()");

        return buffer;
      }
      finally {
        if (codeBytes != IntPtr.Zero) {
          // MEM_RELEASE requires a size of 0 and frees the whole allocation made above.
          NativeMethods.VirtualFree(codeBytes, (UIntPtr)0, MEM_RELEASE);
          codeBytes = IntPtr.Zero;
        }
      }
    }


    /// <summary>
    /// P/Invoke declarations for the kernel32 allocation calls used by Invoke.
    /// </summary>
    internal static class NativeMethods {
      [DllImport("kernel32.dll", SetLastError = true)]
      public static extern IntPtr VirtualAlloc(IntPtr lpAddress, UIntPtr dwSize, uint flAllocationType, uint flProtect);

      [DllImport("kernel32.dll")]
      public static extern bool VirtualFree(IntPtr lpAddress, UIntPtr dwSize, uint dwFreeType);
    }
  }
}
