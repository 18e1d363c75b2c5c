/*
 * Builds a temporary copy of the test's base folder, replaces the config, creates a new AppDomain
 * rooted there and runs a delegate inside it. The delegate runs through Runner, a
 * MarshalByRefObject proxy. The domain is unloaded once the delegate returns or throws.
 */
using System;
using System.IO;

namespace Tests.StartChain
{
    /// <summary>
    /// Runs code in an AppDomain whose base folder is a copy of the built assemblies with its own
    /// TaldeToDeviceAssembly.config, since DeviceAssembly reads that file once per domain.
    /// </summary>
    public static class IsolatedDomain
    {
        /// <summary>
        /// The delegate and its result cross the domain boundary, so both must be serializable or
        /// MarshalByRefObject. Each call creates a new folder named by a GUID.
        /// </summary>
        public static T Run<T>(string config, Func<T> work, params (string name, string text)[] files)
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Existing .config files are skipped so that the one written below is the only config
            // in the new folder.
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
                if (!file.EndsWith(".config")) File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            // The plug-in folders (bin/<folderName>/) go along.
            foreach (var folder in Directory.GetDirectories(AppDomain.CurrentDomain.BaseDirectory))
            {
                // Only files directly inside each subfolder are copied. Folders nested deeper are
                // not.
                string target = Directory.CreateDirectory(Path.Combine(dir, Path.GetFileName(folder))).FullName;
                foreach (var file in Directory.GetFiles(folder)) File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
            }
            File.WriteAllText(Path.Combine(dir, "TaldeToDeviceAssembly.config"), config);
            // Extra files are written after the copies, so they overwrite any copied file that has
            // the same name.
            foreach (var (name, text) in files) File.WriteAllText(Path.Combine(dir, name), text);
            var domain = AppDomain.CreateDomain(dir, null, new AppDomainSetup { ApplicationBase = dir });
            try
            {
                var runner = (Runner)domain.CreateInstanceAndUnwrap(typeof(Runner).Assembly.FullName, typeof(Runner).FullName);
                return (T)runner.Run(work);
            }
            finally
            {
                // Unloading in finally also releases the domain when the delegate throws.
                AppDomain.Unload(domain);
            }
        }

        /// <summary>
        /// The device strings are concatenated as given inside the devices element, with no
        /// escaping.
        /// </summary>
        public static string Config(params string[] devices) =>
            "<configuration><configSections><section name=\"deviceAssemblySection\" type=\"IxlaLor.DeviceAssemblySection, IxlaLor\" />" +
            "</configSections><deviceAssemblySection><devices>" + string.Concat(devices) + "</devices></deviceAssemblySection></configuration>";

        private class Runner : MarshalByRefObject
        {
            /// <summary>
            /// The delegate is invoked with no arguments, inside the domain where this Runner was
            /// created.
            /// </summary>
            public object Run(Delegate work) => work.DynamicInvoke();
        }
    }
}
