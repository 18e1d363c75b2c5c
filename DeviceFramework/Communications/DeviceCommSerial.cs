namespace DeviceFramework.Communications
{
  using System;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.IO;
  using System.Linq;
  using System.IO.Ports;
  using System.Management;
  using System.Threading;

  using DeviceFramework.CommonTypes;
  using DeviceFramework.Data;
  using DataReceivedEventHandler = DeviceFramework.CommonTypes.DataReceivedEventHandler;
  using DataReceivedEventArgs = DeviceFramework.CommonTypes.DataReceivedEventArgs;

  /// <summary>
  /// The class that implements the RS232/RS485 communication using the USB Serial Port emulation driver
  /// (most devices has not the physical RS232/RS485 ports).
  /// </summary>
  /// <remarks>
  /// The main features of the class:
  /// 1. Configurable connection. User can enrich the connection parmeters (see SerialPortConfig class) that directly
  ///    impacts the behavior of the data exchange. 
  ///    Note: The settings must be configurable at runtime. If the method to write to the serial port has thrown the
  ///          exception, the port must be opened using the new context/connection parameters that user have specified at
  ///          the repetition attempt. It means, the the method to open the COM port must be called each time the
  ///          connection establishment is requested (see 'Options in work with serial port'. If the behavior is to keep
  ///          the port open, the port will be re-opened at each send request automatically cancelling the
  ///          'Connection Timeout' processing feature).
  /// 2. The silence timeout. The amount of time to wait after the last single byte was received in the channel.
  ///    Note: the dispatching/parsing logic is outside of this class therefore it means no bytes were received at all
  ///          during the 'SerialSilenceTimer.Interval' value.
  ///          The amount of time to wait for the answer must be individually defined in the call to wait the answer.
  /// 3. Failed write causes to close the port. 
  ///    Idea: On many occasions, the failed write causes the port to close. This is because the USB virtual serial
  ///          port does not check the target connector physically existence. This way it'll falsely report that it
  ///          has data to transmit whenever the Tx buffer is not completely full.
  ///    Note: Because the method to write to the serial port has contract to open the port, as the data cannot be sent
  ///          to the port the port will be closed resetting all the errors that occured during the operation.
  /// 4. Flush. Discard the COM port receive buffer until port stops receiving the data. USB-COM driver low level
  ///    implementation causes the issue when it is impossible to clean up the byte stream of Rx buffer. This feature
  ///    proves that during the last X ms in buffer are no new data.  Thereafter, when "silence" in the channel is
  ///    detective it will delete the receive buffer.
  /// 5. Thread safe. To exclude the ambiguity of the data consumer method calls (the call is fired when the data
  ///    is arrived to the COM port and usually this is a separate thread from the mail process). A lot of defensive
  ///    logic was added to ensure the thread safety even in the silence timeout scenario.
  /// 6. No exceptions policy. No exceptions is thrown outside of the class, all the failures will be posted in the
  ///    ConnectionError subscribers. Therefore client code will have the single place to check for the errors instead
  ///    of exception and error handling logic.
  /// </remarks>
  public class DeviceCommSerial : IDeviceComm, IDisposable
  {
    /// <summary>
    /// Semaphore object to protect calls to DataReceivedInvoke function
    /// </summary>
    private SemaphoreSlim DataReceivedSemaphore { get; set; }

    /// <summary>
    /// The log object to write the logging information
    /// </summary>
    private Logger Log { get; set; }

    /// <summary>
    /// The serial port configuration
    /// </summary>
    private SerialPortConfig SerialConfig { get; set; }

    /// <summary>
    /// Gets a value indicating whether port is open.
    /// </summary>
    public bool IsConnected
    {
      get
      {
        // ComPort is null before the first Connect and after Dispose, so this reads false in both
        // cases.
        return (this.ComPort != null) && this.ComPort.IsOpen;
      }
    }

    /// <summary>
    /// Gets the timeout to read one byte from the input buffer.
    /// </summary>
    public int DataReadTimeout
    {
      get
      {
        return this.SerialConfig.DataReadTimeout;
      }
    }
  
    /// <summary>
    /// Occurs when the new data is available to use (when target device has sent an answer)
    /// </summary>
    public event DataReceivedEventHandler DataReceived;

    /// <summary>
    /// The buffer that retains all the data that was read from the communication channel
    /// </summary>
    private LockingList<byte> ReceivedDataBuffer { get; set; }

    /// <summary>
    /// Represents a serial port resource. This class cannot be inherited.
    /// </summary>
    private SerialPort ComPort { get; set; }

    /// <summary>
    /// Represents the method that returns true if the target device responds immediately to the sent request message
    /// </summary>
    private Func<object, bool> IsImmediateResponse { get; set; }

    /// <summary>
    /// Represents the event object to signal when the data is arrived during the Flush operation.
    /// </summary>
    private AutoResetEvent DataReceivedDuringFlush { get; set; }

    /// <summary>
    /// The flag that indicates if there is an ongoing flush of the serial port and receive buffer
    /// </summary>
    private bool _isFlushingData;

    /// <summary>
    /// The lock object for the IsFlushingData property
    /// </summary>
    private readonly object _isFlushingDataLock = new object();

    /// <summary>
    /// Gets or sets the value indicating whether is ongoing flushing process of the communication channel data buffers.
    /// </summary>
    private bool IsFlushingData
    {
      get
      {
        // A lock is used because Flush writes this flag on the caller's thread while the serial
        // event and timer threads read it.
        lock (this._isFlushingDataLock)
        {
          return this._isFlushingData;
        }
      }

      set
      {
        lock (this._isFlushingDataLock)
        {
          this._isFlushingData = value;
        }
      }
    }

    /// <summary>
    /// Used to determine the amount of time to wait after the last single byte was received through the channel. 
    /// This, mainly used to determine the end of the target device response message (implements some kind of device
    /// network timeout).
    /// <see cref="SerialConfig.DataReadTimeout"/>
    /// </summary>
    private EventTimer SerialSilenceTimer { get; set; }

    /// <summary>
    /// Initializes a new instance of the DeviceCommSerial class with the given configuration.
    /// </summary>
    /// <param name="serialConfig">The serial port configuration to use.</param>
    /// <param name="logger">The logging object.</param>
    public DeviceCommSerial(SerialPortConfig serialConfig, Logger logger = null)
    {
      this.Log = logger ?? Logger.ToVoid;
      // The initial and maximum count are both 1, so DataReceivedHandler, OnSerialSilenceOccured
      // and Flush exclude one another.
      this.DataReceivedSemaphore = new SemaphoreSlim(1, 1);

      // ValidateConfiguration throws ArgumentException out of the constructor, so a bad
      // configuration surfaces here as an exception rather than as a ConnectionError event.
      this.ValidateConfiguration(serialConfig);
      this.SerialConfig = serialConfig;
      // The silence interval is taken from DataReadTimeout once, here.
      this.SerialSilenceTimer = new EventTimer(this.SerialConfig.DataReadTimeout, OnSerialSilenceOccured);
      this.DataReceivedDuringFlush = new AutoResetEvent(initialState: false);
      // SerialConfig.Channel must not be null, because its Name is read. An empty name falls back
      // to a channel named after the port.
      this.Channel = (!string.IsNullOrEmpty(this.SerialConfig.Channel.Name)) ? this.SerialConfig.Channel :
        new CommunicationChannel
        {
          Id = this.SerialConfig.PortName,
          Name = this.SerialConfig.PortName,
          Description = "Serial port."
        };

      this.ReceivedDataBuffer = new LockingList<byte>();
      // The handler is attached for the lifetime of the instance; ReceivedDataBuffer is only
      // assigned here.
      this.ReceivedDataBuffer.ItemsAdded += OnDataAddedToBuffer;

      this.Log.WriteTrace($"{this.SerialConfig.PortName}: DeviceCommSerial.Ctor: Instance created.",
                          Logger.RecordType.Trace);
    }

    /// <summary>
    /// Checks if serial port configuration is correct
    /// </summary>
    /// <param name="config">The serial port configuration to check.</param>
    private void ValidateConfiguration(SerialPortConfig config)
    {
      if(config == null)
        throw new ArgumentException(message: $"Invalid SerialPortConfig object, the configuration cannot be null.", 
                                    paramName: nameof(config));

      // Only these values pass. Anything else, such as data bits other than 8 or 1.5 stop bits, is
      // rejected before any port object exists.
      var supportedBaudRates = new[] { 9600, 14400, 19200, 38400, 57600, 115200 };
      var supportedDataBits = new[] { 8 };
      var supportedStopBits = new[] { StopBits.One, StopBits.Two };
      var supportedParity = new[] { Parity.None, Parity.Even, Parity.Mark, Parity.Odd, Parity.Space };
      var supportedHandshake = new[] { Handshake.None, Handshake.RequestToSend };

      // The port must be in a format 'COMn' where 'n' is 1 or more digits
      if(config.PortName == null || 
         !config.PortName.StartsWith("COM", StringComparison.OrdinalIgnoreCase) ||
         (config.PortName.Length < 4 || config.PortName.Length > 6))
      {
        // A length of 4 to 6 admits COM1 through COM999, and the next check narrows the number.
        // Example: "COM1234" fails here on length.
        throw new ArgumentException(
          $"Invalid serial port name '{config.PortName ?? "null"}', the port names should follow the format 'COMX' where X is the number 1-256");
      }

      int portIdx;
      // Substring(3) has at least one character because the length is at least 4. Example: "COM0"
      // and "COM257" fail, while "COM256" and "com5" pass, since the prefix check ignores case.
      if(!int.TryParse(s: config.PortName.Substring(3), result: out portIdx) || portIdx == 0 || portIdx > 256)
      {
        throw new ArgumentException(
          $"Invalid serial port name '{config.PortName ?? "null"}', the port name should follow the format 'COMX' where X is the number 1-256");
      }

      if(!supportedBaudRates.Contains(config.BaudRate))
      {
        throw new ArgumentException(
        $"Invalid serial port baud rate '{config.BaudRate}', the supported port baud rates is {string.Join(", ", supportedBaudRates)}");
      }

      if(!supportedDataBits.Contains(config.DataBits))
      {
        throw new ArgumentException(
          $"Invalid serial port data bit '{config.DataBits}', the supported port data bits is {string.Join(", ", supportedDataBits)}");
      }

      if(!supportedStopBits.Contains(config.StopBits))
      {
        throw new ArgumentException(
          $"Invalid serial port stop bit '{config.StopBits}', the supported port stop bits is {string.Join(", ", supportedStopBits)}");
      }

      if(!supportedParity.Contains(config.Parity))
      {
        throw new ArgumentException(
          $"Invalid serial port parity '{config.Parity}', the supported port parities is {string.Join(", ", supportedParity)}");
      }

      if(!supportedHandshake.Contains(config.Handshake))
      {
        throw new ArgumentException(
          $"Invalid serial port handshake '{config.Handshake}', the supported port handshakes is {string.Join(", ", supportedHandshake)}");
      }

      // Zero passes, and it makes OnDataAddedToBuffer deliver each chunk immediately instead of
      // starting the silence timer.
      if(config.DataReadTimeout < 0 || config.DataReadTimeout > 60000)
      {
        throw new ArgumentException(
          $"Invalid value '{config.DataReadTimeout}' of ReadTimeout, the value must be in a range 1-60,000.");
      }
    }

    /// <summary>
    /// Occurs when updating the state of an error.
    /// </summary>
    public event ConnectionStatusEventHandler ConnectionStatusChanged;

    /// <summary>
    /// Occurs when any serial port error occurs.
    /// </summary>
    public event ConnectionErrorEventHandler ConnectionError;

    /// <summary>
    /// Handle the error event from the serial port, e.g. parity error on a 7 bit configured port or overrun error 
    /// etc.
    /// </summary>
    /// <param name="sender">The sender of the event.</param>
    /// <param name="e">The event arguments of the event.</param>
    private void OnErrorReceived(object sender, SerialErrorReceivedEventArgs e)
    {
      string errDescription;
      switch(e.EventType)
      {
        case SerialError.TXFull:
          errDescription = "The application tried to transmit a character, but the output buffer was full.";
          break;

        case SerialError.RXOver:
          errDescription =
            "An input buffer overflow has occurred. There is either no room in the input buffer, or a character was received after the end-of-file (EOF) character.";
          break;

        case SerialError.Overrun:
          errDescription = "A character-buffer overrun has occurred. The next character is lost.";
          break;

        case SerialError.RXParity:
          errDescription = "The hardware detected a parity error.";
          break;

        case SerialError.Frame:
          errDescription = "The hardware detected a framing error.";
          break;

        default:
          errDescription = "Undocumented.";
          break;
      }

      // Every error is logged, even when nobody subscribes to ConnectionError.
      this.Log.Write($"{this.SerialConfig.PortName}: DeviceCommSerial.OnErrorReceived: Type: '{e.EventType}', Description: '{errDescription}'.", Logger.RecordType.Error);

      if(this.ConnectionError == null)
      {
        return;
      }

      this.Log.WriteTrace(
        $"{this.SerialConfig.PortName}: DeviceCommSerial.OnErrorReceived: Invoking ConnectionStatusChanged.",
        Logger.RecordType.Trace);
      // All serial line errors are reported as InvalidState, with the text above carrying the
      // specific kind. The event is raised on the thread SerialPort uses for its events, not on
      // the caller's thread.
      ConnectionError(
        this,
        new ConnectionErrorEventArgs(ConnectionErrorType.InvalidState, errDescription));
    }

    /// <summary>
    /// Handles events that indicate that a serial port control pin changed.
    /// </summary>
    /// <param name="sender">The sender of the event.</param>
    /// <param name="e">The event arguments of the event.</param>
    /// <remarks>Will not occur on Mono systems.</remarks>
    private void OnPinChanged(object sender, SerialPinChangedEventArgs e)
    {
      string pinChange;
      switch(e.EventType)
      {
        case SerialPinChange.CtsChanged:
          pinChange = "The Clear to Send (CTS) signal changed state. This signal is used to indicate whether data can be sent over the serial port.";
          break;

        case SerialPinChange.DsrChanged:
          pinChange = "The Data Set Ready (DSR) signal changed state. This signal is used to indicate whether the device on the serial port is ready to operate.";
          break;

        case SerialPinChange.CDChanged:
          pinChange = "The Carrier Detect (CD) signal changed state. This signal is used to indicate whether a modem is connected to a working phone line and a data carrier signal is detected.";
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

      // Pin changes are only logged; no event is raised and the connection state is left as it is.
      this.Log.Write($"{this.SerialConfig.PortName}: DeviceCommSerial.OnPinChanged: Type: {e.EventType}, Description: {pinChange}.",
                     Logger.RecordType.Information);
    }

    /// <summary>
    /// Release all managed and unmanaged resources used.
    /// </summary>
    public void Dispose()
    {
      // The silence timer is disposed first, before the port it reports on.
      if(this.SerialSilenceTimer != null)
      {
        this.SerialSilenceTimer.Dispose();
        this.SerialSilenceTimer = null;
      }

      // ComPort is set to null because Flush, Connect and Disconnect test it for null.
      if(this.ComPort != null)
      {
        this.ComPort.Dispose();
        this.ComPort = null;
      }

      if(this.DataReceivedDuringFlush != null)
      {
        this.DataReceivedDuringFlush.Dispose();
        this.DataReceivedDuringFlush = null;
      }

      // After this, Flush and the receive handlers can no longer run, since waiting on a disposed
      // SemaphoreSlim throws ObjectDisposedException.
      this.DataReceivedSemaphore.Dispose();

      this.Log.WriteTrace($"{this.SerialConfig.PortName}: DeviceCommSerial.Dispose: Instance disposed.",
                          Logger.RecordType.Trace);
    }

    /// <summary>
    /// Handler for the serial port DataReceived event
    /// </summary>
    /// <param name="sender">The serial port object</param>
    /// <param name="eventArgs">Event arguments</param>
    /// <remarks>
    /// Only one execution of this method can run at a time. For this the DataReceivedSemaphore object is used.
    /// No more than one timer events can signal at the same moment. The
    /// second timer event signal will be ignored if other is been processed. The System.Threading.AutoResetEvent will
    /// prevent the audience of continue inside this method.
    /// </remarks>
    private void DataReceivedHandler(object sender, SerialDataReceivedEventArgs eventArgs)
    {
      this.Log.WriteTrace($"{this.SerialConfig.PortName}: DeviceCommSerial.DataReceivedHandler: Starting.",
                          Logger.RecordType.Trace);

      // Only one thread can enter this method at a time and only one instance of the thread can wait for completion
      // If another timer event will be signaled during the processing or waiting the DataReceivedSemaphore object
      // event it will be skipped
      try
      {
        // Eof is only logged; the read below runs for both Chars and Eof events.
        if(eventArgs.EventType == SerialData.Eof)
        {
          this.Log.WriteTrace($"{this.SerialConfig.PortName}: DeviceCommSerial.DataReceivedHandler: Eof received.",
                              Logger.RecordType.Trace);
        }

        this.Log.WriteTrace($"{this.SerialConfig.PortName}: DeviceCommSerial.DataReceivedHandler: DataReceivedSemaphore.Wait.",
                            Logger.RecordType.Trace);
        // This is a blocking Wait, unlike the Wait(0) in OnSerialSilenceOccured. Received bytes
        // are read once Flush or a running silence callback has finished, rather than being
        // skipped.
        this.DataReceivedSemaphore.Wait();
        this.Log.WriteTrace(
          $"{this.SerialConfig.PortName}: DeviceCommSerial.DataReceivedHandler: DataReceivedSemaphore.Wait. Obtained.",
          Logger.RecordType.Trace);

        // The assert only fires in debug builds.
        var serialPort = sender as SerialPort;
        Debug.Assert(condition: serialPort != null,
                     message: $"{this.SerialConfig.PortName}: DataReceivedHandler: Error. Method is called with the null sender object.");

        try
        {
          // Exceptions from ReadAll are reported through ConnectionError instead of propagating
          // onto the serial port's event thread.
          this.ReadAll(serialPort);
        }
        catch(InvalidOperationException ex)
        {
          this.OnConnectionError(serialPort, "The specified port is not open", ex.Message);
        }
        catch(Exception ex)
        {
          this.OnConnectionError(serialPort, "Invalid parameters was passed to the Read method", ex.Message);
        }
      }
      finally
      {
        this.Log.WriteTrace($"{this.SerialConfig.PortName}: DeviceCommSerial.DataReceivedHandler: DataReceivedSemaphore.Release.",
                            Logger.RecordType.Trace);
        this.DataReceivedSemaphore.Release(1);
        this.Log.WriteTrace($"{this.SerialConfig.PortName}: DeviceCommSerial.DataReceivedHandler: Finished.",
                            Logger.RecordType.Trace);
      }
    }

    /// <summary>
    /// Reads all data available in the port. Because the way the serial port reads the data causes the variation of
    /// the actual read size it is a good idea to read all data until the port indicates the zero bytes are pending.
    /// </summary>
    /// <param name="comPort">The serial port object.</param>
    private void ReadAll(SerialPort comPort)
    {
      try
      {
        this.Log.WriteTrace($"{this.SerialConfig.PortName}: DeviceCommSerial.ReadAll: Starting.",
                            Logger.RecordType.Trace);

        // The do..while loop is used because the Read method in most cases will return the single item only
        // therefore all proceed operations would be performed each single byte.
        var totalBufferSize = this.ComPort.ReadBufferSize;
        // buf is allocated once per ReadAll call and reused on every pass of the loop.
        var buf = new byte[this.ComPort.ReadBufferSize];
        do
        {
          var availableBytesSize = comPort.BytesToRead;
          // Each Read is capped at ReadBufferSize, the length of buf. Example: with ReadBufferSize
          // 4096 and 5000 bytes pending, the first pass reads at most 4096 and the loop picks up
          // the rest.
          var readSize = (availableBytesSize > totalBufferSize) ? totalBufferSize : availableBytesSize;

          this.Log.WriteTrace(
            $"{this.SerialConfig.PortName}: DeviceCommSerial.ReadAll: ReadAsync. BytesToRead: {readSize:N0}; BytesAvailable: {availableBytesSize:N0}",
            Logger.RecordType.Trace);
          var actuallyReadSize = comPort.Read(buf, offset: 0, count: readSize);
          this.Log.WriteTrace(
            $"{this.SerialConfig.PortName}: DeviceCommSerial.ReadAll: ReadAsync. Done. Retrieved {actuallyReadSize:N0} bytes",
            Logger.RecordType.Trace);

          // Read may return fewer bytes than requested, or none. The loop condition re-checks
          // BytesToRead instead of relying on this count.
          if(actuallyReadSize == 0)
          {
            this.Log.WriteTrace($"{this.SerialConfig.PortName}: DeviceCommSerial.ReadAll: No bytes obtained, continue.",
                                Logger.RecordType.Trace);
          }
          else
          {
            this.Log.Write(
              $"{this.SerialConfig.PortName}: R: {buf.Take(actuallyReadSize).ToArray().ToEscapedString()}",
              Logger.RecordType.Communication);

            // Only the first actuallyReadSize bytes of buf belong to this read; bytes past them
            // are left over from an earlier pass.
            this.Log.WriteTrace(
              $"{this.SerialConfig.PortName}: DeviceCommSerial.ReadAll: ReceivedDataBuffer.AddRange.",
              Logger.RecordType.Trace);
            // The readSize will be always <= buf.Length. Therefore the entire buffer will be added to RecievedDataBuffer
            this.ReceivedDataBuffer.AddRange(collection: buf,
                                             count: actuallyReadSize,
                                             offset: 0);
            this.Log.WriteTrace(
              $"{this.SerialConfig.PortName}: DeviceCommSerial.ReadAll: ReceivedDataBuffer.AddRange. Done.",
              Logger.RecordType.Trace);
          }
        }
        while(comPort.BytesToRead != 0);

        this.Log.WriteTrace($"{this.SerialConfig.PortName}: DeviceCommSerial.ReadAll: No bytes pending.",
                            Logger.RecordType.Trace);
      }
      finally
      {
        this.Log.WriteTrace($"{this.SerialConfig.PortName}: DeviceCommSerial.ReadAll: Finished.",
                            Logger.RecordType.Trace);
      }
    }

    /// <summary>
    /// Posts a ConnectionError event to the event subscribers due to errors in the communication channel
    /// </summary>
    /// <param name="serialPort">The serial port object</param>
    /// <param name="errorDescription">Description of the error</param>
    /// <param name="exceptionMessage">Exception message</param>
    private void OnConnectionError(SerialPort serialPort, string errorDescription, string exceptionMessage)
    {
      var errMsg =
        $"Error: Unable to read from the port '{serialPort.PortName}'. {errorDescription}. Error message: '{exceptionMessage}'.";

      this.Log.Write(errMsg, Logger.RecordType.Error);
      if(this.ConnectionError != null)
      {
        this.Log.WriteTrace(
          $"{serialPort.PortName}: DeviceCommSerial.DataReceivedHandler: Invoking ConnectionError.",
          Logger.RecordType.Trace);

        // Read failures are all reported as InvalidConfiguration, whatever the exception was.
        this.ConnectionError(this,
          new ConnectionErrorEventArgs(ConnectionErrorType.InvalidConfiguration, errMsg));
      }
    }

    /// <summary>
    /// Is called when a new bytes has arrived to the communication channel
    /// </summary>
    /// <param name="sender">The memory stream object</param>
    /// <param name="eventArgs">The event parameters</param>
    private void OnDataAddedToBuffer(object sender, CountChangedEventArgs eventArgs)
    {
      try
      {
        this.Log.WriteTrace($"{this.SerialConfig.PortName}: DeviceCommSerial.OnDataAddedToBuffer: Starting.",
                            Logger.RecordType.Trace);
        // At the end of each chunk of sent/received data the SerialData.Eof event will be raised, it means nothing
        // was arrived during the silence interval of the time. It is possible to say that is the end of
        // sent data sequence/chunk.

        // SerialSilenceTimer object is created in ctor when the port is open. The implementation of 'IDeviceComm'
        // interface requires to keep port open after Connect to the entire life time or until Dispose/Finalizer
        // method is called.
        if((this.SerialConfig.DataReadTimeout > 0) &&
           ((this.IsImmediateResponse == null) || !this.IsImmediateResponse(this.ReceivedDataBuffer.ToArray())))
        {
          // Reached when DataReadTimeout is positive and IsImmediateResponse is missing or rejects
          // the whole buffer accumulated so far, not just the latest chunk. Delivery is then left
          // to the silence timer, which was built with DataReadTimeout as its interval.
          this.Log.WriteTrace(
            $"{this.SerialConfig.PortName}: DeviceCommSerial.OnDataAddedToBuffer: SerialSilenceTimer.Start. {this.SerialSilenceTimer.Interval:N0} ms.",
            Logger.RecordType.Trace);

          this.SerialSilenceTimer.Start();
        }
        else
        {
          // This branch runs when DataReadTimeout is 0 or when IsImmediateResponse accepts the
          // buffer. Subscribers are then called at once on the thread that added the bytes. During
          // a normal read that thread is DataReceivedHandler, still holding DataReceivedSemaphore.
          this.Log.WriteTrace(
            $"{this.SerialConfig.PortName}: DeviceCommSerial.OnDataAddedToBuffer: DataReceivedInvoke.",
            Logger.RecordType.Trace);
          this.DataReceivedInvoke();
        }
      }
      finally
      {
        this.Log.WriteTrace($"{this.SerialConfig.PortName}: DeviceCommSerial.OnDataAddedToBuffer: Finished.",
                            Logger.RecordType.Trace);
      }
    }

    /// <summary>
    /// Occurs when nothing (no bytes in the channel) was arrived for the 'SerialSilenceTimer.Interval'
    /// </summary>
    /// <param name="signaledTime">The time when the event was signaled</param>
    /// <remarks>
    /// Only one execution of this method can run at a time. For this the DataReceivedSemaphore object is used.
    /// No more than one timer events can signal at the same moment. The
    /// second timer event signal will be ignored if other is been processed. The System.Threading.AutoResetEvent will
    /// prevent the audience of continue inside this method.
    /// The DataReceivedInvoke is considered as protected therefore it does not needed to be guarded.
    /// The call to DataReceivedInvoke guarded by the DataReceivedSemaphore object to ensure the thread safety if
    /// there is another call to Dispose during the execution of the method.
    /// </remarks>
    private void OnSerialSilenceOccured(DateTime signaledTime)
    {
      try
      {
        this.Log.WriteTrace($"{this.SerialConfig.PortName}: DeviceCommSerial.OnSerialSilenceOccured: Starting.",
                            Logger.RecordType.Trace);

        // Only one thread can enter this method at a time and only one instance of the thread can wait for completion
        // If another timer event will be signaled during the processing or waiting the DataReceivedSemaphore object
        // event it will be skipped
        var result = this.DataReceivedSemaphore.Wait(0);
        // Wait(0) does not block. If DataReceivedHandler or Flush holds the semaphore, this tick
        // is dropped rather than queued, so a silence callback cannot run in the middle of a read
        // or a flush.
        if(!result)
        {
          this.Log.WriteTrace(
            $"{this.SerialConfig.PortName}: DeviceCommSerial.OnSerialSilenceOccured: DataReceivedSemaphore is already signaled, the timer event is ignored.",
            Logger.RecordType.Trace);
          return;
        }

        try
        {
          this.Log.WriteTrace(
            $"{this.SerialConfig.PortName}: DeviceCommSerial.OnSerialSilenceOccured: DataReceivedSemaphore.WaitOne. Obtained.",
            Logger.RecordType.Trace);

          // Stop the running timer before notifying the DataReceived objects.
          this.Log.WriteTrace($"{this.SerialConfig.PortName}: DeviceCommSerial.OnSerialSilenceOccured: SerialSilenceTimer. Stop.",
                              Logger.RecordType.Trace);
          // The timer is stopped before subscribers run so it does not fire again for the same
          // data while they are busy.
          this.SerialSilenceTimer.Stop(true);
          this.Log.WriteTrace($"{this.SerialConfig.PortName}: DeviceCommSerial.OnSerialSilenceOccured: DataReceivedInvoke. Calling.",
                              Logger.RecordType.Trace);
          this.DataReceivedInvoke();
        }
        finally
        {
          this.Log.WriteTrace(
            $"{this.SerialConfig.PortName}: DeviceCommSerial.OnSerialSilenceOccured: DataReceivedSemaphore.Release.",
            Logger.RecordType.Trace);
          this.DataReceivedSemaphore.Release(1);
        }
      }
      finally
      {
        this.Log.WriteTrace($"{this.SerialConfig.PortName}: DeviceCommSerial.OnSerialSilenceOccured: Finished.",
                            Logger.RecordType.Trace);
      }
    }

    private void DataReceivedInvoke()
    {
      // Any delivery attempted while Flush runs is dropped, so subscribers are not handed bytes
      // that Flush is about to discard.
      if(this.IsFlushingData)
      {
        this.Log.WriteTrace(
          $"{this.SerialConfig.PortName}: DeviceCommSerial.DataReceivedInvoke: Delayed silence event received during flush, ignoring the call.",
          Logger.RecordType.Trace);
        return;
      }

      // The delegate is copied to a local so that a subscriber removed on another thread between
      // the check and the call cannot cause a null invocation.
      var dataReceivedAction = this.DataReceived;
      if(dataReceivedAction == null)
      {
        this.Log.WriteTrace($"{this.SerialConfig.PortName}: DeviceCommSerial.DataReceivedInvoke: Omitting DataReceived, no subscribers.",
                            Logger.RecordType.Trace);
      }
      else
      {
        var buffer = this.ReceivedDataBuffer;

        // An empty buffer raises no event, for example after ClearReceivedData emptied it before
        // the silence tick.
        if((buffer == null) || buffer.Count == 0)
        {
          this.Log.WriteTrace($"{this.SerialConfig.PortName}: DeviceCommSerial.DataReceivedInvoke: No bytes was read, ReceivedDataBuffer size is 0. Returning.",
                              Logger.RecordType.Trace);
          return;
        }

        this.Log.WriteTrace($"{this.SerialConfig.PortName}: DeviceCommSerial.DataReceivedInvoke: Invoking DataReceived.", Logger.RecordType.Trace);
        // Subscribers get a copy of the whole buffer, and nothing here removes bytes from it.
        // Consumed bytes must be removed through ClearReceivedData, or they are delivered again
        // with the next reply. Example: 10 bytes are buffered and the consumer parses 6, then
        // calls ClearReceivedData(6). The next event starts with the remaining 4.
        dataReceivedAction(this, new DataReceivedEventArgs(buffer.ToArray()));
      }
    }

    /// <summary>
    /// Clears the specified number of bytes at the beginning of the received data buffer.
    /// </summary>
    /// <param name="clearBytesCount">The number of bytes to clear from the beginning of the buffer</param>
    /// <returns>The actual count of bytes that was cleared</returns>
    public int ClearReceivedData(object clearBytesCount)
    {
      try
      {
        this.Log.WriteTrace($"{this.SerialConfig.PortName}: DeviceCommSerial.ClearReceivedData: Starting.",
                            Logger.RecordType.Trace);

        // Callers must pass a boxed int. These asserts apply only in debug builds; in release
        // builds a non-int fails at the unboxing cast below.
        Debug.Assert(condition: clearBytesCount is int,
                     message: $"{this.SerialConfig.PortName}: DeviceCommSerial.ClearReceivedData: Error. Unable to clear received bytes, the provided type is not 'int'.");
        Debug.Assert(condition: (int)clearBytesCount >= 0, message: $"{this.SerialConfig.PortName}: DeviceCommSerial.ClearReceivedData: Error. Call to clear the buffer specify that {(int)clearBytesCount:N0} bytes have to be cleaned, the value is invalid.");

        var bufferSize = this.ReceivedDataBuffer.Count;
        var bytesCountToClear = (int)clearBytesCount;

        // An equal count also takes this branch, so clearing exactly the buffered amount goes
        // through RemoveStart and returns its result.
        if(bytesCountToClear <= bufferSize)
        {
          this.Log.WriteTrace(
            $"{this.SerialConfig.PortName}: DeviceCommSerial.ClearReceivedData: Clearing {bytesCountToClear:N0} bytes.",
            Logger.RecordType.Trace);
          return this.ReceivedDataBuffer.RemoveStart(bytesCountToClear);
        }

        // Return the lesser size
        if(bytesCountToClear != int.MaxValue) // If int.MaxValue is passed it is definetly needed to clear all, no need to log
        {
          // A count larger than the buffer is not treated as an error: everything is cleared and
          // the actual size is returned. Example: with 4 bytes buffered, ClearReceivedData(10)
          // logs this warning, clears 4 and returns 4.
          this.Log.Write(
            $"{this.SerialConfig.PortName}: DeviceCommSerial.ClearReceivedData: Warning. Call to clear the buffer specify that {bytesCountToClear:N0} bytes have to be cleaned, but the size of the buffer is {this.ReceivedDataBuffer.Count:N0} that is less. All bytes will be cleared.",
            Logger.RecordType.Warning);
        }
        else
        {
          // Passing int.MaxValue is how a caller asks to clear everything without a warning.
          this.Log.WriteTrace(
            $"{this.SerialConfig.PortName}: DeviceCommSerial.ClearReceivedData: Clearing all buffer data: {bufferSize:N0} bytes.",
            Logger.RecordType.Trace);
        }

        this.ReceivedDataBuffer.Clear();
        return bufferSize;
      }
      finally
      {
        this.Log.WriteTrace($"{this.SerialConfig.PortName}: DeviceCommSerial.ClearReceivedData: Finished.",
                            Logger.RecordType.Trace);
      }
    }

    /// <summary>
    /// Sequentially reads the data from the input stream buffer and discards it. 
    /// Action allows to ensure that we are reading data from the fresh response message buffer.
    /// </summary>
    public void Flush()
    {
      this.Log.WriteTrace($"{this.SerialConfig.PortName}: DeviceCommSerial.Flush: Starting.", Logger.RecordType.Trace);
      this.Log.WriteTrace($"{this.SerialConfig.PortName}: DeviceCommSerial.Flush: DataReceivedSemaphore.Wait.",
                          Logger.RecordType.Trace);
      this.DataReceivedSemaphore.Wait();

      try
      {
        this.IsFlushingData = true;
        this.Log.WriteTrace(
          $"{this.SerialConfig.PortName}: DeviceCommSerial.Flush: DataReceivedSemaphore.Wait. Obtained.",
          Logger.RecordType.Trace);

        this.Log.WriteTrace($"{this.SerialConfig.PortName}: DeviceCommSerial.Flush: Starting.",
                            Logger.RecordType.Trace);

        // When dispose is called the ComPort object is set to null. Because the DataReceivedSemaphore signaling possibly
        // was late the ComPort may become be null.
        if(this.ComPort == null)
        {
          this.Log.WriteTrace(
            $"{this.SerialConfig.PortName}: DeviceCommSerial.Flush: Warning. The ComPort object is null. Ignoring the call.",
            Logger.RecordType.Trace);
          return;
        }

        this.Log.WriteTrace(
          $"{this.SerialConfig.PortName}: DeviceCommSerial.Flush: Unsubscribing serial port events.",
          Logger.RecordType.Trace);
        // Detaching DataReceivedHandler keeps the normal receive path from queueing on the
        // semaphore this method holds. It also keeps the bytes being discarded out of
        // ReceivedDataBuffer, because OnDataReceivedDuringFlush reads them instead.
        this.UnsubscribeSerialEvents();

        try
        {
          // Stop silence timer if it is running
          this.Log.WriteTrace($"{this.SerialConfig.PortName}: DeviceCommSerial.Flush: SerialSilenceTimer. Stop.",
                              Logger.RecordType.Trace);
          // The timer is stopped while the semaphore is held and IsFlushingData is set. A silence
          // tick that still fires is dropped by the Wait(0) in OnSerialSilenceOccured or by the
          // IsFlushingData check in DataReceivedInvoke, so the old buffer is not delivered.
          this.SerialSilenceTimer.Stop(true);

          this.DiscardDataWaitForSilence();

          this.Log.WriteTrace(
            $"{this.SerialConfig.PortName}: DeviceCommSerial.Flush: Flushing the serial port buffers.",
            Logger.RecordType.Trace);
          this.ComPort.BaseStream.Flush();
          this.ComPort.DiscardInBuffer();
          this.ComPort.DiscardOutBuffer();
        }
        finally
        {
          this.Log.WriteTrace(
            $"{this.SerialConfig.PortName}: DeviceCommSerial.Flush: Subscribing serial port events.",
            Logger.RecordType.Trace);
          // Bytes that arrive after this resubscription reach DataReceivedHandler, which blocks on
          // DataReceivedSemaphore until the finally below releases it. They are therefore appended
          // after the Clear below and are not lost.
          this.SubscribeSerialEvents();
        }

        // Clear self buffer.
        this.Log.WriteTrace(
          $"{this.SerialConfig.PortName}: DeviceCommSerial.Flush: Clearing the buffer.",
          Logger.RecordType.Trace);
        this.ReceivedDataBuffer.Clear();
      }
      finally
      {
        this.IsFlushingData = false;
        this.Log.WriteTrace($"{this.SerialConfig.PortName}: DeviceCommSerial.Flush: DataReceivedSemaphore.Release.",
                            Logger.RecordType.Trace);
        this.DataReceivedSemaphore.Release(1);
        this.Log.WriteTrace($"{this.SerialConfig.PortName}: DeviceCommSerial.Flush: Finished.",
                            Logger.RecordType.Trace);
      }
    }

    /// <summary>
    /// Discards all pending data waiting until no any data will be received during the SerialConfig.SilenceIntervalToFlush
    /// </summary>
    private void DiscardDataWaitForSilence()
    {
      if(this.SerialConfig.SilenceIntervalToFlush <= 0)
      {
        return;
      }

      // Discard all incoming bytes until the channel is silent during the SerialConfig.SilenceIntervalToFlush value.
      this.ComPort.DataReceived += this.OnDataReceivedDuringFlush;
      try
      {
        bool signaled;
        do
        {
          this.Log.WriteTrace(
            $"{this.SerialConfig.PortName}: DeviceCommSerial.Flush: Waiting for {this.SerialConfig.SilenceIntervalToFlush:N0} ms of silence in the channel.",
            Logger.RecordType.Trace);
          // WaitOne returns true whenever OnDataReceivedDuringFlush handled data within the
          // interval, so the wait starts over. The loop ends only after one full
          // SilenceIntervalToFlush with no data. Example: with 50 ms and bytes every 20 ms it
          // keeps looping, and it returns 50 ms after the last chunk.
          signaled = this.DataReceivedDuringFlush.WaitOne(this.SerialConfig.SilenceIntervalToFlush);
        }
        while(signaled);
      }
      finally
      {
        this.ComPort.DataReceived -= this.OnDataReceivedDuringFlush;
      }
    }

    /// <summary>
    /// Handler for the serial port DataReceived event during the Flush process, when host is not interested to
    /// receive any bytes.
    /// </summary>
    /// <param name="sender">Serial port object</param>
    /// <param name="eventArgs">Event arguments</param>
    private void OnDataReceivedDuringFlush(object sender, SerialDataReceivedEventArgs eventArgs)
    {
      var totalBufferSize = this.ComPort.ReadBufferSize;
      var buf = new byte[this.ComPort.ReadBufferSize];
      do
      {
        var bytesToReadAtOnce = this.ComPort.BytesToRead;
        if(bytesToReadAtOnce > totalBufferSize)
        {
          bytesToReadAtOnce = totalBufferSize;
        }

        int readSize;
        try
        {
          readSize = this.ComPort.Read(buf, offset: 0, count: bytesToReadAtOnce);
        }
        catch(Exception ex)
        {
          this.Log.WriteTrace(
            $"{this.SerialConfig.PortName}: DeviceCommSerial.OnDataReceivedDuringFlush: Exception: {ex.Message}",
            Logger.RecordType.Trace);
          // A failed read skips the Set below and so does not extend the silence wait. continue
          // goes straight to the BytesToRead check.
          continue;
        }

        // Set is called after every read that did not throw, including zero-byte reads, so any
        // DataReceived during the flush restarts the silence wait.
        this.DataReceivedDuringFlush.Set();
        
        if(readSize != 0)
        {
          this.Log.Write(
            $"{this.SerialConfig.PortName}: Flushing: {buf.Take(readSize).ToArray().ToEscapedString()}",
            Logger.RecordType.Communication);
        }

      }
      while(this.ComPort.BytesToRead != 0);
    }

    /// <summary>
    /// Use this method to find all available/installed communication channels (serial ports).
    /// </summary>
    /// <returns>The array that contains all discovered serial port devices.</returns>
    public List<CommunicationChannel> DiscoverCommunicationChannels()
    {
      string[] comPortNames;

      try
      {
        this.Log.WriteTrace("DeviceCommSerial.DiscoverCommunicationChannels: Obtaining port names.",
                            Logger.RecordType.Trace);

        // Note: GetPortNames also returns names for devices that currently disconnected and unavailable. Use other
        // ways to check which device is available
        comPortNames = SerialPort.GetPortNames();
      }
      catch(Exception ex)
      {
        var errMsg =
          $"Failed to obtain COM port names by calling 'SerialPort.GetPortNames();', error message '{ex.Message}'.";
        this.Log.WriteTrace("DeviceCommSerial.DiscoverCommunicationChannels: " + errMsg + " Throwing Exception.",
                            Logger.RecordType.Trace);
        // Unlike the send and receive paths, a failure to list port names is thrown to the caller
        // rather than raised through ConnectionError.
        throw new ApplicationException(errMsg);
      }

      // Open the devices manager and get the descriptions for the ready ports:
      var comMatchingDescriptions = new List<string>();
      using(var searcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_PnPEntity"))
      {
        try
        {
          foreach(var objectInManagement in searcher.Get())
          {
            var managementObject = objectInManagement as ManagementObject;
            if(managementObject != null)
            {
              var captObj = managementObject["Caption"];
              if(captObj == null)
              {
                continue;
              }

              var desc = captObj.ToString();
              // Only Plug and Play captions containing "(COM" are kept; each port is matched
              // exactly below.
              if(desc.Contains("(COM"))
              {
                comMatchingDescriptions.Add(desc);
              }
            }
          }
        }
        catch(Exception ex)
        {
          // A WMI failure only costs the descriptions; the port names are still returned.
          this.Log.Write($"Warning: Failed to obtain the descriptions for the COM ports. Message: '{ex.Message}'.",
                         Logger.RecordType.Warning);
        }
      }

      // Matching on "(COMn)" with both parentheses keeps COM1 from picking up a "(COM10)" caption.
      // Ports without a matching caption, or every port when the WMI query failed, get an empty
      // Description.
      var channels =
        comPortNames.Select(
          portName =>
          new CommunicationChannel
          {
            Id = portName,
            Name = portName,
            Description = comMatchingDescriptions.FirstOrDefault(devDesc => devDesc.Contains($"({portName})")) ?? ""
          }).ToList();

      this.Log.WriteTrace($"Found {channels.Count} channels:", Logger.RecordType.Trace);

      foreach(var channel in channels)
      {
        this.Log.WriteTrace($"Channel Name: '{channel.Name}' Description: '{channel.Description}'.", Logger.RecordType.Trace);
      }

      return channels;
    }

    /// <summary>
    /// Connect to the target device, the SerialPortConfig provided to the ctor is taken automatically
    /// </summary>
    /// <returns>The result of the connection attempt.</returns>
    /// <remarks> This method can be called several times if the initial attempt failed. The configuration will be
    /// populated with each time the attempt to connect is called</remarks>
    public ConnectionResult Connect()
    {
      this.Log.WriteTrace($"{this.SerialConfig.PortName}: DeviceCommSerial.Connect: Connect called.", Logger.RecordType.Trace);

      if(this.ComPort == null)
      {
        // A SerialPort is built from SerialConfig only while ComPort is null. After Disconnect,
        // the same object is reopened with the handlers attached on the first call, so
        // SubscribeSerialEvents is not repeated.
        this.ComPort = this.SerialConfig.CreateSerialPort();
        this.SubscribeSerialEvents();
      }
      else if(this.ComPort.IsOpen)
      {
        // An already open port is reported as Connected with no error, so a second Connect neither
        // reopens nor flushes it.
        return this.RaiseConnectionStatusChanged(
          callerName: $"{this.SerialConfig.PortName}: DeviceCommSerial.Connect",
          errMsg:
            "Warning: Trying to open the port that is already in the opened state. Call is ignored.",
          errorType: ConnectionErrorType.None,
          status: ConnectionStatusType.Connected);
      }

      try
      {
        this.Log.WriteTrace($"{this.SerialConfig.PortName}: DeviceCommSerial.Connect: Opening the serial port.",
                            Logger.RecordType.Trace);
        this.ComPort.Open();
        // Flush runs right after Open so that bytes sent before this connection are discarded
        // instead of reaching DataReceived subscribers. When SilenceIntervalToFlush is positive,
        // Connect blocks for at least that long.
        this.Flush();

        // log and throw event. Status: connected
        return this.RaiseConnectionStatusChanged(
          callerName: $"{this.SerialConfig.PortName}: DeviceCommSerial.Connect",
          errMsg: null,
          errorType: ConnectionErrorType.None,
          status: ConnectionStatusType.Connected);
      }
      catch(UnauthorizedAccessException ex)
      {
        return this.RaiseConnectionError(
          callerName: $"{this.SerialConfig.PortName}: DeviceCommSerial.Connect",
          errMsg: $"The port is already in use. {ex.Message}",
          errorType: ConnectionErrorType.AccessDenied,
          status: ConnectionStatusType.Disconnected);
      }
      catch(ArgumentOutOfRangeException ex)
      {
        // ArgumentOutOfRangeException derives from ArgumentException, so this catch must stay
        // ahead of the ArgumentException one.
        return this.RaiseConnectionError(
          callerName: $"{this.SerialConfig.PortName}: DeviceCommSerial.Connect",
          errMsg:
            $"Unable to open the port '{this.ComPort.PortName}'. One of the port configuration parameters is incorrect. {ex.Message}",
          errorType: ConnectionErrorType.InvalidConfiguration,
          status: ConnectionStatusType.Disconnected);
      }
      catch(IOException ex)
      {
        return this.RaiseConnectionError(
          callerName: $"{this.SerialConfig.PortName}: DeviceCommSerial.Connect",
          errMsg: $"Unable to open the port '{this.ComPort.PortName}'. {ex.Message}",
          errorType: ConnectionErrorType.InvalidState,
          status: ConnectionStatusType.Disconnected);
      }
      catch(ArgumentException ex)
      {
        return this.RaiseConnectionError(
          callerName: $"{this.SerialConfig.PortName}: DeviceCommSerial.Connect",
          errMsg: $"Unable to open the port '{this.ComPort.PortName}'. {ex.Message}",
          errorType: ConnectionErrorType.NotSupported,
          status: ConnectionStatusType.Disconnected);
      }
      catch(Exception ex)
      {
        // Exceptions from the Flush call after Open also end up in these catches, since Flush runs
        // inside the same try.
        return this.RaiseConnectionError(
          callerName: $"{this.SerialConfig.PortName}: DeviceCommSerial.Connect",
          errMsg: $"Unable to open the port '{this.ComPort.PortName}'. {ex.Message}",
          errorType: ConnectionErrorType.Unexpected,
          status: ConnectionStatusType.Disconnected);
      }
    }

    /// <summary>
    /// Subscribe all serial port events
    /// </summary>
    private void SubscribeSerialEvents()
    {
      this.ComPort.DataReceived += this.DataReceivedHandler;
      this.ComPort.PinChanged += this.OnPinChanged;
      this.ComPort.ErrorReceived += this.OnErrorReceived;
    }

    /// <summary>
    /// Unsubscribe all serial port events
    /// </summary>
    private void UnsubscribeSerialEvents()
    {
      this.ComPort.DataReceived -= this.DataReceivedHandler;
      this.ComPort.PinChanged -= this.OnPinChanged;
      this.ComPort.ErrorReceived -= this.OnErrorReceived;
    }

    /// <summary>
    /// Disconnect from the device. For serial port connection this action simply closes the serial port
    /// </summary>
    /// <returns>The result of the connection attempt.</returns>
    /// <remarks>After this method is called the ConnectionStatusChanged event should be fired</remarks>
    public ConnectionResult Disconnect()
    {
      this.Log.WriteTrace($"{this.SerialConfig.PortName}: DeviceCommSerial.Disconnect: Disconnect called.", Logger.RecordType.Trace);

      if(this.ComPort == null)
      {
        return this.RaiseConnectionStatusChanged(
          callerName: $"{this.SerialConfig.PortName}: DeviceCommSerial.Disconnect",
          errMsg:
            $"Warning, calling Disconnect on the disposed serial port object. Call is ignored.",
          errorType: ConnectionErrorType.None,
          status: ConnectionStatusType.Disconnected);
      }

      // Both early returns still raise ConnectionStatusChanged with Disconnected and report no
      // error, which lets Reconnect go on to Connect.
      if(!this.ComPort.IsOpen)
      {
        return this.RaiseConnectionStatusChanged(
          callerName: $"{this.SerialConfig.PortName}: DeviceCommSerial.Disconnect",
          errMsg:
            $"Warning, calling Disconnect on the serial port that is closed. Call is ignored.",
          errorType: ConnectionErrorType.None,
          status: ConnectionStatusType.Disconnected);
      }

      try
      {
        this.ComPort.Close();

        // Verify if comport was closed
        if(this.ComPort.IsOpen)
        {
          throw new ApplicationException("Port is still open after the close attempt");
        }

        // Log, throw event. Status: disconnected
        return this.RaiseConnectionStatusChanged(
          callerName: $"{this.SerialConfig.PortName}: DeviceCommSerial.Disconnect",
          errMsg: null,
          errorType: ConnectionErrorType.None,
          status: ConnectionStatusType.Disconnected);
      }
      catch(IOException ex)
      {
        return this.RaiseConnectionError(
          callerName: $"{this.SerialConfig.PortName}: DeviceCommSerial.Disconnect",
          errMsg:
            $"Unable to close the port '{this.ComPort.PortName}'. The port is in an invalid state. Try to repeat the action or restart the program. Error: '{ex.Message}'",
          errorType: ConnectionErrorType.InvalidState,
          status: ConnectionStatusType.Invalid);
      }
    }

    /// <summary>
    /// Adds/appends the record to log as well as triggers the ConnectionStatusChanged event
    /// </summary>
    /// <param name="errMsg">The error message</param>
    /// <param name="callerName">The name of the method that have to be used in the record to log</param>
    /// <returns>The ConnectionResult object</returns>
    private ConnectionResult RaiseConnectionStatusChanged(string callerName, string errMsg,
                                                          ConnectionErrorType errorType, ConnectionStatusType status)
    {
      // Any non-null message is logged at Error level, including the "Call is ignored" warnings
      // from Connect and Disconnect.
      if(errMsg != null)
      {
        this.Log.Write(callerName + ": " + errMsg, Logger.RecordType.Error);
      }

      if(this.ConnectionStatusChanged != null)
      {
        this.Log.WriteTrace(callerName + ": Invoking ConnectionStatusChanged.", Logger.RecordType.Trace);
        // The status argument and the ConnectionStatus string are passed separately. The string
        // reflects the port state at this moment.
        this.ConnectionStatusChanged(this, new ConnectionStatusEventArgs(status, this.ConnectionStatus));
      }

      return new ConnectionResult
      {
        Error = errorType,
        Status = status,
        ErrorMessage = errMsg
      };
    }

    /// <summary>
    /// Adds/appends the record to log as well as triggers the ConnectionError event
    /// </summary>
    /// <param name="errMsg">The error message</param>
    /// <param name="callerName">The name of the method that have to be used in the record to log</param>
    /// <param name="errorType">The ConnectionErrorType item</param>
    /// <param name="status">The ConnectionStatusType</param>
    /// <returns>The ConnectionResult object</returns>
    private ConnectionResult RaiseConnectionError(string callerName, string errMsg,
                                                  ConnectionErrorType errorType, ConnectionStatusType status)
    {
      if(errMsg != null)
      {
        this.Log.Write(callerName + ": " + errMsg, Logger.RecordType.Error);
      }

      if(this.ConnectionError != null)
      {
        this.Log.WriteTrace(callerName + ": Invoking ConnectionError.", Logger.RecordType.Trace);
        this.ConnectionError(this, new ConnectionErrorEventArgs(errorType, errMsg));
      }

      // The result is returned whether or not anyone subscribed; ConnectionError is raised only
      // when there is a subscriber.
      return new ConnectionResult
      {
        Error = errorType,
        Status = status,
        ErrorMessage = errMsg
      };
    }

    /// <summary>
    /// Reconnect to the target device. The SerialPortConfig provided to the ctor is taken automatically
    /// </summary>
    /// <returns>The result of the reconnect attempt.</returns>
    public ConnectionResult Reconnect()
    {
      this.Log.WriteTrace($"{this.SerialConfig.PortName}: DeviceCommSerial.Reconnect: Reconnect called.", Logger.RecordType.Trace);

      var result = this.Disconnect();
      // Connect runs only when Disconnect reports no error, which includes the already-closed and
      // null-port cases. A close that fails with IOException is returned as is, and the port is
      // not reopened.
      return (result.Error == ConnectionErrorType.None) ? this.Connect() : result;
    }

    /// <summary>
    /// Gets the connection status string
    /// </summary>
    public string ConnectionStatus
    {
      get
      {
        return (this.IsConnected) ? "Connected" : "Disconnected";
      }
    }

    /// <summary>
    /// Sends a buffer of bytes to the communication channel
    /// </summary>
    /// <param name="data">Data to send</param>
    /// <param name="isImmediateResponse">The method that checks whether target device responds immediately to the request</param>
    public void SendData(object data, Func<object, bool> isImmediateResponse = null)
    {
      // This is stored before any check, so it replaces the previous predicate even when this send
      // fails. It then applies to everything received until the next SendData call. Passing null
      // returns delivery to the silence timer.
      this.IsImmediateResponse = isImmediateResponse;

      string errMsg;
      if((this.ComPort == null) || !this.IsConnected)
      {
        errMsg = "Trying to send bytes to the closed port. Open the port and try again.";
        this.Log.Write($"{this.SerialConfig.PortName}: DeviceCommSerial.SendData: Error. {errMsg}", Logger.RecordType.Error);
        if(this.ConnectionError != null)
        {
          this.Log.WriteTrace($"{this.SerialConfig.PortName}: DeviceCommSerial.SendData: Invoking ConnectionError.",
                              Logger.RecordType.Trace);
          this.ConnectionError(this, new ConnectionErrorEventArgs(ConnectionErrorType.InvalidState, errMsg));
        }
        return;
      }

      byte[] buffer;
      // The data must be a single boxed byte or a byte array. Anything else, including null,
      // raises ConnectionError with InvalidConfiguration and sends nothing.
      if(data is byte)
      {
        buffer = new[] { (byte)data };
      }
      else
      {
        buffer = data as byte[];
        if(buffer == null)
        {
          errMsg = $"Unable to send the object type '{data?.GetType().Name ?? "null"}' to the device";
          this.Log.Write($"{this.SerialConfig.PortName}: DeviceCommSerial.SendData: Error. {errMsg}",
                         Logger.RecordType.Error);
          if(this.ConnectionError != null)
          {
            this.Log.WriteTrace($"{this.SerialConfig.PortName}: DeviceCommSerial.SendData: Invoking ConnectionError.",
                                Logger.RecordType.Trace);

            this.ConnectionError(this,
                                 new ConnectionErrorEventArgs(ConnectionErrorType.InvalidConfiguration, errMsg));
          }
          return;
        }
      }

      // An empty array is only logged as a warning; no ConnectionError is raised.
      if(buffer.Length == 0)
      {
        this.Log.Write(
          $"{this.SerialConfig.PortName}: DeviceCommSerial.SendData: Warning. The buffer provided to send to the COM port has 0 bytes. Ignoring request.",
          Logger.RecordType.Warning);
        return;
      }

      try
      {
        this.Log.Write($"{this.SerialConfig.PortName}: S: {buffer.ToEscapedString()}",
                       Logger.RecordType.Communication);
        // Every write exception below is reported through ConnectionError, and the method returns
        // normally.
        this.ComPort.Write(buffer, offset: 0, count: buffer.Length);
        return;
      }
      catch(InvalidOperationException ex)
      {
        errMsg =
          $"Unable to write to the port '{this.ComPort.PortName}'. The port is not in an opened state. Try to establish the connection first and then repeat the action.";
        this.Log.Write($"{this.SerialConfig.PortName}: DeviceCommSerial.SendData: {errMsg} Exception Message: {ex.Message}",
                       Logger.RecordType.Error);
        if(this.ConnectionError != null)
        {
          this.Log.WriteTrace($"{this.SerialConfig.PortName}: DeviceCommSerial.SendData: Invoking ConnectionError.",
                              Logger.RecordType.Trace);

          this.ConnectionError(this,
                               new ConnectionErrorEventArgs(ConnectionErrorType.InvalidState, errMsg));
        }
        return;
      }
      catch(TimeoutException ex)
      {
        errMsg =
          $"Unable to write to the port '{this.ComPort.PortName}'. The port connection has timed out. Check the device connection and repeat the action.";
        this.Log.Write($"{this.SerialConfig.PortName}: DeviceCommSerial.SendData: {errMsg} Exception Message: {ex.Message}",
                       Logger.RecordType.Error);
        if(this.ConnectionError != null)
        {
          this.Log.WriteTrace($"{this.SerialConfig.PortName}: DeviceCommSerial.SendData: Invoking ConnectionError.",
                              Logger.RecordType.Trace);

          this.ConnectionError(this,
                               new ConnectionErrorEventArgs(ConnectionErrorType.ConnectionTimeout, errMsg));
        }
        return;
      }
      catch(IOException ex)
      {
        errMsg =
          (ex.HResult == -2147024775)
            ? $"Unable to write to the port '{this.ComPort.PortName}'. Write timeout has occured."
            : $"Unable to write to the port '{this.ComPort.PortName}'. An unexpected IO error has occured.";
        this.Log.Write($"{this.SerialConfig.PortName}: DeviceCommSerial.SendData: {errMsg} Exception Message: {ex.Message}",
                       Logger.RecordType.Error);
        if(this.ConnectionError != null)
        {
          this.Log.WriteTrace($"{this.SerialConfig.PortName}: DeviceCommSerial.SendData: Invoking ConnectionError.",
                              Logger.RecordType.Trace);

          this.ConnectionError(this,
                               new ConnectionErrorEventArgs(ConnectionErrorType.Unexpected, errMsg));
        }
        return;
      }
      catch(Exception ex)
      {
        errMsg = $"Unable to write to the port '{this.ComPort.PortName}'. An unexpected error has occured.";
        this.Log.Write($"{this.SerialConfig.PortName}: DeviceCommSerial.SendData: {errMsg} Exception Message: {ex.Message}",
                       Logger.RecordType.Error);
        if(this.ConnectionError != null)
        {
          this.Log.WriteTrace($"{this.SerialConfig.PortName}: DeviceCommSerial.SendData: Invoking ConnectionError.",
                              Logger.RecordType.Trace);

          this.ConnectionError(this,
                               new ConnectionErrorEventArgs(ConnectionErrorType.Unexpected, errMsg));
        }
        return;
      }
    }

    /// <summary>
    /// Raises 'DataReceivedProgress' event handler.
    /// </summary>
    /// <param name="receivedBytesSize">The <see cref="int"/> value to specify receive buffer size total count.</param>
    /// <param name="totalBufferLength">The <see cref="int"/> value to specify actually received bytes count.</param>
    protected virtual void OnDataReceivedProgress(int receivedBytesSize, int totalBufferLength)
    {
      var evnt = this.DataReceivedProgress;
      if(evnt != null)
      {
        evnt(this, new DataReceivedProgressEventArgs(receivedBytesSize, totalBufferLength));
      }
    }
    
    /// <summary>
    /// Occurs when the Channel receive buffer data updates.
    /// </summary>
    public event DataReceivedProgressEventHandler DataReceivedProgress;

    /// <summary>
    /// Gets or sets the communication channel.
    /// </summary>
    public CommunicationChannel Channel { get; set; }
  }
}
