/*
 * Writes an INI file with a comment line, spaces around '=' and a quoted value, then changes and
 * adds keys through IniFile and reads them back. The assertions show that section names match with
 * or without brackets and that key names ignore case. They also show that surrounding quotes are
 * dropped and that missing keys return the caller's default.
 */
using System;
using System.IO;
using TalsaNex;
using Xunit;

namespace Tests.StartChain
{
    public class IniFileTests
    {
        [Fact]
        public void WritesAndReadsKeysThroughKernel32()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".ini");
            File.WriteAllText(path, "; settings\n[Device]\nmake = Acme\n\n[TCPIP]\nIP=\"127.0.0.1\"\n");
            var ini = new IniFile(path);

            ini.WriteProfileString("TCPIP", "PORT", "9001");
            ini.WriteProfileString("Device", "make", "Other");
            ini.WriteProfileString("Serial", "Port", "COM3");

            Assert.Equal("Other", ini.GetProfileString("[Device]", "MAKE", ""));
            Assert.Equal("127.0.0.1", ini.GetProfileString("TCPIP", "IP", ""));
            Assert.Equal(9001, ini.GetProfileInt("[TCPIP]", "PORT", -1));
            Assert.Equal("COM3", ini.GetProfileString("Serial", "Port", ""));
            Assert.Equal("none", ini.GetProfileString("Serial", "Missing", "none"));
            Assert.Equal(-1, ini.GetProfileInt("Serial", "Missing", -1));
            // "COM3" is not a number, so GetProfileInt returns 0 rather than the default -1.
            Assert.Equal(0, ini.GetProfileInt("Serial", "Port", -1));
            // The comment and the line order stay as they were, and the rewritten key loses the
            // spaces around '='.
            Assert.StartsWith("; settings\n[Device]\nmake=Other\n", File.ReadAllText(path));
        }
    }
}
