/*
 * Lets a second launch find and surface the copy that is already running. AlreadyRunning lists
 * processes with the same name and drops those whose parent is the current process. For another
 * copy it posts the registered show message to that copy's main window; without one, it enumerates
 * top-level windows and WindowEnumerated matches them by owner id and title.
 * ParentProcessUtilities reads a process's parent id through a native query. RestartApp launches a
 * new copy and shuts this one down.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using WindowsPriderix.Helpers;
using Process = System.Diagnostics.Process;

public static class ApplicationRunningHelper
{
    /// <summary>
    /// RegisterWindowMessage returns the same id in every process for the same string, so the
    /// running copy can recognize this message when a second launch posts it.
    /// </summary>
    public static readonly int PriderixShowMessage = NativeMethods.RegisterWindowMessage("Priderix.Show");

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    /// <summary>
    /// The sequential layout matches the basic process information block that
    /// NtQueryInformationProcess fills for information class 0; InheritedFromUniqueProcessId holds
    /// the parent's id.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ParentProcessUtilities
    {
        internal IntPtr Reserved1;

        internal IntPtr PebBaseAddress;

        internal IntPtr Reserved2_0;

        internal IntPtr Reserved2_1;

        internal IntPtr UniqueProcessId;

        internal IntPtr InheritedFromUniqueProcessId;

        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(IntPtr processHandle, int processInformationClass, ref ParentProcessUtilities processInformation, int processInformationLength, out int returnLength);

        /// <summary>
        /// Returns null when no process has this id, it has already exited or its handle cannot be
        /// opened.
        /// </summary>
        public static Process GetParentProcess(int id)
        {
            try
            {
                Process process = Process.GetProcessById(id);
                return GetParentProcess(process.Handle);
            }
            catch (InvalidOperationException)
            {
                return null;
            }
            catch (ArgumentException)
            {
                return null;
            }
            catch (Win32Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// A nonzero status throws Win32Exception, which the id-based overload turns into null; a
        /// parent id with no live process also yields null.
        /// </summary>
        public static Process GetParentProcess(IntPtr handle)
        {
            ParentProcessUtilities parentProcessUtilities = default(ParentProcessUtilities);
            int returnLength;
            int status = NtQueryInformationProcess(handle, 0, ref parentProcessUtilities, Marshal.SizeOf(parentProcessUtilities), out returnLength);
            if (status != 0)
            {
                throw new Win32Exception(status);
            }
            try
            {
                return Process.GetProcessById(parentProcessUtilities.InheritedFromUniqueProcessId.ToInt32());
            }
            catch (ArgumentException)
            {
                return null;
            }
        }
    }

    [DllImport("user32.dll")]
    private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

    private const int swRestore = 9;

    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    private delegate bool EnumWindowProc(IntPtr hWnd, int lParam);

    private static bool alreadyRunningWindowFound;

    [DllImport("User32.dll")]
    private static extern bool EnumWindows(EnumWindowProc ewp, int processID);

    [DllImport("User32.dll")]
    private static extern int GetWindowThreadProcessId(IntPtr hWnd, out int pProcessID);

    [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

    public static bool AlreadyRunning()
    {
        Process currentProcess = Process.GetCurrentProcess();
        Process[] processesByName = Process.GetProcessesByName(currentProcess.ProcessName);
        // Drops processes whose parent is this process, so helper processes started by this copy
        // are not taken for another running copy; processes whose parent can't be found are
        // kept.
        processesByName = processesByName.Where(x =>
        {
            Process parentProcess = ParentProcessUtilities.GetParentProcess(x.Id);
            if (parentProcess == null)
            {
                return true;
            }
            return parentProcess.Id != currentProcess.Id;
        }).ToArray();
        // Only this process remains, so no other copy is running.
        if (processesByName.Length <= 1)
        {
            return false;
        }
        for (int i = 0; i < processesByName.Length; i++)
        {
            if (processesByName[i].Id != currentProcess.Id)
            {
                // The fast path uses the copy's main window; when it reports none, every top-level
                // window is scanned for one owned by that process.
                IntPtr mainWindowHandle = processesByName[i].MainWindowHandle;
                if (mainWindowHandle != IntPtr.Zero)
                {
                    SetForegroundWindow(mainWindowHandle);
                    NativeMethods.PostMessage(mainWindowHandle, PriderixShowMessage, IntPtr.Zero, IntPtr.Zero);
                    return true;
                }
                // The flag is static, so it is reset before each scan; the callback sets it once
                // it activates a window.
                alreadyRunningWindowFound = false;
                EnumWindows(new EnumWindowProc(WindowEnumerated), processesByName[i].Id);
                if (alreadyRunningWindowFound)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// EnumWindows callback whose lParam carries the target process id; returning true continues
    /// the enumeration and false stops it after a match. A title equal to "Priderix" or ending in
    /// ": Priderix", such as "Inbox: Priderix", matches, and only the suffix test ignores case.
    /// </summary>
    private static bool WindowEnumerated(IntPtr hWnd, int processID)
    {
        int windowProcessId;
        GetWindowThreadProcessId(hWnd, out windowProcessId);
        if (windowProcessId != processID)
        {
            return true;
        }
        StringBuilder stringBuilder = new StringBuilder(100);
        GetWindowText(hWnd, stringBuilder, 100);
        string text = stringBuilder.ToString();
        if (text == "Priderix" || text.EndsWith(": Priderix", StringComparison.InvariantCultureIgnoreCase))
        {
            SetForegroundWindow(hWnd);
            NativeMethods.PostMessage(hWnd, PriderixShowMessage, IntPtr.Zero, IntPtr.Zero);
            alreadyRunningWindowFound = true;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Starts a fresh copy from the file of ResourceAssembly, then asks the current WPF application
    /// to shut down.
    /// </summary>
    public static void RestartApp()
    {
        Process.Start(System.Windows.Application.ResourceAssembly.Location);
        System.Windows.Application.Current.Shutdown();
    }
}
