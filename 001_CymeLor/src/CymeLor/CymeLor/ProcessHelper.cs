/*
 * Finds the Windows account that owns a process by opening its access token with query rights and
 * reading the name from a WindowsIdentity built on it.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace CymeLor
{
    public static class ProcessHelper
    {
        /// <summary>
        /// Query rights are enough to read the token's user.
        /// </summary>
        private const uint TOKEN_QUERY = 0x0008;

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// The owner of the process, read from its token; "Unknown" where that can't be read.
        /// </summary>
        public static string GetProcessUser(Process process)
        {
            IntPtr token = IntPtr.Zero;
            try
            {
                OpenProcessToken(process.Handle, TOKEN_QUERY, out token);
                using (var identity = new WindowsIdentity(token))
                {
                    return identity.Name;
                }
            }
            catch (Exception)
            {
                // Any exception, from the handle, the token or the identity, gives this fixed
                // text.
                return "Unknown";
            }
            finally
            {
                // Runs after the return and after the catch, so an opened token is closed on every
                // path.
                if (token != IntPtr.Zero)
                {
                    CloseHandle(token);
                }
            }
        }
    }
}
