/*
 * Sets up the terminal SDK once per AppDomain and hands out uniquely named SDK instances. The
 * static constructor initialises the SDK, installs Logger as its log callback, records runtime
 * versions and shuts the SDK down when the domain unloads. Each instance name can be paired with a
 * CommandManager through SaveCommandManager. Logger reads a name out of every SDK log line and
 * queues the escaped message on the matching manager. SetLogHandler replaces that routing with a
 * single callback.
 */
using RBA_SDK;
using RaldaRio.Commands;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace RaldaRio
{
    public static class Ingenico
    {
        public class RuntimeVersion
        {
            public string Name;
            public string Version;
            public string FileVersion;
        }

        /// <summary>
        /// Serialises updates of the instance-name counter.
        /// </summary>
        private static readonly object CriticalSectionRba = new object();
        /// <summary>
        /// Keyed by SDK instance name, so log lines can be routed to the manager that owns the
        /// instance.
        /// </summary>
        private static readonly ConcurrentDictionary<string, CommandManager> CommandManagers = new ConcurrentDictionary<string, CommandManager>();

        private static int _rbaName;
        /// <summary>
        /// Null until IsVS is first read, after which the answer is cached.
        /// </summary>
        private static bool? _isVs;
        public static RuntimeVersion[] RuntimeEnvironment { get; private set; }

        /// <summary>
        /// Checks the VisualStudioVersion environment variable once; this is unsynchronised, so
        /// concurrent first reads may each evaluate it.
        /// </summary>
        public static bool IsVS => _isVs ?? (_isVs = !string.IsNullOrEmpty(Process.GetCurrentProcess().StartInfo.EnvironmentVariables["VisualStudioVersion"])).Value;

        static Ingenico()
        {
            // initialize the API
            ERROR_ID retval = RBA_API.Initialize();
            // Throwing here makes the type initializer fail, so every later use of Ingenico throws
            // TypeInitializationException for the rest of the AppDomain.
            if (retval != ERROR_ID.OK)
            {
                throw new ApplicationException($"Failed to initialize the SDK (RBA_SDK.DLL) - [{retval}]");
            }

            // Installed before tracing is raised, so trace output is routed from the start.
            RBA_API.logHandler = Logger;
            // Passing false leaves the SDK's level unchanged rather than lowering it.
            EnableTraceLog(IsVS);

            var rbqAssembly = Assembly.GetAssembly(typeof(RBA_API));
            AssemblyName rbaName = new AssemblyName(rbqAssembly.FullName);

            var serviceAssembly = Assembly.GetExecutingAssembly();
            var serviceName = new AssemblyName(serviceAssembly.FullName);

            RuntimeEnvironment = new[]
            {
                new RuntimeVersion{ Name = "RBA_SDK", Version = RBA_API.GetVersion()},
                new RuntimeVersion{ Name = rbaName.Name, Version = rbaName.Version.ToString(3), FileVersion = FileVersionInfo.GetVersionInfo(rbqAssembly.Location).FileVersion},
                new RuntimeVersion{ Name = serviceName.Name, Version = serviceName.Version.ToString(3), FileVersion = FileVersionInfo.GetVersionInfo(serviceAssembly.Location).FileVersion },
            };

            AppDomain.CurrentDomain.DomainUnload += OnAppDomainUnload;
            AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;

        }

        private static void OnAppDomainUnhandledException(object sender, UnhandledExceptionEventArgs eventArgs)
        {
        }

        private static void OnAppDomainUnload(object sender, EventArgs eventArgs)
        {
            RBA_API.Shutdown();
        }


        /// <summary>
        /// Exceptions from the supplied logger are caught and discarded inside the callback, so
        /// they never reach the SDK's logging call.
        /// </summary>
        internal static void SetLogHandler(Action<string> logger)
        {
            RBA_API.logHandler = (msg =>
            {
                try
                {
                    logger(msg.Escape());
                }
                catch
                {
                }
            });
        }


        public static void EnableTraceLog(bool enabled = true)
        {
            if (enabled)
                RBA_API.SetDefaultLogLevel(LOG_LEVEL.TRACE);
        }

        /// <summary>
        /// The counter wraps from int.MaxValue back to 1, so names stay positive decimal strings;
        /// the lock makes each call get a distinct number.
        /// </summary>
        internal static RBA_API.RBASDK GetRBAInstance()
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(CriticalSectionRba, ref lockTaken);
                if (_rbaName < int.MaxValue)
                {
                    ++_rbaName;
                }
                else
                {
                    _rbaName = 1;
                }

                return new RBA_API.RBASDK(_rbaName.ToString());
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(CriticalSectionRba);
            }
        }

        internal static void SaveCommandManager(string rbaName, CommandManager cm)
        {
            CommandManagers[rbaName] = cm;
        }

        internal static void RemoveCommandManager(string rbaName)
        {
            CommandManager cm;
            CommandManagers.TryRemove(rbaName, out cm);
        }

        internal static void Logger(string msg)
        {
            CommandManager cm;
            // The instance name is taken as the two characters at index 3; a message shorter than
            // five characters makes Substring throw.
            string cmName = msg.Substring(3, 2);

            // Unmatched lines go to debug output only under Visual Studio and are otherwise
            // dropped.
            if (CommandManagers.TryGetValue(cmName, out cm))
                cm.EnqueueRequest(new LogMessage(msg.Escape(), true));
            else if (IsVS)
                Debug.Print(msg.Escape());
        }

        private static string Escape(this string msg)
        {
            // The last character is removed without checking, so an empty message throws, and each
            // framing constant is replaced by its bracketed name.
            return msg.Substring(0, msg.Length - 1) // strip trailing CR
                .Replace(Constants.STX_STRING, "[STX]")
                .Replace(Constants.ETX_STRING, "[ETX]")
                .Replace(Constants.FS_STRING, "[FS]")
                .Replace(Constants.GS_STRING, "[GS]");
        }
    }
}
