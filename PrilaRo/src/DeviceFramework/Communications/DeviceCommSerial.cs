using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using PrilaRo.DeviceFramework.CommonTypes;
using PrilaRo.DeviceFramework.Data;
using PrilaRo.DeviceFramework.Utility;
using System.Diagnostics;
using System.Management;
using System.Reflection.Emit;

namespace PrilaRo.DeviceFramework.Communications
{
	/// <summary>
	/// Serial implementation of IDeviceComm. Incoming bytes collect in ReceivedDataBuffer and are
	/// handed up once the line stays quiet for ReadTimeout ms, or sooner when the caller's
	/// completion check passes. Bytes already delivered stay buffered until ClearReceivedData
	/// removes them.
	/// </summary>
	public class DeviceCommSerial : IDeviceComm, IDisposable
	{
		private Logger Log { get; set; }
		private SerialPortConfig SerialConfig { get; set; }
		private LockingList<byte> ReceivedDataBuffer { get; set; }
		private SerialPort ComPort { get; set; }
		public bool IsConnected { get { return ComPort != null && ComPort.IsOpen; } }
		public int DataReadTimeout { get { return SerialConfig.ReadTimeout; } }
		private Func<object, bool> IsImmediateResponse { get; set; }
		public CommunicationChannel Channel { get; set; }

		// IDeviceComm events handles
		public event DataReceivedEventHandler DataReceived;
		public event ConnectionStatusEventHandler ConnectionStatusChanged;
		public event ConnectionErrorEventHandler ConnectionError;
		public event DataReceivedProgressEventHandler DataReceivedProgress;
		public AutoResetEvent FlushDataDetected { get; set; }
		private EventTimer SerialSilenceTimer { get; set; }

		/// <summary>
		/// Validation throws ArgumentException before any state is set. A null logger falls back to
		/// Logger.ToVoid.
		/// </summary>
		public DeviceCommSerial(SerialPortConfig serialConfig, Logger logger = null)
		{
			Log = logger ?? Logger.ToVoid;

			// Validate external configuration.
			ValidateConfiguration(serialConfig);
			SerialConfig = serialConfig;
			// The same ReadTimeout value is the silence interval that ends a reply, which is why
			// validation bounds it to 1-60,000 ms.
			SerialSilenceTimer = new EventTimer(SerialConfig.ReadTimeout, OnSerialSilenceOccured);

			// Populate channel for use by call machines.
			Channel = String.IsNullOrEmpty(SerialConfig.Channel.Name)
				? new CommunicationChannel
				{
					Id = SerialConfig.PortName,
					Name = SerialConfig.PortName,
					Description = "Serial port."
				}
				: SerialConfig.Channel;

			// Create internal buffer for incoming data tracking.
			ReceivedDataBuffer = new LockingList<byte>();
		}

		private void ValidateConfiguration(SerialPortConfig config)
		{
			if (config == null)
			{
				throw new ArgumentException("Invalid SerialPortConfig object, the configuration cannot be null.", "config");
			}

			// Set acceptable parameter values.
			int[] baudRates = new[] { 9600, 14400, 19200, 38400, 57600, 115200 };
			// Only 8 data bits are accepted.
			int[] dataBits = new[] { 8 };
			StopBits[] stopBits = new[] { StopBits.One, StopBits.Two };
			Parity[] parities = new[] { Parity.None, Parity.Even, Parity.Mark, Parity.Odd, Parity.Space };
			Handshake[] handhsakes = new[] { Handshake.None, Handshake.RequestToSend };
			
			// Verify each port parameter.
			if (config.PortName == null || (!config.PortName.StartsWith("COM", StringComparison.OrdinalIgnoreCase)) || config.PortName.Length < 4 || config.PortName.Length > 6)
			{
				throw new ArgumentException(String.Format("Invalid serial port name '{0}', the port names should follow the format 'COMX' where X is the number 1-256", config.PortName ?? "null"));
			}
			
			// The length check of 4-6 allows "COM1" through "COM999". This numeric check then
			// rejects 0 and anything above 256, such as "COM300".
			int portNumber;
			if (!(Int32.TryParse(config.PortName.Substring(3), out portNumber)) || portNumber == 0 || portNumber > 256)
			{
				throw new ArgumentException(String.Format("Invalid serial port name '{0}', the port name should follow the format 'COMX' where X is the number 1-256", config.PortName ?? "null"));
			}
			
			if (!baudRates.Contains(config.BaudRate))
			{
				throw new ArgumentException(String.Format("Invalid serial port baud rate '{0}', the supported port baud rates is {1}", config.BaudRate, String.Join(", ", baudRates)));
			}
			
			if (!dataBits.Contains(config.DataBits))
			{
				throw new ArgumentException(String.Format("Invalid serial port data bit '{0}', the supported port data bits is {1}", config.DataBits, String.Join(", ", dataBits)));
			}
			
			if (!stopBits.Contains(config.StopBits))
			{
				throw new ArgumentException(String.Format("Invalid serial port stop bit '{0}', the supported port stop bits is {1}", config.StopBits, String.Join(", ", stopBits)));
			}
			
			if (!parities.Contains(config.Parity))
			{
				throw new ArgumentException(String.Format("Invalid serial port parity '{0}', the supported port parities is {1}", config.Parity, String.Join(", ", parities)));
			}
			
			if (!handhsakes.Contains(config.Handshake))
			{
				throw new ArgumentException(String.Format("Invalid serial port handshake '{0}', the supported port handshakes is {1}", config.Handshake, String.Join(", ", handhsakes)));
			}
			
			if (config.ReadTimeout <= 0 || config.ReadTimeout > 60000)
			{
				throw new ArgumentException(String.Format("Invalid value '{0}' of ReadTimeout, the value must be in a range 1-60,000.", config.ReadTimeout));
			}
		}
		
		/// <summary>
		/// Every hardware error goes upward as InvalidState. The error type only changes the text.
		/// </summary>
		private void OnErrorReceived(object sender, SerialErrorReceivedEventArgs e)
		{
			// Describe the error type.
			string errorType;
			switch (e.EventType)
			{
				case SerialError.RXOver:
					errorType = "An input buffer overflow has occurred. There is either no room in the input buffer, or a character was received after the end-of-file (EOF) character.";
					break;

				case SerialError.Overrun:
					errorType = "A character-buffer overrun has occurred. The next character is lost.";
					break;

				case SerialError.RXParity:
					errorType = "The hardware detected a parity error.";
					break;

				case SerialError.Frame:
					errorType = "The hardware detected a framing error.";
					break;

				case SerialError.TXFull:
					errorType = "The application tried to transmit a character, but the output buffer was full.";
					break;

				default:
					errorType = "Undocumented.";
					break;
			}

			Log.Write(String.Format("{2}: DeviceCommSerial.OnErrorReceived: Type: '{0}', Description: '{1}'.", e.EventType, errorType, SerialConfig.PortName));
			if (ConnectionError == null)
			{
				return;
			}

			ConnectionError(this, new ConnectionErrorEventArgs(ConnectionErrorType.InvalidState, errorType));
		}

		/// <summary>
		/// Pin changes are only logged and are never raised as events.
		/// </summary>
		private void OnPinChanged(object sender, SerialPinChangedEventArgs e)
		{
			string pinChange;
			switch (e.EventType)
			{
				case SerialPinChange.CtsChanged:
					pinChange = "The Clear to Send (CTS) signal changed state. " +
								"This signal is used to indicate whether data can be sent over the serial port.";
					break;

				case SerialPinChange.DsrChanged:
					pinChange = "The Data Set Ready (DSR) signal changed state. " +
								"This signal is used to indicate whether the device on the serial port is ready to operate.";
					break;

				case SerialPinChange.CDChanged:
					pinChange = "The Carrier Detect (CD) signal changed state. " +
								"This signal is used to indicate whether a modem is connected to a working phone line and a data carrier signal is detected.";
					break;

				case SerialPinChange.Ring:
					pinChange = "A ring indicator was detected.";
					break;

				case SerialPinChange.Break:
					pinChange = "A break was detected on input.";
					break;

				default:
					pinChange = "Undocumented.";
					break;
			}

			Log.Write(String.Format("{2}: DeviceCommSerial.OnPinChanged: Type: {0}, Description: {1}.", e.EventType, pinChange, SerialConfig.PortName));
		}

		#region IDisposable Members

		// IDeviceComm and IDisposable implementation
		// Dispose method

		/// <summary>
		/// Disposes the DeviceCommSerial object, closes all the resources. Any subsequest call to the object will result in an exception.
		/// </summary>
		public void Dispose()
		{
			// Release internal timer.
			if (SerialSilenceTimer != null)
			{
				// With the timer nulled, a later silence callback skips its Stop call.
				SerialSilenceTimer.Dispose();
				SerialSilenceTimer = null;
			}

			// Release COM port resource.
			if (ComPort == null)
			{
				return;
			}

			// Disposing the SerialPort also closes it. With ComPort null, Connect builds a new
			// port and Disconnect only reports a warning.
			ComPort.Dispose();
			ComPort = null;
		}

		// Arrives as an independent thread. The thread is shared among all the serial devices. Handle exceptions
		// to avoid app termination in case of an exception.
		private void DataReceivedHandler(object sender, SerialDataReceivedEventArgs ea)
		{
			// This code follows closely discussion reported here:
			// http://stackoverflow.com/questions/2132586/c-sharp-and-serialport-parsing-frames-of-data

			SerialPort port = sender as SerialPort;
			if (port == null)
			{
				Log.Write(String.Format("{0}: DataReceivedHandler: Error. Method is called with the null sender object.", SerialConfig.PortName));
				return;
			}

			try
			{
				// Flush publishes FlushDataDetected while it waits for silence. During that time
				// incoming bytes are thrown away instead of buffered, and Set tells Flush the line
				// is still busy so its wait starts again.
				if (FlushDataDetected != null)
				{
					Log.Write(String.Format("{0}: DeviceCommSerial.DataReceivedHandler: Flush detected. {2} bytes discarded, waiting for {1:N0} ms of silence.", SerialConfig.PortName, SerialConfig.SilenceIntervalToFlush, ComPort.BytesToRead));
					// Discard incoming data. We don't assume that we need to do anything here.
					try
					{ 
						ComPort.BaseStream.Flush();
						ComPort.DiscardInBuffer();
						ComPort.DiscardOutBuffer();
						FlushDataDetected.Set();
					}
					catch { }

					return;
				}

				// Read in chunks of the port's read buffer size.
				var buffer = new byte[ComPort.ReadBufferSize]; 

				// Reading continues while bytes are still queued, so data that arrives during
				// processing is taken in the same call.
				do
				{
					try
					{
						// Read data from the pipe into location for processing
						int bytesRead = port.Read(buffer, 0, buffer.Length);

						// A read of zero bytes neither adds data nor touches the timer. Each
						// non-empty chunk restarts the silence timer. With ReadTimeout 200, chunks
						// at 0 and 150 ms are delivered about 350 ms after the first.
						if (bytesRead != 0)
						{
							// Update list of received data.
							ReceivedDataBuffer.AddRange(buffer, bytesRead);

							// The check sees the whole accumulated buffer, not just this chunk. On
							// a match the reply is delivered at once and the check is dropped.
							// Later chunks then wait for silence until the next SendData supplies
							// a new check.
							if (IsImmediateResponse != null && IsImmediateResponse(ReceivedDataBuffer))
							{
								// Move received data to the upper lever, stop the timer
								OnSerialSilenceOccured(DateTime.Now);
								IsImmediateResponse = null;
							}
							else
							{
								// Start or restart the timer to signal that the data stream has ended.
								SerialSilenceTimer.Start();
							}
						}

						// Raised after every read, including one that returned no bytes.
						if (DataReceivedProgress != null)
						{
							DataReceivedProgress(this, new DataReceivedProgressEventArgs(buffer.Length, ReceivedDataBuffer.Count));
						}
					}
					catch(TimeoutException )
					{
						// We should not report errors in such situations. Assume the buffer is empty and stop reading.
						break;
					}
					catch (InvalidOperationException ex)
					{
						// COM port is closed.
						string errMsg = String.Format("Error: Unable to read from the port '{0}'. The specified port is not open. Error message: '{1}'.", ComPort.PortName, ex.Message);

						Log.Write(errMsg);
						if (ConnectionError == null)
						{
							return;
						}

						ConnectionError(sender, new ConnectionErrorEventArgs(ConnectionErrorType.InvalidState, errMsg));
						return;
					}
					catch (Exception ex)
					{
						// Parameter was not valid.
						string errMsg = String.Format("Error: Unable to read from the port '{0}'. Invalid parameters was passed to the Read method. Error message: '{1}'.", ComPort.PortName,
							ex.Message);

						Log.Write(errMsg);
						if (ConnectionError == null)
						{
							return;
						}

						ConnectionError(sender,
							new ConnectionErrorEventArgs(ConnectionErrorType.InvalidConfiguration,
								errMsg));
						return;
					}
				} while (port.BytesToRead != 0);
			}
			catch (Exception ex)
			{
				// An error was thrown while we were trying to read. Let's ignore that in case we used to read from the port, but the port
				// has been closed meanwhile.
				if (!port.IsOpen)
				{
					return;
				}

				// Reached only while the port is still open. Errors that follow a close are
				// dropped without logging.
				Log.Write(String.Format("{1}: DeviceCommSerial.DataReceivedHandler: Error while trying to read from the serial port. Message: {0}", ex.Message, SerialConfig.PortName));
			}			
		}

		/// <summary>
		/// The buffer is not cleared here. Each delivery is a copy of everything received since the
		/// last ClearReceivedData, so earlier bytes appear again unless the consumer removes them.
		/// Nothing is raised for an empty buffer or when there is no subscriber.
		/// </summary>
		private void OnSerialSilenceOccured(DateTime signaledTime)
		{
			// Stop the timer.
			if (SerialSilenceTimer != null)
			{
				SerialSilenceTimer.Stop(true);
			}

			if (DataReceived == null || ReceivedDataBuffer == null)
			{
				return;
			}

			// No reason to raise event if we didn't receive anything.
			if (ReceivedDataBuffer.Count == 0)
			{
				return;
			}

			DataReceived(this, new DataReceivedEventArgs(ReceivedDataBuffer.ToArray()));
		}
		#endregion

		// IDeviceComm implementation
		/// <summary>
		/// Perform discovery of all the available communication channels applicable for the DeviceComm implementation.
		/// The actual logic depends on the communication type.
		/// </summary>
		/// <returns>List of communication channels.</returns>
		public List<CommunicationChannel> DiscoverCommunicationChannels()
		{
			// Enumerate COM ports on the system.
			// WARNING: this functionality is highly dependent of the OS used.

			string[] portNames;
			try
			{
				// A failure here is wrapped in ApplicationException. A failing WMI query below is
				// only logged and leaves every description empty.
				portNames = SerialPort.GetPortNames();
			}
			catch (Exception ex)
			{
				throw new ApplicationException(String.Format("Failed to obtain COM port names by calling 'SerialPort.GetPortNames();', error message '{0}'.", ex.Message));
			}

			List<string> comMatchingDescriptions = new List<string>();
			// Captions from WMI such as "USB Serial Device (COM3)" carry the port name in
			// parentheses. Only captions containing "(COM" are kept.
			using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_PnPEntity"))
			{
				try
				{
					foreach (var device in searcher.Get())
					{
						if (device is ManagementObject)
						{
							var descr = device["Caption"];
							if (descr != null)
							{
								var devDescription = descr.ToString();
								if (devDescription.Contains("(COM"))
								{
									comMatchingDescriptions.Add(devDescription);
								}
							}
						}
					}
				}
				catch (Exception ex)
				{
					this.Log.Write(String.Format("Warning: Failed to obtain the descriptions for the COM ports. Message: '{0}'.", ex.Message));
				}
			}

			// Matching on "(COMn)" with both parentheses keeps COM1 from taking the caption of
			// COM10. A port with no matching caption gets an empty description, never null.
			return portNames.Select(portName => new CommunicationChannel
			{
				Id = portName,
				Name = portName,
				Description = comMatchingDescriptions.FirstOrDefault(
							devDesc => devDesc.Contains(String.Format("({0})", portName))) ?? ""

			}).ToList();
		}

		/// <summary>
		/// Perform the actual attempt to connect to the device, check the connection status after the call, do not assume the
		/// connection is established in case no exception was thrown.
		/// </summary>
		public ConnectionResult Connect()
		{
			// Let's see what to do if the port was closed by the system.
			if (ComPort == null)
			{
				// Create new port based on the configuration
				ComPort = SerialConfig.CreateSerialPort();
				// Handlers are attached only when the port object is created. Reopening after
				// Disconnect reuses the same object without subscribing twice.
				ComPort.DataReceived += DataReceivedHandler;

				// Get notification about pin change
				ComPort.PinChanged += OnPinChanged;

				ComPort.ErrorReceived += OnErrorReceived;
			}
			else if (ComPort.IsOpen)
			{
				// Port is already open, report the warning and ignore the request. 
				return RaiseConnectionStatusChanged(String.Format("{0}: DeviceCommSerial.Connect", SerialConfig.PortName), "Warning: Trying to open the port that is already in the opened state. Call is ignored.",
					ConnectionErrorType.None, ConnectionStatusType.Connected);
			}

			// A failed Open leaves ComPort in place, so a later Connect retries on the same
			// object. ArgumentOutOfRangeException derives from ArgumentException, so its catch
			// must stay above the ArgumentException catch; in the reverse order the compiler
			// rejects it.
			try
			{
				// Attempt to connect and then flush any data that received meanwhile.
				ComPort.Open();
				// Blocks until SilenceIntervalToFlush ms pass with no incoming data, then drops
				// whatever arrived. The first reply therefore starts from an empty buffer.
				Flush(true);

				// Notify success.
				return RaiseConnectionStatusChanged(String.Format("{0}: DeviceCommSerial.Connect", SerialConfig.PortName), null, ConnectionErrorType.None, ConnectionStatusType.Connected);

			}
			catch (UnauthorizedAccessException ex)
			{
				// The port is locked for exclusive use by another application or the operating system.
				return RaiseConnectionError(String.Format("{0}: DeviceCommSerial.Connect", SerialConfig.PortName), String.Format("The port '{0}' is not accessible. Access denied. The current or other application is already using the port. Error: '{1}'"
							, ComPort.PortName, ex.Message), ConnectionErrorType.AccessDenied, ConnectionStatusType.Disconnected);
			}
			catch (ArgumentOutOfRangeException ex)
			{
				// One of the port configuration parameters is out of range.
				return RaiseConnectionError(String.Format("{0}: DeviceCommSerial.Connect", SerialConfig.PortName), String.Format("Unable to open the port '{0}'. One of the port configuration parameters is incorrect. Please correct the configuration and try again. Error: '{1}'"
							, ComPort.PortName, ex.Message), ConnectionErrorType.InvalidConfiguration, ConnectionStatusType.Disconnected);
			}
			catch(IOException ex)
			{
				// This is precious exception gives us no information about the origins. What do we do with it?
				return RaiseConnectionError(String.Format("{0}: DeviceCommSerial.Connect", SerialConfig.PortName), String.Format("Unable to open the port '{0}'. The port is in an invalid state. Try to repeat the action or restart the program. Error: '{1}'"
							, ComPort.PortName, ex.Message), ConnectionErrorType.InvalidState, ConnectionStatusType.Disconnected);
			}
			catch(ArgumentException ex)
			{
				// The type of the port is not supported.
				return RaiseConnectionError(String.Format("{0}: DeviceCommSerial.Connect", SerialConfig.PortName), String.Format("Unable to open the port '{0}'. The type of the port is not supported. Please correct the configuration and try again. Error: '{1}'"
							, ComPort.PortName, ex.Message), ConnectionErrorType.NotSupported, ConnectionStatusType.Disconnected);
			}
			catch (Exception ex)
			{
				// Any other unexpected error.
				return RaiseConnectionError(String.Format("{0}: DeviceCommSerial.Connect", SerialConfig.PortName), String.Format("Unable to open the port '{0}'. An unexpected error has occured. Retry operation or restart the program. Error: '{1}'"
							, ComPort.PortName, ex.Message), ConnectionErrorType.Unexpected, ConnectionStatusType.Disconnected);
			}
		}

		/// <summary>
		/// Disconnects from the device.
		/// </summary>
		public ConnectionResult Disconnect()
		{
			// Only Dispose leaves ComPort null. Close below keeps the object, so Connect can
			// reopen it.
			if (ComPort == null)
			{
				// Port is already closed, port initialization never happened for instance. Report the warning and ignore the request.
				return RaiseConnectionStatusChanged(String.Format("{0}: DeviceCommSerial.Disconnect", SerialConfig.PortName), "Warning, calling Disconnect on the disposed serial port object. Call is ignored.",
					ConnectionErrorType.None, ConnectionStatusType.Disconnected);
			}

			if (!ComPort.IsOpen)
			{
				// The port was closed by the system for whatever reason.
				return RaiseConnectionStatusChanged(String.Format("{0}: DeviceCommSerial.Disconnect", SerialConfig.PortName), "Warning, calling Disconnect on the serial port that is closed. Call is ignored.",
					ConnectionErrorType.None, ConnectionStatusType.Disconnected);
			}

			try
			{
				// Attempt to disconnect and confirm the connection status after the call.
				ComPort.Close();
				if (ComPort.IsOpen)
				{
					throw new ApplicationException("Port is still open after the close attempt");
				}

				// Notify success.
				return RaiseConnectionStatusChanged(String.Format("{0}: DeviceCommSerial.Disconnect", SerialConfig.PortName), null, ConnectionErrorType.None, ConnectionStatusType.Disconnected);
			}
			catch (IOException ex)
			{
				// The port is in an invalid state.
				return RaiseConnectionError(String.Format("{0}: DeviceCommSerial.Disconnect", SerialConfig.PortName), String.Format("Unable to close the port '{0}'. The port is in an invalid state. Try to repeat the action or restart the program. Error: '{1}'"
						, ComPort.PortName, ex.Message), ConnectionErrorType.InvalidState, ConnectionStatusType.Invalid);
			}
		}

		/// <summary>
		/// The event carries the live ConnectionStatus text read from the port, alongside the
		/// status passed in.
		/// </summary>
		private ConnectionResult RaiseConnectionStatusChanged(string callerName, string errMsg, ConnectionErrorType errorType, ConnectionStatusType status)
		{
			if (errMsg != null)
			{
				Log.Write(callerName + ": " + errMsg);
			}

			// Handle change in the event
			if (ConnectionStatusChanged != null)
			{
				ConnectionStatusChanged(this, new ConnectionStatusEventArgs(status, ConnectionStatus));
			}

			// Return call status back to the caller
			return new ConnectionResult
			{
				Error = errorType,
				Status = status,
				ErrorMessage = errMsg
			};
		}

		/// <summary>
		/// Returns the same result shape as RaiseConnectionStatusChanged but raises ConnectionError
		/// instead of ConnectionStatusChanged.
		/// </summary>
		private ConnectionResult RaiseConnectionError(string callerName, string errMsg, ConnectionErrorType errorType, ConnectionStatusType status)
		{
			if (errMsg != null)
			{
				Log.Write(callerName + ": " + errMsg);
			}

			// Handle event
			if (ConnectionError != null)
			{
				ConnectionError(this, new ConnectionErrorEventArgs(errorType, errMsg));
			}

			// Return call status back to the caller
			return new ConnectionResult
			{
				Error = errorType,
				Status = status,
				ErrorMessage = errMsg
			};
		}

		/// <summary>
		/// Causes reconnection. Combination of Disconnect and Connect.
		/// </summary>
		public ConnectionResult Reconnect()
		{
			// Disconnect on a closed or missing port reports no error, so Connect still runs in
			// that case.
			ConnectionResult callStatus = Disconnect();
			if (callStatus.Error != ConnectionErrorType.None)
			{
				return callStatus;
			}

			return Connect();
		}

		/// <summary>
		/// Verifies whether object is currently connected.
		/// </summary>
		public string ConnectionStatus { get { return (IsConnected ? "Connected" : "Disconnected"); } }

		/// <summary>
		/// Sends data to the device.
		/// </summary>
		/// <param name="data">Either a byte, or array of bytes.</param>
		/// <param name="isImmediateResponse">Optionally, the consumer can provide a delegate that will check whether
		/// the response is completed without waiting for the timeout to expire.</param>
		public void SendData(object data, Func<object, bool> isImmediateResponse = null)
		{
			// Set before the connection check, so even a rejected send replaces the previous
			// completion check.
			IsImmediateResponse = isImmediateResponse;
			if (ComPort == null || !IsConnected)
			{
				string errString = "Trying to send bytes to the closed port. Open the port and try again.";
				Log.Write(String.Format("{1}: DeviceCommSerial.SendData: Error. {0}", errString, SerialConfig.PortName));
				if (ConnectionError == null)
				{
					return;
				}

				ConnectionError(this, new ConnectionErrorEventArgs(ConnectionErrorType.InvalidState, errString));
				return;
			}

			// Verify that we indeed have a list of bytes.
			byte[] byteArr;
			// Only a single byte or a byte array is accepted. Anything else, including null, is
			// reported as InvalidConfiguration.
			if (data is byte)
			{
				// If the script processing returned a single byte, no problem, pack it into the array.
				byteArr = new[] { (byte)data };
			}
			else
			{
				byteArr = data as byte[];
				if (byteArr == null)
				{
					string errString = String.Format("Unable to send the object type '{0}' to the device", (data != null ? data.GetType().Name : "null"));
					Log.Write(String.Format("{1}: DeviceCommSerial.SendData: Error. {0}", errString, SerialConfig.PortName));
					if (ConnectionError == null)
					{
						return;
					}

					// Report the problem with the internal object type to the upper lever.
					ConnectionError(this, new ConnectionErrorEventArgs(ConnectionErrorType.InvalidConfiguration, errString));
					return;
				}
			}

			// An empty array is logged and dropped without raising an error event.
			if (byteArr.Length == 0)
			{
				Log.Write(String.Format("{0}: DeviceCommSerial.SendData: Warning. The buffer provided to send to the COM port has 0 bytes. Ignoring request.", SerialConfig.PortName));
				return;
			}

			// Send data over.
			try
			{
				// Write failures are logged and raised through ConnectionError; none is rethrown
				// to the caller.
				ComPort.Write(byteArr, 0, byteArr.Length);
			}
			catch (InvalidOperationException ex)
			{
				// Port is not open.
				string errDescription = String.Format("Unable to write to the port '{0}'. The port is not in an opened state. Try to establish the connection first and then repeat the action."
				, ComPort.PortName);
				string exMsg = ex.Message;
				ConnectionErrorType type = ConnectionErrorType.InvalidState;
				Log.Write(String.Format("{2}: DeviceCommSerial.SendData: {0} Exception Message: {1}", errDescription, exMsg, SerialConfig.PortName));
				if (ConnectionError != null)
				{
					ConnectionError(this, new ConnectionErrorEventArgs(type, errDescription));
				}
			}
			catch (TimeoutException ex)
			{
				string errDescription = String.Format("Unable to write to the port '{0}'. The port connection has timed out. Check the device connection and repeat the action."
				, ComPort.PortName);
				string exMsg = ex.Message;
				ConnectionErrorType type = ConnectionErrorType.ConnectionTimeout;
				Log.Write(String.Format("{2}: DeviceCommSerial.SendData: {0} Exception Message: {1}", errDescription, exMsg, SerialConfig.PortName));
				if (ConnectionError != null)
				{
					ConnectionError(this, new ConnectionErrorEventArgs(type, errDescription));
				}
			}
			catch (Exception ex)
			{
				string errDescription = String.Format("Unable to write to the port '{0}'. An unexpected error has occured. Retry operation or restart the program."
				, ComPort.PortName);
				string exMsg = ex.Message;
				ConnectionErrorType type = ConnectionErrorType.Unexpected;
				Log.Write(String.Format("{2}: DeviceCommSerial.SendData: {0} Exception Message: {1}", errDescription, exMsg, SerialConfig.PortName));
				if (ConnectionError != null)
				{
					ConnectionError(this, new ConnectionErrorEventArgs(type, errDescription));
				}
			}
		}

		/// <summary>
		/// Replaces Pop functionality in this implementation. Discards the given number of bytes from the. Note that it is normal for the response to be split into
		/// several chunks. The data is just most part is just received when used is trying to clear the buffer, but the rest is there still or arrive with delay.
		/// </summary>
		/// <param name="clearBytesCount">Number of bytes to clear.</param>
		public int ClearReceivedData(object clearBytesCount)
		{
			// Verify that we got the correct type.
			if (!(clearBytesCount is int))
			{
				// Non-int input and negative counts leave the buffer untouched and return 0.
				Log.Write(String.Format("{0}: DeviceCommSerial.ClearReceivedData: Warning. Unable to clear received bytes, the provided type is not 'int'. The call is ignored.", SerialConfig.PortName));
				return 0;
			}

			int bytesCount = (int)clearBytesCount;

			// Verify that we don't need to clear a negative number.
			if (bytesCount < 0)
			{
				Log.Write(String.Format("{1}: DeviceCommSerial.ClearReceivedData: Warning. Call to clear the buffer specify that {0:N0} bytes have to be cleaned, the value is invalid. The call is ignored."
						, bytesCount, SerialConfig.PortName));
				
				return 0;
			}
			
			// A request larger than the buffer clears all of it, so 15 requested with 10 buffered
			// removes 10. Int32.MaxValue asks for everything without a warning.
			if (bytesCount > ReceivedDataBuffer.Count)
			{
				// Completely ignore 'Int.Max', this is tricky point of transition when the two scripts operates on the same state.
				if (bytesCount != Int32.MaxValue)
				{
					Log.Write(String.Format("{2}DeviceCommSerial.ClearReceivedData: Warning. Call to clear the buffer specify that {0:N0} bytes have to be cleaned, but the size of the buffer is {1:N0} that is less. All bytes will be cleared."
                        , bytesCount, ReceivedDataBuffer.Count, SerialConfig.PortName));
				}
				// Clear everything, make it easy for the client.
				bytesCount = ReceivedDataBuffer.Count;
			}

			// Remove the required number of bytes.
			return ReceivedDataBuffer.RemoveStart(bytesCount);
		}

		public void Flush(bool waitForSilence, bool resetComm = false)
		{
			// First, flush the incoming buffer if necessary.
			try
			{
				// Process only when required.
				if (waitForSilence && SerialConfig.SilenceIntervalToFlush > 0)
				{
					try
					{
						// While this is non-null, DataReceivedHandler discards input and signals
						// each arrival.
						FlushDataDetected = new AutoResetEvent(false);
						// WaitOne returns true when the receive handler saw data within
						// SilenceIntervalToFlush ms. The loop therefore ends only after one full
						// quiet interval: with a 500 ms interval and bytes at 0 and 300 ms, it
						// returns at about 800 ms. An interval of zero or less skips the wait.
						do
						{
						} while (FlushDataDetected.WaitOne(SerialConfig.SilenceIntervalToFlush));
					}
					finally
					{
						FlushDataDetected.Dispose();
						FlushDataDetected = null;
					}
				}
				// Flush any data if the port is present and the connection is established.
				try
				{
					if (ComPort != null)
					{
						// Discarding after the wait also drops any bytes that arrived in the last
						// moments of the wait.
						ComPort.BaseStream.Flush();
						ComPort.DiscardInBuffer();
						ComPort.DiscardOutBuffer();
					}

					if (ReceivedDataBuffer != null)
					{
						ReceivedDataBuffer.Clear();
					}
				}
				catch (Exception ex)
				{
					// Log the details if failed.
				   Log.Write(String.Format("{1}: DeviceCommSerial.Flush: Error. Unable to completely flush the buffers. Message: {0}", ex.Message, SerialConfig.PortName));
				}
			}
			finally
			{
			}
		}
	}
}
