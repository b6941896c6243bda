/*
 * Starts a program as the user logged into a given Windows session. CreateProcessBySessionID takes
 * that session's user token and duplicates it into a primary token. It builds the user's
 * environment block from that token, then creates the process on the interactive desktop with the
 * program's own folder as its working directory. Every token and block it gets is released in the
 * finally block, whether or not a later step throws. A failing call raises a Win32Exception that
 * carries the last Win32 error.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace BranoVik
{
    /// <summary>
    /// Starts a program in a user's session from the service (Windows session and token APIs).
    /// </summary>
    static class ProcessAPI
    {
        /// <summary>
        /// All bits set. WTSGetActiveConsoleSessionId returns this value when no session is
        /// attached to the console, and callers compare against it before launching.
        /// </summary>
        public const uint NO_SESSION = 0xFFFFFFFF;

        /// <summary>
        /// Asks for whatever access the caller can be granted on the duplicate, rather than naming
        /// each right.
        /// </summary>
        private const uint MAXIMUM_ALLOWED = 0x02000000;
        private const int SecurityImpersonation = 2;
        /// <summary>
        /// CreateProcessAsUser needs a primary token, so the token from WTSQueryUserToken is
        /// duplicated as this type rather than used as is.
        /// </summary>
        private const int TokenPrimary = 1;
        /// <summary>
        /// Tells CreateProcessAsUser that the environment block is UTF-16, which is the form
        /// CreateEnvironmentBlock builds.
        /// </summary>
        private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;

        /// <summary>
        /// The Unicode layout matches the wide-character startup info that CreateProcessAsUser
        /// takes, since that import is declared with CharSet.Unicode.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            /// <summary>
            /// Left null, the new process would not be placed on the user's interactive desktop; it
            /// is set below.
            /// </summary>
            public string lpDesktop;
            public string lpTitle;
            public uint dwX;
            public uint dwY;
            public uint dwXSize;
            public uint dwYSize;
            public uint dwXCountChars;
            public uint dwYCountChars;
            public uint dwFillAttribute;
            public uint dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        /// <summary>
        /// CreateProcessAsUser fills this with handles to the new process and its first thread, and
        /// the caller owns both handles.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public uint dwProcessId;
            public uint dwThreadId;
        }

        /// <summary>
        /// The session attached to the console, NO_SESSION when there is none.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr phToken);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr hExistingToken, uint dwDesiredAccess, IntPtr lpTokenAttributes,
            int impersonationLevel, int tokenType, out IntPtr phNewToken);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool CreateEnvironmentBlock(out IntPtr lpEnvironment, IntPtr hToken, bool bInherit);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool DestroyEnvironmentBlock(IntPtr lpEnvironment);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(IntPtr hToken, string lpApplicationName, string lpCommandLine,
            IntPtr lpProcessAttributes, IntPtr lpThreadAttributes, bool bInheritHandles, uint dwCreationFlags,
            IntPtr lpEnvironment, string lpCurrentDirectory, ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Starts appPath as the user of the session, on that user's desktop, in the program's
        /// folder. Throws a Win32Exception when a call fails.
        /// </summary>
        public static void CreateProcessBySessionID(string appPath, uint sessionId)
        {
            // IntPtr.Zero marks "not acquired", so the finally block frees only what was actually
            // obtained before a failure.
            IntPtr userToken = IntPtr.Zero;
            IntPtr primaryToken = IntPtr.Zero;
            IntPtr environment = IntPtr.Zero;
            try
            {
                // This fails when, for example, no user is logged on in that session; the
                // exception message carries the session number.
                if (!WTSQueryUserToken(sessionId, out userToken))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "WTSQueryUserToken failed, session " + sessionId);

                if (!DuplicateTokenEx(userToken, MAXIMUM_ALLOWED, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out primaryToken))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "DuplicateTokenEx failed");

                // With bInherit false, the block holds only the user's own variables and takes
                // nothing from the service's environment.
                if (!CreateEnvironmentBlock(out environment, primaryToken, false))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateEnvironmentBlock failed");

                STARTUPINFO startupInfo = new STARTUPINFO();
                // The API checks cb to know the structure's size, so it must equal the marshalled
                // size.
                startupInfo.cb = Marshal.SizeOf(typeof(STARTUPINFO));
                // This is the interactive window station and its default desktop, so the window
                // appears to the logged-on user.
                startupInfo.lpDesktop = @"winsta0\default";

                PROCESS_INFORMATION processInfo;
                // The command line is null, so appPath names the image. The working directory is
                // its folder: for example, C:\x\VelveNix.exe runs in C:\x.
                if (!CreateProcessAsUser(primaryToken, appPath, null, IntPtr.Zero, IntPtr.Zero, false, CREATE_UNICODE_ENVIRONMENT,
                    environment, Path.GetDirectoryName(appPath), ref startupInfo, out processInfo))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateProcessAsUser failed, " + appPath);

                // The service neither waits on nor tracks the new process, so both handles are
                // closed at once; closing them does not end the process.
                CloseHandle(processInfo.hThread);
                CloseHandle(processInfo.hProcess);
                Global.Logger.Info("Started {0} in session {1}, pid {2}", appPath, sessionId, processInfo.dwProcessId);
            }
            finally
            {
                // Resources are released in the reverse order of acquisition, each one only if it
                // was obtained.
                if (environment != IntPtr.Zero)
                    DestroyEnvironmentBlock(environment);
                if (primaryToken != IntPtr.Zero)
                    CloseHandle(primaryToken);
                if (userToken != IntPtr.Zero)
                    CloseHandle(userToken);
            }
        }
    }
}
