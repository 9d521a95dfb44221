// Stand-in for the Chromium engine's runtime (Xilium.CefGlue): no engine is loaded and no
// sub-process runs; it keeps the command line and settings the program starts it with.
using System;
using System.Linq;

namespace Xilium.CefGlue
{
    public static class CefRuntime
    {
        private static bool _loaded;

        public static CefSettings Settings { get; private set; }

        public static void Load()
        {
            // Only sets a flag here; the library's Load finds the native engine and checks its
            // version, and nothing is loaded in this stub.
            _loaded = true;
        }

        /// <summary>
        /// -1 in the browser process; a --type= launch is a sub-process, which has nothing to run
        /// here and ends with exit code 0.
        /// </summary>
        public static int ExecuteProcess(CefMainArgs args, CefApp application)
        {
            EnsureLoaded();
            var commandLine = new CefCommandLine(args.Args);
            var processType = commandLine.GetSwitchValue("type");
            if (string.IsNullOrEmpty(processType))
            {
                return -1;
            }
            if (application != null)
            {
                application.BeforeCommandLineProcessing(processType, commandLine);
            }
            return 0;
        }

        public static void Initialize(CefMainArgs args, CefSettings settings, CefApp application)
        {
            EnsureLoaded();
            if (Settings != null)
            {
                throw new InvalidOperationException("CEF runtime is already initialized.");
            }
            var commandLine = new CefCommandLine(args.Args);
            if (application != null)
            {
                application.BeforeCommandLineProcessing(string.Empty, commandLine);
            }
            CefCommandLine.Global = commandLine;
            // Only kept for reading back; unlike the engine, no log file, cache folder or message
            // loop is set up from these settings.
            Settings = settings;
        }

        public static void Shutdown()
        {
            // Clearing Settings lets Initialize run again in the same process, which the engine
            // does not allow after a shutdown.
            Settings = null;
        }

        private static void EnsureLoaded()
        {
            if (!_loaded)
            {
                throw new InvalidOperationException("CefRuntime.Load must be called first.");
            }
        }
    }

    public abstract class CefApp
    {
        protected virtual void OnBeforeCommandLineProcessing(string processType, CefCommandLine commandLine)
        {
        }

        internal void BeforeCommandLineProcessing(string processType, CefCommandLine commandLine)
        {
            OnBeforeCommandLineProcessing(processType, commandLine);
        }
    }

    public sealed class CefMainArgs
    {
        public CefMainArgs(string[] args)
        {
            Args = args ?? new string[0];
        }

        public string[] Args { get; private set; }
    }

    /// <summary>
    /// The switches of a process's command line: "--name" or "--name=value".
    /// </summary>
    public sealed class CefCommandLine
    {
        private readonly System.Collections.Generic.Dictionary<string, string> _switches =
            new System.Collections.Generic.Dictionary<string, string>();

        internal CefCommandLine(string[] args)
        {
            foreach (var arg in args.Where(a => a.StartsWith("--")))
            {
                var pair = arg.Substring(2).Split(new[] { '=' }, 2);
                AppendSwitch(pair[0], pair.Length > 1 ? pair[1] : string.Empty);
            }
        }

        /// <summary>
        /// The browser process's command line, once the runtime is initialized.
        /// </summary>
        public static CefCommandLine Global { get; internal set; }

        public void AppendSwitch(string name)
        {
            AppendSwitch(name, string.Empty);
        }

        public void AppendSwitch(string name, string value)
        {
            _switches[name] = value;
        }

        public bool HasSwitch(string name)
        {
            return _switches.ContainsKey(name);
        }

        public string GetSwitchValue(string name)
        {
            string value;
            return _switches.TryGetValue(name, out value) ? value : string.Empty;
        }
    }

    public sealed class CefSettings
    {
        public bool MultiThreadedMessageLoop { get; set; }
        public CefLogSeverity LogSeverity { get; set; }
        public string LogFile { get; set; }
        public bool SingleProcess { get; set; }
        public string ResourcesDirPath { get; set; }
        public string CachePath { get; set; }
        public bool PersistSessionCookies { get; set; }
    }

    public enum CefLogSeverity
    {
        Default,
        Verbose,
        Info,
        Warning,
        Error,
        Disable
    }
}
