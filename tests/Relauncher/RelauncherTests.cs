/*
 * Runs Relauncher.exe under mono as a child process and checks its exit code and standard output.
 * One test has it start a shell script that records the arguments it receives, and the other test
 * gives it a path that does not exist.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests.Relauncher
{
    public class RelauncherTests
    {
        /// <summary>
        /// Arguments are joined with single spaces and not re-quoted, so any quotes a caller puts
        /// inside an argument reach Relauncher's command line as written.
        /// </summary>
        static (int code, string output) Run(params string[] args)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Relauncher.exe");
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args))
            { UseShellExecute = false, RedirectStandardOutput = true };
            using (var p = Process.Start(start))
            {
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // output pipe while the test waits on it.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return (p.ExitCode, output);
            }
        }

        [Fact]
        public void StartsTheFileWithItsArguments()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string script = Path.Combine(dir, "target.sh"), mark = Path.Combine(dir, "args.txt");
            // The script prints each argument followed by '|' into args.txt, so an argument with a
            // space shows up as one field.
            File.WriteAllText(script, "#!/bin/sh\nprintf '%s|' \"$@\" > " + mark + "\n");
            Process.Start("chmod", "+x " + script).WaitForExit();

            // An argument with a space reaches the file whole.
            var (code, output) = Run(script, "one", "\"two three\"");

            Assert.Equal(0, code);
            Assert.Contains("Launching target.sh", output);
            // The target can still be running after Relauncher exits, so this polls for the mark
            // file for up to 5 s (50 × 100 ms). The extra sleep gives the write time to finish.
            for (int i = 0; i < 50 && !File.Exists(mark); i++) System.Threading.Thread.Sleep(100);
            System.Threading.Thread.Sleep(100);
            Assert.Equal("one|two three|", File.ReadAllText(mark).Trim());
        }

        [Fact]
        public void ReportsAMissingFile()
        {
            var (code, output) = Run("/no/such/file", "x");

            Assert.Equal(1, code);
            // ArgCount=2 counts both arguments given to Relauncher, the path and "x".
            Assert.Contains("File /no/such/file Not Found!  ArgCount=2", output);
        }
    }
}
