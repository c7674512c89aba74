using System;
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;

namespace GarteRo.Helpers
{
    /// <summary>
    /// Helper class to get Command Line arguments of a running process in a safe way
    /// </summary>
    public static class CmdLineHelper
    {
        /// <summary>
        /// Declared but not called anywhere in this class.
        /// </summary>
        [DllImport("ntdll.dll", SetLastError = true)]
        private static extern int NtQueryInformationProcess(IntPtr processHandle, int processInformationClass, IntPtr processInformation, int processInformationLength, out int returnLength);

        /// <summary>
        /// Tries to retrieve the command line arguments of the process.
        /// First attempts to use WMI (if available & permissions allow),
        /// falls back to Process.StartInfo if that fails.
        /// </summary>
        public static string GetCommandLine(Process process)
        {
            try
            {
                // The query needs the process id, so an exited or disposed process makes this
                // throw and goes to the fallback.
                using (var searcher = new ManagementObjectSearcher($"SELECT CommandLine FROM Win32_Process WHERE ProcessId = {process.Id}"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        try
                        {
                            string cmdLine = obj["CommandLine"] as string;
                            // An empty or null value, as when access is denied, moves on rather
                            // than returning.
                            if (!string.IsNullOrEmpty(cmdLine))
                                return cmdLine;
                        }
                        catch
                        {
                            // Access denied or other parse errors
                        }
                    }
                }
            }
            catch
            {
                // WMI might be misconfigured or process might have exited
            }

            // Fallback: try to read from Process.StartInfo
            try
            {
                // StartInfo only holds values for processes started through this Process object;
                // for others it is usually empty.
                var si = process.StartInfo;
                if (si != null)
                {
                    if (!string.IsNullOrEmpty(si.Arguments))
                        return (si.FileName ?? string.Empty) + " " + si.Arguments;
                    if (!string.IsNullOrEmpty(si.FileName))
                        return si.FileName;
                }
            }
            catch
            {
            }

            return string.Empty;
        }
    }
}
