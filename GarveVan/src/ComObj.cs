/*
 * Holds one terminal link, either a serial port or a TCP stream that may be wrapped in TLS. Each
 * OpenComm closes the previous link, builds the stream, and calls Start, which binds both
 * background threads to that stream. CloseComm clears isOpen and the stream, so the loops stop and
 * waiters wake up. The received queue is guarded by locking on the queue itself, and dataArrived
 * wakes any thread that waits on it. GetIPFromMAC stands apart: it looks a MAC up in the output of
 * arp -a.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;

namespace GarveVan
{
    /// <summary>
    /// One serial or TCP link to a terminal. A reader thread queues every byte received; a second
    /// thread calls the DataReceivedCallback, one call at a time, for as long as bytes wait in the
    /// queue, and the callback takes them with BytesToGet and GetByte.
    /// </summary>
    public class ComObj
    {
        SerialPort serialPort;
        TcpClient tcpClient;
        /// <summary>
        /// The stream the threads are bound to. Each loop stops once this field is replaced or set
        /// to null.
        /// </summary>
        Stream stream;
        Action dataReceivedCallback;
        readonly Queue<byte> received = new Queue<byte>();
        /// <summary>
        /// Each waiter also uses a timeout (200 ms in the dispatcher, 50 ms in GetByte), so a
        /// missed Set only delays it.
        /// </summary>
        readonly AutoResetEvent dataArrived = new AutoResetEvent(false);
        /// <summary>
        /// Volatile so the reader, dispatcher and GetByte threads see the false that CloseComm
        /// writes.
        /// </summary>
        volatile bool isOpen = false;

        public bool OpenComm(Cfg_COM config)
        {
            CloseComm();
            try
            {
                // The port name is built from the number; for example, ComPort 3 gives "COM3".
                serialPort = new SerialPort("COM" + config.ComPort, config.BaudRate, config.Parity, config.DataBits, config.StopBits);
                serialPort.Handshake = config.Handshake;
                serialPort.Open();
                return Start(serialPort.BaseStream, config.DataReceivedCallback);
            }
            catch
            {
                // Any failure closes whatever was opened and returns false; the exception is not
                // passed on.
                CloseComm();
                return false;
            }
        }

        public bool OpenComm(Cfg_TCP config)
        {
            CloseComm();
            try
            {
                tcpClient = new TcpClient();
                tcpClient.Connect(config.RemoteIP, config.RemotePort);
                Stream s = tcpClient.GetStream();
                if (config.SSL)
                {
                    // The client certificate is offered only when CertPath names one.
                    SslStream ssl = new SslStream(s, false);
                    X509CertificateCollection certs = new X509CertificateCollection();
                    if (!String.IsNullOrEmpty(config.CertPath))
                        certs.Add(new X509Certificate2(config.CertPath, config.PassPhrase));
                    // Certificate revocation is not checked. A handshake failure throws, and the
                    // catch below then closes the link.
                    ssl.AuthenticateAsClient(config.ServerName, certs, config.SSLProtocol, false);
                    s = ssl;
                }
                // The timeout bounds each Send on a TCP link.
                s.WriteTimeout = config.WriteTimeout;
                return Start(s, config.DataReceivedCallback);
            }
            catch
            {
                CloseComm();
                return false;
            }
        }

        /// <summary>
        /// Always returns true. Each thread gets s as its parameter, so a thread left over from an
        /// earlier link sees the field has changed and exits.
        /// </summary>
        bool Start(Stream s, Action callback)
        {
            stream = s;
            dataReceivedCallback = callback;
            // Drops bytes left over from the previous link.
            lock (received) received.Clear();
            isOpen = true;
            new Thread(ReadLoop) { IsBackground = true, Name = "ComObj reader" }.Start(s);
            new Thread(DispatchLoop) { IsBackground = true, Name = "ComObj dispatcher" }.Start(s);
            return true;
        }

        void ReadLoop(object link)
        {
            Stream s = (Stream)link;
            byte[] buffer = new byte[4096];
            try
            {
                int count;
                // A Read that returns 0 (the peer closed) ends the loop. So does any exception,
                // such as the one thrown when CloseComm closes the stream.
                while (isOpen && stream == s && (count = s.Read(buffer, 0, buffer.Length)) > 0)
                {
                    lock (received)
                        for (int i = 0; i < count; i++)
                            received.Enqueue(buffer[i]);
                    dataArrived.Set();
                }
            }
            catch
            {
            }
        }

        void DispatchLoop(object link)
        {
            while (isOpen && stream == link)
            {
                if (BytesToGet() == 0)
                {
                    dataArrived.WaitOne(200);
                    continue;
                }
                try
                {
                    // Callback exceptions are swallowed so the dispatcher keeps running. The loop
                    // calls the callback again for as long as any byte remains queued.
                    dataReceivedCallback?.Invoke();
                }
                catch
                {
                }
            }
        }

        public void CloseComm()
        {
            // isOpen is cleared first, so the loops and GetByte see the close before the stream
            // goes away.
            isOpen = false;
            try { stream?.Close(); } catch { }
            try { tcpClient?.Close(); } catch { }
            try { serialPort?.Close(); } catch { }
            stream = null;
            tcpClient = null;
            serialPort = null;
            // Wakes a waiting thread so it rechecks isOpen at once instead of waiting out its
            // timeout.
            dataArrived.Set();
        }

        public void Send(byte[] data)
        {
            if (!isOpen)
                throw new IOException("Link is not open");
            stream.Write(data, 0, data.Length);
            stream.Flush();
        }

        public int BytesToGet()
        {
            lock (received) return received.Count;
        }

        /// <summary>
        /// Takes the next received byte, waiting while the link is open and none has arrived yet.
        /// </summary>
        public byte GetByte()
        {
            while (true)
            {
                lock (received)
                    if (received.Count > 0)
                        return received.Dequeue();
                // The queue is checked before isOpen, so bytes that arrived before the close can
                // still be taken; only an empty queue on a closed link throws.
                if (!isOpen)
                    throw new IOException("Link is closed");
                dataArrived.WaitOne(50);
            }
        }

        /// <summary>
        /// Finds the IP address the ARP table holds for a MAC address (any of "-", ":" or no
        /// separator). Gives "" when the MAC is empty or not in the table.
        /// </summary>
        public string GetIPFromMAC(string mac, int port)
        {
            if (String.IsNullOrWhiteSpace(mac))
                return "";
            // Reduces the MAC to bare upper-case hex; for example, "00-1a-2B-3c-4D-5e" becomes
            // "001A2B3C4D5E".
            string wanted = Regex.Replace(mac, "[^0-9A-Fa-f]", "").ToUpperInvariant();
            try
            {
                Process p = new Process();
                p.StartInfo.FileName = "arp";
                p.StartInfo.Arguments = "-a";
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.CreateNoWindow = true;
                p.Start();
                string table = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                foreach (string line in table.Split('\n'))
                {
                    Match ip = Regex.Match(line, @"\d{1,3}(\.\d{1,3}){3}");
                    Match hw = Regex.Match(line, @"([0-9A-Fa-f]{1,2}[-:]){5}[0-9A-Fa-f]{1,2}");
                    // Each octet in the table is padded to two digits before comparing, so
                    // "0:1a:2b:3c:4d:5e" also matches "001A2B3C4D5E". The first matching line
                    // wins.
                    if (ip.Success && hw.Success && String.Concat(Array.ConvertAll(hw.Value.Split('-', ':'), b => b.PadLeft(2, '0'))).ToUpperInvariant() == wanted)
                        return ip.Value;
                }
            }
            catch
            {
            }
            // Also reached when arp cannot be started or its output cannot be read.
            return "";
        }
    }
}
