/*
 * Picks the build of the native libifstate library that matches the process and calls its
 * is_interface_online with the interface name as an ANSI C string; a nonzero result means online.
 * ARMv7 is chosen when the environment reports ARM, otherwise x86 or x64 by pointer size. Because
 * P/Invoke loads a library on its first call, only the matching build has to be present. Non-Linux
 * systems and other pointer sizes get NotSupportedException.
 */
using System;
using System.Runtime.InteropServices;

namespace Cognex.DataMan.CogNamer
{
    internal class NativeMethods
    {
        //
        // Platform Invocation methods
        //
        [DllImport("libifstate_x86.so", CharSet = CharSet.Ansi, EntryPoint = "is_interface_online")]
        private static extern int IsInterfaceOnline_x86([MarshalAs(UnmanagedType.LPStr)] string interfaceName);
        [DllImport("libifstate_x64.so", CharSet = CharSet.Ansi, EntryPoint = "is_interface_online")]
        private static extern int IsInterfaceOnline_x64([MarshalAs(UnmanagedType.LPStr)] string interfaceName);
        [DllImport("libifstate_ARMv7.so", CharSet = CharSet.Ansi, EntryPoint = "is_interface_online")]
        private static extern int IsInterfaceOnline_ARMv7([MarshalAs(UnmanagedType.LPStr)] string interfaceName);

        /// <summary>
        /// Checks whether the network interface is currently assigned an IP.
        /// </summary>
        public static bool IsInterfaceOnline(string interfaceName)
        {
            if(CogNamerEnvironment.RunningOnLinux)
            {
                // ARM is checked before pointer size, so on ARM the ARMv7 build is used whatever
                // IntPtr.Size is.
                if(CogNamerEnvironment.RunningOnARM)
                {
                    return IsInterfaceOnline_ARMv7(interfaceName) != 0;
                }
                if(IntPtr.Size == 4) // 32-bit
                {
                    return IsInterfaceOnline_x86(interfaceName) != 0;
                }
                if(IntPtr.Size == 8) // 64-bit
                {
                    return IsInterfaceOnline_x64(interfaceName) != 0;
                }
            }
            throw new NotSupportedException("libifstate.so is not supported on this platform.");
        }
    }
}
