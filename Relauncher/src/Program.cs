/*
 * Starts the file named by the first argument with the remaining arguments after a short dotted
 * pause, returning 0 if the file exists and 1 if not.
 */
using System;
using System.Threading;
using System.Diagnostics;
using System.IO;

namespace Relauncher
{
    class Program
    {
        static int Main(string[] args)
        {
            // Everything after args[0] is joined by single spaces, quoting any argument that holds a
            // space or tab; {"a.exe","x","y"} gives "x y".
            string argsList = "";
            // A quoted argument ending in a backslash gets a second one, so the closing quote is
            // not read as escaped.
            if (args.Length > 1)
                for (int i = 1; i < args.Length; i++)
                    argsList += (i > 1 ? " " : "") + (args[i].IndexOfAny(new char[] { ' ', '\t' }) >= 0 ? "\"" + args[i] + (args[i].EndsWith("\\") ? "\\" : "") + "\"" : args[i]);

            if (File.Exists(args[0]))
            {
                ProcessStartInfo pStart = new ProcessStartInfo(args[0]);
                pStart.Arguments = argsList;
                Console.WriteLine("Launching " + Path.GetFileName(args[0]));
                Console.WriteLine("");
                // Runs for i = 1 to 9, printing nine dots over about 1.8 seconds.
                for (int i = 1; i < 10; i++) { Console.Write("."); Thread.Sleep(200); }
                // Does not wait for the started process to finish.
                Process.Start(pStart);

                return 0; // Success
            }
            else
            {
                Console.WriteLine("File " + args[0] + " Not Found!  ArgCount=" + args.Length);
                return 1; // Fail
            }
        }
    }
}
