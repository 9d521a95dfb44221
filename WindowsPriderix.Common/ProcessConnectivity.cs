/*
 * Passes text between processes on the same machine through three named objects: a 1024-byte
 * memory-mapped file, a mutex that serializes access to it, and an auto-reset event that signals a
 * new write. Write stores a length-prefixed string at the start of the shared memory and then sets
 * the event. StartRead runs a background thread that waits on the event, reads the string back and
 * raises DataRecived, then starts a fresh thread for the next signal. Instance creates one shared
 * object on first use.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace WindowsPriderix
{
    public class ProcessConnectivity : IDisposable
    {
        private const string EventName = "PriderixOutlookEvent";
        private const string MutexName = "PriderixOutlookMutex";
        private const string File = "PriderixOutlookFile";

        private readonly Mutex _syncro;
        private readonly EventWaitHandle _event;
        private readonly MemoryMappedFile _file;

        private static ProcessConnectivity _instance;

        public class DataRecivedEventArgs : EventArgs
        {
            public string Data { get; internal set; }
        }

        public event EventHandler<DataRecivedEventArgs> DataRecived;

        private ProcessConnectivity()
        {
            _syncro = new Mutex(false, MutexName);
            _file = MemoryMappedFile.CreateOrOpen(File, 1024);
            // Grants the World SID full control of the event, so processes running under other
            // accounts can open and signal it.
            var rule = new EventWaitHandleAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), EventWaitHandleRights.FullControl, AccessControlType.Allow);
            var sec = new EventWaitHandleSecurity();
            sec.AddAccessRule(rule);
            // Auto-reset means each Set releases one waiting reader, and the event then returns to
            // unsignaled. Whether the event was newly created is discarded.
            _event = new EventWaitHandle(false, EventResetMode.AutoReset, EventName, out _, sec);
        }

        public static ProcessConnectivity Instance => _instance ?? (_instance = new ProcessConnectivity());

        public void Write(string data)
        {
            try
            {
                _syncro.WaitOne();
                using (var memView = _file.CreateViewStream())
                using (var writer = new BinaryWriter(memView))
                {
                    // BinaryWriter puts a 7-bit encoded length before the UTF-8 bytes, so "abc"
                    // takes four bytes from offset zero. A later, shorter write leaves the older
                    // bytes after it in place.
                    writer.Write(data);
                }
                _event.Set();
            }
            finally
            {
                _syncro.ReleaseMutex();
            }
        }

        public void StartRead()
        {
            // Each thread handles one signal and then ends, because DoRead starts the next thread.
            new Thread(ReadPoll)
            {
                IsBackground = true
            }.Start();
        }

        private void ReadPoll(object o)
        {
            _event.WaitOne();
            DoRead(true);
        }

        private void DoRead(bool startPoll)
        {
            try
            {
                var data = GetData();
                if (!string.IsNullOrEmpty(data))
                    OnDataRecived(data);
            }
            finally
            {
                // Passing true from ReadPoll means the finally block starts the next listening
                // thread before any exception from reading or from a handler leaves this method.
                if (startPoll)
                {
                    StartRead();
                }
            }
        }

        private string GetData()
        {
            try
            {
                _syncro.WaitOne();
                using (var memView = _file.CreateViewStream())
                using (var reader = new BinaryReader(memView))
                {
                    // An empty first string is a single zero byte, so the second ReadString reads
                    // from offset one. The second string is returned only in that case.
                    var first = reader.ReadString();
                    var second = reader.ReadString();
                    return string.IsNullOrEmpty(first) ? second : first;
                }
            }
            finally
            {
                _syncro.ReleaseMutex();
            }
        }

        private void OnDataRecived(string data)
        {
            // Subscribers run on the reader's background thread, not on the thread that called
            // StartRead.
            DataRecived?.Invoke(this, new DataRecivedEventArgs
            {
                Data = data
            });
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// The finalizer calls this with false, so GC.SuppressFinalize runs only after an explicit
        /// Dispose.
        /// </summary>
        private void Dispose(bool disposing)
        {
            _syncro.Dispose();
            _event.Dispose();
            _file.Dispose();
            if (disposing)
            {
                GC.SuppressFinalize(this);
            }
        }

        ~ProcessConnectivity()
        {
            Dispose(false);
        }
    }
}
