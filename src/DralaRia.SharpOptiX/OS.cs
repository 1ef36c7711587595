/*
 * Gives two native ways to copy raw memory and the folder of the executing assembly. The static
 * constructor runs SetupSysFunctions before any static member is first used, and binds the MemCpy
 * delegate to the msvcrt memcpy wrapper on Windows NT platforms and to the Buffer.MemoryCopy
 * wrapper everywhere else. CopyFromDevice passes raw pointers to the ApiCopyFromDevice export of
 * the native dralariaSharpOptiX7 library.
 */
using System;
using System.Runtime.InteropServices;

namespace DralaRia.SharpOptiX
{
    internal class OS
    {
        [DllImport("msvcrt.dll", EntryPoint = "memcpy", SetLastError = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern IntPtr MemCpyWin32(IntPtr dest, IntPtr src, UIntPtr count);

        /// <summary>
        /// The export reports success by returning 1, and CopyFromDevice tests for exactly that
        /// value. The optional err builder defaults to null and is not passed by CopyFromDevice.
        /// </summary>
        [DllImport("dralariaSharpOptiX7", EntryPoint = "ApiCopyFromDevice", CharSet = CharSet.Ansi, ExactSpelling = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern unsafe uint ApiCopyFromDevice(void* dst, void* src, ulong length, System.Text.StringBuilder err = null);

        public delegate IntPtr MemCpyDelegate(IntPtr dest, IntPtr src, long count);
        public static MemCpyDelegate MemCpy;

        // Folder of the executing assembly
        public static string AssemblyFolder
        {
            get
            {
                // CodeBase is a URI string, so it is parsed as a Uri, and LocalPath turns it back
                // into a file path before its directory is taken.
                return new System.IO.FileInfo((new Uri(System.Reflection.Assembly.GetExecutingAssembly().CodeBase)).LocalPath).Directory.FullName;
            }
        }

        public delegate Boolean LoadDenoiserDelegate();
        public static LoadDenoiserDelegate LoadDenoiser;

        static OS()
        {
            SetupSysFunctions();
        }

        private static void SetupSysFunctions()
        {
            // Only Win32NT takes the msvcrt route.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                MemCpy = MemCpyWin32Wrapper;
            }
            else MemCpy = MemCpyCSWrapper;
        }

        internal static IntPtr MemCpyWin32Wrapper(IntPtr dest, IntPtr src, long count)
        {
            return MemCpyWin32(dest, src, new UIntPtr((ulong)count));
        }
        // In Core install use static Buffer function
        internal unsafe static IntPtr MemCpyCSWrapper(IntPtr dest, IntPtr src, long count)
        {
            // Buffer.MemoryCopy takes the source before the destination, the reverse of memcpy.
            // Count is also passed as the destination size, so the size check never rejects the
            // copy. This path returns IntPtr.Zero, not dest.
            System.Buffer.MemoryCopy(src.ToPointer(), dest.ToPointer(), count, count);
            return IntPtr.Zero;
        }

        // Device Buffer Copy C# function
        public unsafe static Boolean CopyFromDevice(IntPtr dst, IntPtr src, UInt64 count)
        {

            return ApiCopyFromDevice(dst.ToPointer(), src.ToPointer(), count) == 1;
        }
    }
}
