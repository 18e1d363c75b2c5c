/*
 * Exercises the DeviceFramework library with xUnit tests: building commands and parsing responses
 * from templates, BER-TLV and escaped-text round trips, reading processor settings from an INI
 * file, Bisync framing over a real loopback TCP socket, and the command queue on top of it.
 * Messages holds the shared two-template protocol and a Frame helper that builds the exact bytes
 * expected on the wire. LoopbackDevice plays the device by accepting the framework's TCP
 * connection and reading and writing raw bytes. The socket tests follow a strict order: read the
 * framework's frame, answer ACK (0x06) or NAK (0x15), then send a response, and wait on events
 * with timeouts so a hang fails the test instead of blocking it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DeviceFramework;
using DeviceFramework.BinaryParser;
using DeviceFramework.CommandProcessing;
using DeviceFramework.CommonTypes;
using DeviceFramework.Communications;
using DeviceFramework.Data;
using Xunit;

namespace Tests.DeviceFramework
{
    /// <summary>
    /// Message templates of a small device protocol: "01." amount FS → "01R" status FS text.
    /// </summary>
    static class Messages
    {
        /// <summary>
        /// Each factory lambda builds a new node tree on every call. R01 names M01 as the command
        /// it answers. Its Text field has no size and ends at the FS stop byte, which the parsed
        /// value does not include.
        /// </summary>
        public static readonly List<MessageTemplate> Templates = new List<MessageTemplate>
        {
            new MessageTemplate(TemplateType.Command, "M01", null, () => new ListNode
            {
                Id = "M01",
                TemplateNodes = new List<TemplateNode>
                {
                    new VariableNode { Id = "Header", Variable = new VariableItem { Size = 3, Value = "01." } },
                    new VariableNode { Id = "Amount", Variable = new VariableItem { Size = 6, PaddingByte = (byte)'0' } },
                }
            }),
            new MessageTemplate(TemplateType.Response, "R01", new[] { "M01" }, () => new ListNode
            {
                Id = "R01",
                TemplateNodes = new List<TemplateNode>
                {
                    new VariableNode { Id = "Header", Variable = new VariableItem { Size = 3, Value = "01R" } },
                    new VariableNode { Id = "Status", Variable = new VariableItem { Size = 1 } },
                    new VariableNode { Id = "Text", Variable = new VariableItem { StopBytes = new[] { new byte[] { 0x1C } } } },
                }
            }),
        };

        /// <summary>
        /// Builds a new parser from the shared templates on every call, with null as the second
        /// argument.
        /// </summary>
        public static BinaryProtocolParser Parser() => new BinaryProtocolParser(new ParserTemplateBuilder(Templates), null);

        /// <summary>
        /// STX text ETX LRC (XOR of text and ETX), after a 2-byte length when lengthPrefix is set.
        /// </summary>
        public static byte[] Frame(string text, bool badLrc = false, bool lengthPrefix = false)
        {
            // ETX is appended before the LRC is taken, so the LRC covers the text and ETX but not
            // STX.
            var data = Encoding.ASCII.GetBytes(text).Concat(new byte[] { 0x03 }).ToArray();
            // For "Q": 0x51 ^ 0x03 = 0x52, so the frame is 02 51 03 52, four bytes.
            byte lrc = data.Aggregate((byte)0, (x, y) => (byte)(x ^ y));
            // With badLrc every bit of the check byte is flipped, so it can never match.
            var frame = new byte[] { 0x02 }.Concat(data).Concat(new[] { (byte)(badLrc ? lrc ^ 0xFF : lrc) }).ToArray();
            // The prefix is big-endian and counts STX through LRC: for "Q" it is 00 04, making six
            // bytes in all.
            return lengthPrefix ? new[] { (byte)(frame.Length >> 8), (byte)frame.Length }.Concat(frame).ToArray() : frame;
        }
    }

    public class TemplateAndTlvTests
    {
        [Fact]
        public void BuildsACommandAndParsesItsResponseByTemplate()
        {
            var parser = Messages.Parser();
            var command = parser.CreateCommand("M01", new CommandParams(new Parameter("Amount", "1234")), responseTimeout: 1000);
            // Amount "1234" is padded on the left with '0' to six bytes and follows the fixed
            // three-byte header.
            Assert.Equal("01.001234", Encoding.ASCII.GetString((byte[])command.CommandData));
            Assert.True(command.IsCommandWithResponse);

            var result = parser.TryParse(command, Encoding.ASCII.GetBytes("01R0APPROVED\x1C"));
            Assert.True(result.IsComplete, result.ErrorMessage);
            // A complete parse returns the matched response template as the result data.
            var template = (MessageTemplate)result.Data;
            Assert.Equal("R01", template.Id);
            Assert.Equal("0", template.RootNode.GetVariableNodeValueRef<string>("Status"));
            Assert.Equal("APPROVED", template.RootNode.GetVariableNodeValueRef<string>("Text"));

            // "02R" does not match R01's fixed header "01R", so no template accepts the bytes.
            Assert.False(parser.TryParse(command, Encoding.ASCII.GetBytes("02R0X\x1C")).IsComplete);
        }

        [Fact]
        public void BuildingFailsWhenARequiredParameterIsMissing()
        {
            // Amount has no default value, so building without the parameter throws.
            Assert.Throws<ApplicationException>(() => Messages.Parser().CreateCommand("M01", new CommandParams()));
        }

        [Fact]
        public void ParsingAPaddedFieldStripsThePaddingItsBuildAdded()
        {
            // Right alignment, the default, pads on the left, so "12300" is sent as "012300".
            var field = new VariableItem { Size = 6, PaddingByte = (byte)'0' };
            // Parses from offset 0 with fresh length counters; the field takes exactly its six
            // bytes.
            Assert.True(field.ParseAndSet(Encoding.ASCII.GetBytes("012300"), 0, new LengthCounters()).IsComplete);
            Assert.Equal("12300", field.Value);
        }

        [Fact]
        public void ParsesAndWritesBerTlv()
        {
            // 9F27 (two-byte tag) with one byte, 5A with four, and a 0x81-form length of 130 bytes.
            var longValue = Enumerable.Repeat((byte)0xAB, 130).ToArray();
            // The 0x81 length form means one length byte follows, here 0x82 = 130. If the hex
            // fails to parse, bytes is null.
            var bytes = "9F2701805A0412345678".TryParseHex(out var head) ? head.Concat(new byte[] { 0xDF, 0x01, 0x81, 0x82 }).Concat(longValue).ToArray() : null;

            var tags = Tlv.Parse(bytes);
            Assert.Equal(new[] { "9F27", "5A", "DF01" }, tags.Select(t => t.Id.ToUpperInvariant()).ToArray());
            Assert.Equal("80", ((byte[])tags[0].Value).ToHex());
            Assert.Equal("12345678", ((byte[])tags[1].Value).ToHex());
            Assert.Equal(130, ((byte[])tags[2].Value).Length);

            // Writing the tags back must give the same bytes, so the 0x81 long length form has to
            // be kept.
            Assert.Equal(bytes, tags.ToTlvBytes());
        }

        [Fact]
        public void EscapedTextKeepsALiteralAngleBracket()
        {
            // The text "a<CR>b" itself, not a carriage return.
            var bytes = Encoding.ASCII.GetBytes("a<CR>b");
            // The '<' of the literal text must be escaped, or unescaping would read "<CR>" as the
            // single byte 0x0D.
            Assert.Equal(bytes, bytes.ToEscapedString().EscapedStringToByteArray());
        }
    }

    public class ProcessorConfigTests
    {
        [Fact]
        public void ContactlessMsdAidsAndPinBypassAidsAreSetApart()
        {
            // A temporary file is used because IniConfig takes a file path; the finally block
            // removes it.
            var file = System.IO.Path.GetTempFileName();
            try
            {
                // One TSYS section sets the PIN-bypass AID list and the contactless MSD AID list
                // to different values.
                System.IO.File.WriteAllText(file, "[TSYS]\nCtlsPinBypassAllowedForAID=A000000003\nCtlsMsdAllowedForAid=A000000004\n");
                var config = new ProcessorConfig(Logger.ToVoid);
                config.InitializeProcessorConfig(new IniConfig(file), null, "TSYS");

                // Only the MSD key's value lands in CtlsMsdAllowedForAid; the PIN-bypass value
                // must not leak into it.
                Assert.Equal(new[] { "A000000004" }, config.CtlsMsdAllowedForAid);
                // A full AID that begins with the configured A000000003 is expected to allow PIN
                // bypass.
                Assert.True(config.IsPinBypassAllowedForAID("A0000000031010", false));
            }
            finally
            {
                System.IO.File.Delete(file);
            }
        }
    }

    /// <summary>
    /// A device on a loopback TCP connection: the test reads what the framework sends and answers
    /// byte by byte.
    /// </summary>
    public sealed class LoopbackDevice : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free port, which is read back from LocalEndpoint.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private Socket _device;
        public DeviceCommTcpip Comm { get; }
        public BisyncProtocol Protocol { get; }

        public LoopbackDevice(int packetLengthSize = 0)
        {
            _listener.Start();
            var port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            Comm = new DeviceCommTcpip(new TcpipConfig { Address = "127.0.0.1", Port = port.ToString(), ConnectionTimeout = 3000, SendTimeout = 2000, DataReadTimeout = 50, ReceiveBufferSize = 4096 }, null);
            // The accept is started before Connect so the framework's connection has a pending
            // accept; its socket is taken afterwards.
            var accept = _listener.AcceptSocketAsync();
            Assert.Equal(ConnectionStatusType.Connected, Comm.Connect().Status);
            _device = accept.Result;
            // A receive timeout makes Read throw rather than hang when the framework sends fewer
            // bytes than a test expects.
            _device.ReceiveTimeout = 5000;
            Protocol = new BisyncProtocol(Comm, new BisyncConfig { PacketLengthSize = packetLengthSize });
        }

        public byte[] Read(int count)
        {
            var buffer = new byte[count];
            // Receive may return fewer bytes than asked for, so the loop continues until count
            // bytes are in.
            for (var read = 0; read < count;)
                read += _device.Receive(buffer, read, count - read, SocketFlags.None);
            return buffer;
        }

        public void Send(params byte[] data) => _device.Send(data);

        public int Available => _device.Available;

        /// <summary>
        /// The protocol is disposed before its connection, and the device-side socket and listener
        /// go last.
        /// </summary>
        public void Dispose()
        {
            Protocol.Dispose();
            Comm.Disconnect();
            _device?.Close();
            _listener.Stop();
        }
    }

    public class BisyncTests
    {
        private static Command SendCommand(LoopbackDevice device, string text, bool withResponse, out ManualResetEventSlim finalized, int responseTimeout = 0)
        {
            var command = new Command("T", Encoding.ASCII.GetBytes(text), withResponse, responseTimeout: responseTimeout);
            // Out parameters cannot be captured in a lambda, so the event is also kept in a local.
            var done = finalized = new ManualResetEventSlim(false);
            command.Finalized += (s, e) => done.Set();
            device.Protocol.SendCommand(command);
            return command;
        }

        [Fact]
        public void SendsAFrameWithItsLrcAndCompletesOnAck()
        {
            using (var device = new LoopbackDevice())
            {
                var command = SendCommand(device, "ABC", false, out var finalized);
                // The protocol is ready for the next command when the command's handlers run.
                bool? readyWhenFinalized = null;
                // The handler is attached before the ACK is sent, so it is in place before the
                // command can finalize. WaitOne(0) samples the state without blocking.
                command.Finalized += (s, e) => readyWhenFinalized = device.Protocol.ReadyForCommand.WaitOne(0);
                Assert.Equal(new byte[] { 0x02, (byte)'A', (byte)'B', (byte)'C', 0x03, 'A' ^ 'B' ^ 'C' ^ 0x03 }, device.Read(6));
                device.Send(0x06);
                Assert.True(finalized.Wait(5000));
                Assert.Equal(CommandStatusType.Completed, command.Result.Code);
                // This handler may not have run yet when finalized.Wait returns, so the test spins
                // until it has recorded a value.
                Assert.True(SpinWait.SpinUntil(() => readyWhenFinalized != null, 5000));
                Assert.True(readyWhenFinalized);
            }
        }

        [Fact]
        public void ResendsTheFrameOnNak()
        {
            using (var device = new LoopbackDevice())
            {
                var command = SendCommand(device, "XY", false, out var finalized);
                var first = device.Read(5);
                device.Send(0x15);
                // After a NAK the same five bytes (STX X Y ETX LRC) are expected to be sent again.
                Assert.Equal(first, device.Read(5));
                device.Send(0x06);
                Assert.True(finalized.Wait(5000));
                Assert.Equal(CommandStatusType.Completed, command.Result.Code);
            }
        }

        [Fact]
        public void RefusesAResponseWithABadLrcAndTakesTheResend()
        {
            // With a length field the protocol knows the frame is whole, so a bad LRC is answered
            // by a NAK at once.
            using (var device = new LoopbackDevice(packetLengthSize: 2))
            {
                object evaluated = null;
                var received = new ManualResetEventSlim(false);
                device.Protocol.EvaluateResponse += (s, e) => { evaluated = e.Response; received.Set(); };
                SendCommand(device, "Q", true, out _, 3000);
                Assert.Equal(Messages.Frame("Q", lengthPrefix: true), device.Read(6));
                // With a two-byte length field even the single ACK byte is prefixed, with length
                // 00 01.
                device.Send(0, 1, 0x06);
                // The pause keeps the ACK and the response frame from arriving in one read.
                Thread.Sleep(200);
                device.Send(Messages.Frame("RESP", badLrc: true, lengthPrefix: true));
                // The NAK carries the same length prefix as the ACK.
                Assert.Equal(new byte[] { 0, 1, 0x15 }, device.Read(3));
                // A frame with a bad LRC must not reach EvaluateResponse.
                Assert.False(received.IsSet);
                device.Send(Messages.Frame("RESP", lengthPrefix: true));
                Assert.True(received.Wait(5000));
                Assert.Equal("RESP", Encoding.ASCII.GetString((byte[])evaluated));
            }
        }

        [Theory]
        [InlineData(0)] // a whole frame with a bad LRC, which could still be arriving
        [InlineData(2)] // a length field larger than the frame
        public void NaksAResponseThatNeverCompletes(int packetLengthSize)
        {
            using (var device = new LoopbackDevice(packetLengthSize))
            {
                var prefix = packetLengthSize != 0;
                object evaluated = null;
                var received = new ManualResetEventSlim(false);
                device.Protocol.EvaluateResponse += (s, e) => { evaluated = e.Response; received.Set(); };
                SendCommand(device, "Q", true, out _, 500);
                device.Read(prefix ? 6 : 4);
                device.Send(prefix ? new byte[] { 0, 1, 0x06 } : new byte[] { 0x06 });
                Thread.Sleep(200);
                // With a prefix, the length 20 exceeds the seven-byte frame, so the frame never
                // completes. Without one, a bad LRC leaves the protocol unable to tell whether
                // more bytes are coming.
                device.Send(prefix ? new byte[] { 0, 20 }.Concat(Messages.Frame("RESP")).ToArray() : Messages.Frame("RESP", badLrc: true));
                // Either way the test expects the incomplete response to end in a NAK, after which
                // a good resend is taken.
                Assert.Equal(prefix ? new byte[] { 0, 1, 0x15 } : new byte[] { 0x15 }, device.Read(prefix ? 3 : 1));
                device.Send(Messages.Frame("RESP", lengthPrefix: prefix));
                Assert.True(received.Wait(5000));
                Assert.Equal("RESP", Encoding.ASCII.GetString((byte[])evaluated));
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ANonFinalAnswerLeavesTheResponseTimed(bool accept)
        {
            using (var device = new LoopbackDevice())
            {
                device.Protocol.EvaluateResponse += (s, e) =>
                {
                    // False marks the answer as not final, so the command keeps waiting for its
                    // response.
                    if (accept) device.Protocol.OnResponseAccepted(false);
                    else device.Protocol.OnResponseRejected(false);
                };
                var command = SendCommand(device, "Q", true, out var finalized, 300);
                device.Read(4);
                device.Send(0x06);
                Thread.Sleep(200);
                device.Send(Messages.Frame("RESP"));
                // An accepted answer is acknowledged with ACK, a rejected one with NAK.
                Assert.Equal(accept ? 0x06 : 0x15, device.Read(1)[0]);
                Assert.True(finalized.Wait(5000));
                // With no final answer inside the 300 ms response timeout, the command ends as
                // NoResponse.
                Assert.Equal(CommandStatusType.NoResponse, command.Result.Code);
                // NakSentCountToError (3) NAKs in all, a rejection's own included.
                Assert.Equal(Enumerable.Repeat((byte)0x15, accept ? 3 : 2), device.Read(device.Available));
            }
        }
    }

    public class CommandQueueTests
    {
        [Fact]
        public void SendsACommandAndMatchesItsResponse()
        {
            using (var device = new LoopbackDevice())
            using (var queue = new CommandQueue(device.Protocol, Messages.Parser()))
            {
                // This command comes from a second parser; the queue matches responses with its
                // own.
                var command = Messages.Parser().CreateCommand("M01", new CommandParams(new Parameter("Amount", "500")), responseTimeout: 3000);
                var finalized = new ManualResetEventSlim(false);
                command.Finalized += (s, e) => finalized.Set();
                queue.ProcessCommand(command);

                // Twelve bytes: STX, the nine-byte "01.000500", ETX and LRC.
                Assert.Equal(Messages.Frame("01.000500"), device.Read(12));
                device.Send(0x06);
                // ACK and response are sent back to back with no pause, so they may arrive in one
                // read.
                device.Send(Messages.Frame("01R0OK\x1C"));
                // The framework acknowledges the valid response frame.
                Assert.Equal(new byte[] { 0x06 }, device.Read(1));
                Assert.True(finalized.Wait(5000));
                Assert.Equal(CommandStatusType.Completed, command.Result.Code);
                Assert.Equal("OK", command.GetLastResponse<MessageTemplate>().RootNode.GetVariableNodeValueRef<string>("Text"));
                // IsCommandInProcess may still be set just after Finalized, so the test waits for
                // it to clear.
                Assert.True(SpinWait.SpinUntil(() => !queue.IsCommandInProcess, 2000));
            }
        }

        [Fact]
        public void CancelStopsTheCommandInProcessAndRefusesNewOnesUntilCancelEnd()
        {
            using (var device = new LoopbackDevice())
            using (var queue = new CommandQueue(device.Protocol, Messages.Parser()))
            {
                var parser = Messages.Parser();
                // The long timeout keeps the command waiting for its response when the cancel
                // arrives.
                var waiting = parser.CreateCommand("M01", new CommandParams(new Parameter("Amount", "1")), responseTimeout: 10000);
                queue.ProcessCommand(waiting);
                device.Read(12);
                device.Send(0x06);
                // Waiting for the device to take the command makes the cancel hit a command that
                // is in process.
                Assert.True(SpinWait.SpinUntil(() => waiting.IsDeviceReceivedCommand, 5000));

                // The test expects CancelBegin's task to be complete as soon as it returns.
                Assert.True(queue.CancelBegin().IsCompleted);
                Assert.Equal(CommandStatusType.Cancelled, waiting.Result.Code);
                var during = parser.CreateCommand("M01", new CommandParams(new Parameter("Amount", "2")));
                // During a cancel a new command is expected to end Cancelled at once, without
                // being sent.
                queue.ProcessCommand(during);
                Assert.Equal(CommandStatusType.Cancelled, during.Result.Code);

                queue.CancelEnd(Locale.Default());
                var after = parser.CreateCommand("M01", new CommandParams(new Parameter("Amount", "3")), responseTimeout: 3000);
                queue.ProcessCommand(after);
                // After CancelEnd the next command is sent normally, with Amount "3" padded to
                // "000003".
                Assert.Equal(Messages.Frame("01.000003"), device.Read(12));
            }
        }

        [Fact]
        public void TimesOutWhenNoResponseComes()
        {
            using (var device = new LoopbackDevice())
            using (var queue = new CommandQueue(device.Protocol, Messages.Parser()))
            {
                var command = Messages.Parser().CreateCommand("M01", new CommandParams(new Parameter("Amount", "1")), responseTimeout: 300);
                var finalized = new ManualResetEventSlim(false);
                command.Finalized += (s, e) => finalized.Set();
                queue.ProcessCommand(command);
                device.Read(12);
                device.Send(0x06);

                // The wait is far longer than the 300 ms response timeout, leaving room for the
                // protocol's retries.
                Assert.True(finalized.Wait(10000));
                Assert.Equal(CommandStatusType.NoResponse, command.Result.Code);
                Assert.True(SpinWait.SpinUntil(() => !queue.IsCommandInProcess, 2000));
            }
        }
    }
}
