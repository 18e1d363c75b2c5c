/*
 * Checks IxlaLor.DeviceAssembly and ObteVex.Hardware.Connect against a two-device config. Each
 * test runs its body through IsolatedDomain.Run with that config plus any INI files it names, and
 * returns a string for the assertions. The tests read back the device and INI lists, the error
 * replies Connect gives before a plug-in is loaded, and how a USB INI fills the request.
 */
using System;
using System.Linq;
using IxlaLor;
using NorlaZa;
using ObteVex;
using Xunit;

namespace Tests.StartChain
{
    public class DeviceAssemblyTests
    {
        /// <summary>
        /// The first device has two INI files, the second with a one-space menu name; the second
        /// device is named with a single space and has no INI files.
        /// </summary>
        static readonly string Config = IsolatedDomain.Config(
            "<device name=\"Acme Pad\" folderName=\"Acme\" assemblyName=\"Acme.dll\" typeName=\"Acme.Pad\"><iniFiles>" +
            "<iniFile fileName=\"Acme.ini\" menuName=\"Acme over TCP\" /><iniFile fileName=\"AcmeSerial.ini\" menuName=\" \" /></iniFiles></device>",
            "<device name=\" \" folderName=\"Blank\" assemblyName=\"Blank.dll\" typeName=\"Blank\" />");

        [Fact]
        public void ListsTheDevicesAndIniFilesOfTheConfig()
        {
            string listed = IsolatedDomain.Run(Config, () =>
            {
                DeviceAssembly.SelectedDeviceName = "Acme Pad";
                return string.Join("|", DeviceAssembly.DeviceNameList) + ";" + string.Join("|", DeviceAssembly.IniFileList) + ";" +
                       string.Join("|", DeviceAssembly.IniFileListWithMenuNames.Select(pair => pair.Key + "=" + pair.Value));
            });

            // The blank-named device is still listed. AcmeSerial.ini is keyed by its own file name
            // because its menu name is blank.
            Assert.Equal("Acme Pad| ;Acme.ini|AcmeSerial.ini;Acme over TCP=Acme.ini|AcmeSerial.ini=AcmeSerial.ini", listed);
        }

        [Fact]
        public void ConnectAnswersErrorsBeforeLoadingAPlugIn()
        {
            string replies = IsolatedDomain.Run(Config, () =>
            {
                Func<DeviceConnectRequest, string> connect = request =>
                {
                    var reply = new Hardware().Connect(request);
                    return reply.response + "/" + reply.responsecode + "/" + reply.description;
                };
                // With nothing set, Connect stops at the empty DLLclass check.
                string empty = connect(new DeviceConnectRequest());
                DeviceAssembly.SelectedDeviceName = "Acme Pad";
                // nomake.ini lacks a make key and Acme.ini gives an unrecognised ConnectionType,
                // so each reply comes from a later check and the Acme plug-in is never reached.
                return empty + "\n" +
                       connect(new DeviceConnectRequest { configfile = "nomake.ini" }) + "\n" +
                       connect(new DeviceConnectRequest { configfile = "Acme.ini" });
            }, ("nomake.ini", "[Device]\nConnectionType=TCPIP\n"), ("Acme.ini", "[Device]\nmake=Acme\nConnectionType=Pigeon\n"));

            string[] lines = replies.Split('\n');
            Assert.Equal("Error/2/DLLclass cannot be empty", lines[0]);
            Assert.StartsWith("Error/2/No device make found in INI file ", lines[1]);
            Assert.EndsWith("nomake.ini", lines[1]);
            Assert.StartsWith("Error/2/Unrecognized value of \"Pigeon\" for \"connectiontype=\" in [Device] section of ", lines[2]);
        }

        [Fact]
        public void UsbConnectKeepsTheVendorIdAndTakesTheIdentityFromTheIni()
        {
            string usb = IsolatedDomain.Run(Config, () =>
            {
                // The request's vendor id 0B00 differs from the INI's 0C00, so the result shows
                // which one wins. The request keeps 0B00, while product id 0062 and the identity
                // LANE1, which lands in ip, come from the INI.
                var request = new DeviceConnectRequest { DLLclass = "Acme Pad", configfile = "AcmeUsb.ini", vendorid = "0B00" };
                new Hardware().Connect(request);
                return request.vendorid + "/" + request.productid + "/" + request.ip;
            }, ("AcmeUsb.ini", "[Device]\nmake=Acme\nConnectionType=USB\n[USB]\nVendorID=0C00\nProductID=0062\nIdentity=LANE1\n"));

            Assert.Equal("0B00/0062/LANE1", usb);
        }
    }
}
