/*
 * Loads the updater's settings from a temporary XML file by calling its static Load through
 * reflection, then reads each static property back by name.
 */
using System;
using System.IO;
using Xunit;

namespace Tests.Libraries
{
    /// <summary>The updater's settings (LordaNia); its class is internal, so it is reached by reflection.</summary>
    public class LordaNiaTests
    {
        [Fact]
        public void SettingsAreReadFromTheFile()
        {
            // Passing true makes GetType throw when the type cannot be found, instead of returning
            // null.
            var cfg = Type.GetType("LordaNia.cConfiguration, LordaNia", true);
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "<TaldeTo><General><ProxyIP>127.0.0.1</ProxyIP><ProxyPort>3128</ProxyPort>"
                + "<ProxyUsername>proxyuser</ProxyUsername><ProxyPassword>secret</ProxyPassword><ProxyPreConfig>Y</ProxyPreConfig>"
                + "</General></TaldeTo>");

            cfg.GetMethod("Load").Invoke(null, new object[] { file });
            object Get(string name) => cfg.GetProperty(name).GetValue(null);

            Assert.Equal("127.0.0.1", Get("proxy_ip"));
            // The port text "3128" comes back as an int, and the "Y" in ProxyPreConfig comes back
            // as the bool true.
            Assert.Equal(3128, Get("proxy_port"));
            Assert.Equal("proxyuser", Get("proxy_username"));
            Assert.Equal("secret", Get("proxy_password"));
            Assert.Equal(true, Get("proxy_preconfig"));
            Assert.Equal(false, Get("log"));   // a file without a Log tag turns logging off
            File.Delete(file);
        }
    }
}
