/*
 * Holds the settings for one serial link and turns them into a `System.IO.Ports.SerialPort` or an
 * independent copy of the configuration. Callers fill the properties, then call `CreateSerialPort`
 * to get a port that has not been opened yet.
 */
using System;
using System.IO.Ports;

namespace DeviceFramework.Communications
{
	public class SerialPortConfig : ICloneable
	{
		/// <summary>
		/// Backing field so that the write timeout starts at 500 when no value is assigned; every
		/// other numeric setting starts at zero.
		/// </summary>
		private int _dataWriteTimeout = 500;

		public CommonTypes.CommunicationChannel Channel { get; set; }
		public string PortName { get; set; }
		public int BaudRate { get; set; }
		public int DataBits { get; set; }
		public StopBits StopBits { get; set; }
		public Parity Parity { get; set; }
		public Handshake Handshake { get; set; }
		public int DataWriteTimeout { get { return _dataWriteTimeout; } set { _dataWriteTimeout = value; } }
		public int DataReadTimeout { get; set; }
		public int SilenceIntervalToFlush { get; set; }

		/// <summary>
		/// Copies only the line and timeout settings onto a new, unopened port; `Channel` and
		/// `SilenceIntervalToFlush` are not passed to the port.
		/// </summary>
		public SerialPort CreateSerialPort()
		{
			return new SerialPort
			{
				PortName = PortName,
				BaudRate = BaudRate,
				DataBits = DataBits,
				StopBits = StopBits,
				Parity = Parity,
				Handshake = Handshake,
				ReadTimeout = DataReadTimeout,
				WriteTimeout = DataWriteTimeout
			};
		}

		/// <summary>
		/// Assigns each of the ten properties, including those that `CreateSerialPort` ignores, to
		/// a new config.
		/// </summary>
		public object Clone()
		{
			return new SerialPortConfig
			{
			    Channel = Channel,
                PortName = PortName,
				BaudRate = BaudRate,
				DataBits = DataBits,
				StopBits = StopBits,
				Parity = Parity,
				Handshake = Handshake,
				DataWriteTimeout = DataWriteTimeout,
				DataReadTimeout = DataReadTimeout,
				SilenceIntervalToFlush = SilenceIntervalToFlush
			};
		}
	}
}
