using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DeviceFramework.CommonTypes
{
    /// <summary>
    /// The framework's log. Each device HAL has one (Get), named after its assembly; ToVoid writes
    /// nothing. Its output comes from the [Log] section of the device INI file (UpdateSettings):
    /// OutputTarget = Disabled | Console | File (default Disabled), Folder = the folder of the log
    /// files (default: Logs beside the HAL's assembly), Records = the record types written
    /// (default Error,Warning,Information). A file is named &lt;name&gt;_yyyyMMdd.log.
    /// </summary>
    public class Logger : IDisposable
    {
        public enum RecordType
        {
            Trace,
            Error,
            Warning,
            Information,
            Parsing,
            Communication,
            Hal,
            ExecTime
        }

        public enum OutputTarget
        {
            Disabled,
            Console,
            File
        }

        private static readonly Dictionary<string, Logger> Loggers = new Dictionary<string, Logger>(StringComparer.OrdinalIgnoreCase);
        private static readonly RecordType[] DefaultRecords = { RecordType.Error, RecordType.Warning, RecordType.Information };

        private readonly object _writeLock = new object();
        private HashSet<RecordType> _records = new HashSet<RecordType>(DefaultRecords);
        private StreamWriter _writer;
        private string _writerPath;

        /// <summary>
        /// A logger that writes nothing, for objects created without one.
        /// </summary>
        public static Logger ToVoid { get; } = new Logger("Void", null);

        public string Name { get; private set; }
        public string Folder { get; private set; }
        public OutputTarget LogOutputTarget { get; private set; } = OutputTarget.Disabled;

        private Logger(string name, string folder)
        {
            Name = name;
            Folder = folder;
        }

        /// <summary>
        /// The logger of the device HAL; the same object for every call with the same assembly.
        /// </summary>
        public static Logger Get(IDeviceFactory deviceFactory)
        {
            var assembly = deviceFactory?.GetAssembly();
            var name = assembly != null ? assembly.GetName().Name : "DeviceFramework";
            lock (Loggers)
            {
                Logger log;
                if (!Loggers.TryGetValue(name, out log))
                {
                    var folder = assembly != null && !string.IsNullOrEmpty(assembly.Location) ? Path.Combine(Path.GetDirectoryName(assembly.Location), "Logs") : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
                    Loggers[name] = log = new Logger(name, folder);
                }
                return log;
            }
        }

        /// <summary>
        /// Reads the [Log] section; the file written so far is closed, the next record opens the new one.
        /// </summary>
        public void UpdateSettings(IniConfig ini)
        {
            if (ini == null || this == ToVoid) return;
            lock (_writeLock)
            {
                OutputTarget target;
                LogOutputTarget = Enum.TryParse(ini.GetString("Log", "OutputTarget", "Disabled").Trim(), true, out target) ? target : OutputTarget.Disabled;
                Folder = ini.GetString("Log", "Folder", Folder).Trim();
                var records = new HashSet<RecordType>();
                foreach (var item in ini.GetStringArray("Log", "Records", DefaultRecords.Select(r => r.ToString()).ToArray()))
                {
                    RecordType record;
                    if (Enum.TryParse(item, true, out record)) records.Add(record);
                }
                _records = records;
                CloseWriter();
            }
        }

        /// <summary>
        /// True when records of this type are written.
        /// </summary>
        public bool Outputs(RecordType recordType) => LogOutputTarget != OutputTarget.Disabled && _records.Contains(recordType);

        public void Write(string message, RecordType recordType = RecordType.Information)
        {
            if (Outputs(recordType)) Output(message, recordType);
        }

        /// <summary>
        /// A detailed record: written only when Trace records and records of its type are both on.
        /// </summary>
        public void WriteTrace(string message, RecordType recordType = RecordType.Trace)
        {
            if (Outputs(RecordType.Trace) && Outputs(recordType)) Output(message, recordType);
        }

        private void Output(string message, RecordType recordType)
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{System.Threading.Thread.CurrentThread.ManagedThreadId}] {recordType}: {message}";
            lock (_writeLock)
            {
                try
                {
                    if (LogOutputTarget == OutputTarget.Console)
                    {
                        Console.WriteLine(line);
                        return;
                    }
                    var path = Path.Combine(Folder, $"{Name}_{DateTime.Now:yyyyMMdd}.log");
                    if (_writer == null || _writerPath != path)
                    {
                        CloseWriter();
                        Directory.CreateDirectory(Folder);
                        _writer = new StreamWriter(path, true) { AutoFlush = true };
                        _writerPath = path;
                    }
                    _writer.WriteLine(line);
                }
                catch (Exception)
                {
                    // A log that cannot be written must not stop the device work.
                }
            }
        }

        private void CloseWriter()
        {
            _writer?.Dispose();
            _writer = null;
            _writerPath = null;
        }

        public void Dispose()
        {
            lock (_writeLock)
                CloseWriter();
        }
    }
}
