/*
 * Holds nineteen string-valued device flags on a DeviceConfiguration and registers each one with
 * the base class under an index, name, getter and setter, in the same way as Cards. Unlike Cards,
 * each set accessor checks its input before storing it. Most flags accept only "0" or "1", two
 * accept a wider fixed set, and two timeout flags accept only strings that pass IsAllDigits. Null
 * passes every check and clears a flag. A rejected value throws ArgumentException before
 * assignment, so the previous value is kept. The registered Setter delegates are built from these
 * same set accessors, not from the fields.
 */
using System;

namespace TaldeTo.Devices
{
	/// <summary>
	/// Like Cards, this class keeps only string state and never turns "0" or "1" into booleans, so
	/// callers compare the strings themselves.
	/// </summary>
	public class CompatibilityFlags : DeviceConfiguration
	{
		/// <summary>
		/// All nineteen backing fields start null. A setter also stores null when null is assigned,
		/// so a getter returning null means the flag holds no value.
		/// </summary>
		private string _Message11ResponseFormat = null;
		private string _WhenMessage11ReceivedInOffLineModeRespondWith = null;
		private string _AssumeACKReceivedIfResponseMessageReceived = null;
		private string _TransactionCanceledScreenTimeout = null;
		private string _Responses1Through8InMsg04And19Select = null;
		private string _UseSmartCompressionOnLineDisplay = null;
		private string _AutomaticResetAtTransactionEndSendsResetMsg = null;
		private string _RestartTransactionOnDecline = null;
		private string _SpecifyApplicationFlowDestinationInResetMsg = null;
		private string _DelayACK = null;
		private string _SuppressSetVariableResponseMsg = null;
		private string _AddSourceFieldToCardResponseMessage = null;
		private string _GoOnlineAfterSuccessfullEFTDownload = null;
		private string _Message07 = null;
		private string _SendMessage31_1WhenPINEntryCancelled = null;
		private string _UseAlternateTailgateMaxPacketSize = null;
		private string _WhenConnectedRejectConnectionRequests = null;
		private string _HostCommunicationInactivityTimeout = null;
		private string _AccountMessage12Response = null;

		/// <summary>
		/// The base constructor receives "13", where Cards passes "11".
		/// </summary>
		public CompatibilityFlags() : base("13")
		{
			// Entries are added in ascending Index order. As in Cards, Name and Getter use lambdas
			// that the compiler checks, while the Setter finds the property by a literal name
			// string. If that string does not match the property name, GetProperty returns null
			// and the constructor throws NullReferenceException.
			Properties.Add(new Property
							   {
								   Index = "1",
								   Name = PropertyName(() => Message11ResponseFormat),
								   Getter = BuildGetter(() => Message11ResponseFormat),
								   Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("Message11ResponseFormat").SetMethod)
							   });
			Properties.Add(new Property
							   {
								   Index = "2",
								   Name = PropertyName(() => WhenMessage11ReceivedInOffLineModeRespondWith),
								   Getter = BuildGetter(() => WhenMessage11ReceivedInOffLineModeRespondWith),
								   Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("WhenMessage11ReceivedInOffLineModeRespondWith").SetMethod)
							   });
			Properties.Add(new Property
							   {
								   Index = "3",
								   Name = PropertyName(() => AssumeACKReceivedIfResponseMessageReceived),
								   Getter = BuildGetter(() => AssumeACKReceivedIfResponseMessageReceived),
								   Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("AssumeACKReceivedIfResponseMessageReceived").SetMethod)
							   });
			Properties.Add(new Property
							   {
								   Index = "4",
								   Name = PropertyName(() => TransactionCanceledScreenTimeout),
								   Getter = BuildGetter(() => TransactionCanceledScreenTimeout),
								   Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("TransactionCanceledScreenTimeout").SetMethod)
							   });
			Properties.Add(new Property
							   {
								   Index = "5",
								   Name = PropertyName(() => Responses1Through8InMsg04And19Select),
								   Getter = BuildGetter(() => Responses1Through8InMsg04And19Select),
								   Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("Responses1Through8InMsg04And19Select").SetMethod)
							   });
			Properties.Add(new Property
							   {
								   Index = "6",
								   Name = PropertyName(() => UseSmartCompressionOnLineDisplay),
								   Getter = BuildGetter(() => UseSmartCompressionOnLineDisplay),
								   Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("UseSmartCompressionOnLineDisplay").SetMethod)
							   });
			Properties.Add(new Property
							   {
								   Index = "7",
								   Name = PropertyName(() => AutomaticResetAtTransactionEndSendsResetMsg),
								   Getter = BuildGetter(() => AutomaticResetAtTransactionEndSendsResetMsg),
								   Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("AutomaticResetAtTransactionEndSendsResetMsg").SetMethod)
							   });
			Properties.Add(new Property
							   {
								   Index = "8",
								   Name = PropertyName(() => RestartTransactionOnDecline),
								   Getter = BuildGetter(() => RestartTransactionOnDecline),
								   Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("RestartTransactionOnDecline").SetMethod)
							   });
			Properties.Add(new Property
							   {
								   Index = "9",
								   Name = PropertyName(() => SpecifyApplicationFlowDestinationInResetMsg),
								   Getter = BuildGetter(() => SpecifyApplicationFlowDestinationInResetMsg),
								   Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("SpecifyApplicationFlowDestinationInResetMsg").SetMethod)
							   });
			// The numbering jumps from "9" to "11", so no entry added by this constructor uses
			// Index "10".
			Properties.Add(new Property
							   {
								   Index = "11",
								   Name = PropertyName(() => DelayACK),
								   Getter = BuildGetter(() => DelayACK),
								   Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("DelayACK").SetMethod)
							   });
			Properties.Add(new Property
							   {
								   Index = "12",
								   Name = PropertyName(() => SuppressSetVariableResponseMsg),
								   Getter = BuildGetter(() => SuppressSetVariableResponseMsg),
								   Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("SuppressSetVariableResponseMsg").SetMethod)
							   });
			// Index "13" is also skipped: AddSourceFieldToCardResponseMessage follows
			// SuppressSetVariableResponseMsg ("12") with "14".
			Properties.Add(new Property
							   {
								   Index = "14",
								   Name = PropertyName(() => AddSourceFieldToCardResponseMessage),
								   Getter = BuildGetter(() => AddSourceFieldToCardResponseMessage),
								   Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("AddSourceFieldToCardResponseMessage").SetMethod)
							   });
			Properties.Add(new Property
							   {
								   Index = "15",
								   Name = PropertyName(() => GoOnlineAfterSuccessfullEFTDownload),
								   Getter = BuildGetter(() => GoOnlineAfterSuccessfullEFTDownload),
								   Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("GoOnlineAfterSuccessfullEFTDownload").SetMethod)
							   });
			Properties.Add(new Property
							   {
								   Index = "16",
								   Name = PropertyName(() => Message07),
								   Getter = BuildGetter(() => Message07),
								   Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("Message07").SetMethod)
							   });
			Properties.Add(new Property
							   {
								   Index = "17",
								   Name = PropertyName(() => SendMessage31_1WhenPINEntryCancelled),
								   Getter = BuildGetter(() => SendMessage31_1WhenPINEntryCancelled),
								   Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("SendMessage31_1WhenPINEntryCancelled").SetMethod)
							   });
			Properties.Add(new Property
							   {
								   Index = "18",
								   Name = PropertyName(() => UseAlternateTailgateMaxPacketSize),
								   Getter = BuildGetter(() => UseAlternateTailgateMaxPacketSize),
								   Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("UseAlternateTailgateMaxPacketSize").SetMethod)
							   });
			Properties.Add(new Property
							   {
								   Index = "19",
								   Name = PropertyName(() => WhenConnectedRejectConnectionRequests),
								   Getter = BuildGetter(() => WhenConnectedRejectConnectionRequests),
								   Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("WhenConnectedRejectConnectionRequests").SetMethod)
							   });
			Properties.Add(new Property
							   {
								   Index = "20",
								   Name = PropertyName(() => HostCommunicationInactivityTimeout),
								   Getter = BuildGetter(() => HostCommunicationInactivityTimeout),
								   Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("HostCommunicationInactivityTimeout").SetMethod)
							   });
			// This is the final entry, with Index "21". The constructor adds nineteen entries
			// covering 1 to 21 except 10 and 13.
			Properties.Add(new Property
							   {
								   Index = "21",
								   Name = PropertyName(() => AccountMessage12Response),
								   Getter = BuildGetter(() => AccountMessage12Response),
								   Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("AccountMessage12Response").SetMethod)
							   });
		}


		/// <summary>
		/// 0 - Industry Standard Response<br />
		/// 1 - As Per American Express Authorization Checklist
		/// </summary>
		public string Message11ResponseFormat
		{
			get
			{
				return _Message11ResponseFormat;
			}

			// Every checked setter in this class follows this pattern. Null skips the test and is
			// stored, which clears the flag. Any other value must match an allowed string exactly.
			// String.Equals here is ordinal and case-sensitive, so "1" passes while "01", " 1" or
			// "1 " throw. The throw comes before the field is written, so a failed assignment
			// leaves the earlier value in place. The exception's ParamName is the property name,
			// which tells the caller which flag rejected the value.
			set
			{
				if (value != null)
				{
					if (!value.Equals("0") && !value.Equals("1"))
						throw new System.ArgumentException("Must be either '0' or '1'.", "Message11ResponseFormat");
				}

				// Reached only when value is null or one of the allowed strings.
				_Message11ResponseFormat = value;
			}
		}

		/// <summary>
		/// 0 - Respond With Host Unavailable<br />
		/// 1 - Respond As Defined In Currency MIK Data
		/// </summary>
		public string WhenMessage11ReceivedInOffLineModeRespondWith
		{
			get
			{
				return _WhenMessage11ReceivedInOffLineModeRespondWith;
			}

			set
			{
				// Each setter repeats its check inline rather than sharing a helper. Changing one
				// flag's allowed values means editing its own condition and its message text
				// together.
				if (value != null)
				{
					if (!value.Equals("0") && !value.Equals("1"))
						throw new System.ArgumentException("Must be either '0' or '1'.", "WhenMessage11ReceivedInOffLineModeRespondWith");
				}

				_WhenMessage11ReceivedInOffLineModeRespondWith = value;
			}
		}

		/// <summary>
		/// 0 - No<br />
		/// 1 - Yes
		/// </summary>
		public string AssumeACKReceivedIfResponseMessageReceived
		{
			get
			{
				return _AssumeACKReceivedIfResponseMessageReceived;
			}

			set
			{
				if (value != null)
				{
					if (!value.Equals("0") && !value.Equals("1"))
						throw new System.ArgumentException("Must be either '0' or '1'.", "AssumeACKReceivedIfResponseMessageReceived");
				}

				_AssumeACKReceivedIfResponseMessageReceived = value;
			}
		}

		/// <summary>
		/// Must contain only digits.
		/// </summary>
		public string TransactionCanceledScreenTimeout
		{
			get
			{
				return _TransactionCanceledScreenTimeout;
			}

			// Digit-only flags pass the test to IsAllDigits, which is not declared in this class.
			// Any value it rejects raises ArgumentException with this property's name and leaves
			// the stored value unchanged. Only the characters are tested; this setter applies no
			// minimum, maximum or length limit of its own.
			set
			{
				if (value != null)
				{
					if (!IsAllDigits(value))
						throw new System.ArgumentException("Must contain only digits.", "TransactionCanceledScreenTimeout");
				}

				_TransactionCanceledScreenTimeout = value;
			}
		}

		/// <summary>
		/// 0 - No Tone<br />
		/// 1 - Tone
		/// </summary>
		public string Responses1Through8InMsg04And19Select
		{
			get
			{
				return _Responses1Through8InMsg04And19Select;
			}

			set
			{
				if (value != null)
				{
					if (!value.Equals("0") && !value.Equals("1"))
						throw new System.ArgumentException("Must be either '0' or '1'.", "Responses1Through8InMsg04And19Select");
				}

				_Responses1Through8InMsg04And19Select = value;
			}
		}

		/// <summary>
		/// 0 - No<br />
		/// 1 - Yes
		/// </summary>
		public string UseSmartCompressionOnLineDisplay
		{
			get
			{
				return _UseSmartCompressionOnLineDisplay;
			}

			set
			{
				if (value != null)
				{
					if (!value.Equals("0") && !value.Equals("1"))
						throw new System.ArgumentException("Must be either '0' or '1'.", "UseSmartCompressionOnLineDisplay");
				}

				_UseSmartCompressionOnLineDisplay = value;
			}
		}

		/// <summary>
		/// 0 - Do Not Send<br />
		/// 1 - Send Prompt Reset/Sales Ready Message To DX8000 Device<br />
		/// 2 - Send Variable Reset Message In 3.51 Format To DX8000 Device<br />
		/// 3 - Send Variable Reset Message In 3.60 Format To DX8000 Device
		/// </summary>
		public string AutomaticResetAtTransactionEndSendsResetMsg
		{
			get
			{
				return _AutomaticResetAtTransactionEndSendsResetMsg;
			}

			set
			{
				if (value != null)
				{
					// This flag allows four values instead of two. Each of "0" to "3" is compared
					// in turn, so a value such as "4" fails all four comparisons and throws.
					if (!value.Equals("0") && !value.Equals("1") && !value.Equals("2") && !value.Equals("3"))
						throw new System.ArgumentException("Must be either '0', '1', '2' or '3'.", "AutomaticResetAtTransactionEndSendsResetMsg");
				}

				_AutomaticResetAtTransactionEndSendsResetMsg = value;
			}
		}

		/// <summary>
		/// 0 - No<br />
		/// 1 - Yes
		/// </summary>
		public string RestartTransactionOnDecline
		{
			get
			{
				return _RestartTransactionOnDecline;
			}

			set
			{
				if (value != null)
				{
					if (!value.Equals("0") && !value.Equals("1"))
						throw new System.ArgumentException("Must be either '0' or '1'.", "RestartTransactionOnDecline");
				}

				_RestartTransactionOnDecline = value;
			}
		}

		/// <summary>
		/// 0 - Do Not Specify<br />
		/// 1 - Specify
		/// </summary>
		public string SpecifyApplicationFlowDestinationInResetMsg
		{
			get
			{
				return _SpecifyApplicationFlowDestinationInResetMsg;
			}

			set
			{
				if (value != null)
				{
					if (!value.Equals("0") && !value.Equals("1"))
						throw new System.ArgumentException("Must be either '0' or '1'.", "SpecifyApplicationFlowDestinationInResetMsg");
				}

				_SpecifyApplicationFlowDestinationInResetMsg = value;
			}
		}

		/// <summary>
		/// 0 - No<br />
		/// 1 - Yes
		/// </summary>
		public string DelayACK
		{
			get
			{
				return _DelayACK;
			}

			set
			{
				if (value != null)
				{
					if (!value.Equals("0") && !value.Equals("1"))
						throw new System.ArgumentException("Must be either '0' or '1'.", "DelayACK");
				}

				// Uses the same two-value check as the other yes/no flags. Assigning "0" stores
				// "0" rather than null, so an explicit No stays distinct from a flag that was
				// never set.
				_DelayACK = value;
			}
		}

		/// <summary>
		/// 0 - No<br />
		/// 1 - Yes
		/// </summary>
		public string SuppressSetVariableResponseMsg
		{
			get
			{
				return _SuppressSetVariableResponseMsg;
			}

			set
			{
				if (value != null)
				{
					if (!value.Equals("0") && !value.Equals("1"))
						throw new System.ArgumentException("Must be either '0' or '1'.", "SuppressSetVariableResponseMsg");
				}

				_SuppressSetVariableResponseMsg = value;
			}
		}

		/// <summary>
		/// 0 - No<br />
		/// 1 - Yes
		/// </summary>
		public string AddSourceFieldToCardResponseMessage
		{
			get
			{
				return _AddSourceFieldToCardResponseMessage;
			}

			set
			{
				if (value != null)
				{
					if (!value.Equals("0") && !value.Equals("1"))
						throw new System.ArgumentException("Must be either '0' or '1'.", "AddSourceFieldToCardResponseMessage");
				}

				_AddSourceFieldToCardResponseMessage = value;
			}
		}

		/// <summary>
		/// 0 - No<br />
		/// 1 - Yes
		/// </summary>
		public string GoOnlineAfterSuccessfullEFTDownload
		{
			get
			{
				return _GoOnlineAfterSuccessfullEFTDownload;
			}

			set
			{
				if (value != null)
				{
					if (!value.Equals("0") && !value.Equals("1"))
						throw new System.ArgumentException("Must be either '0' or '1'.", "GoOnlineAfterSuccessfullEFTDownload");
				}

				_GoOnlineAfterSuccessfullEFTDownload = value;
			}
		}

		/// <summary>
		/// 0 - One responses for all transactions (default)<br />
		/// 1 - Use 041-049 for multipurpose transactions<br />
		/// 2 - Use 045-049 for change crypto transaction
		/// </summary>
		public string Message07
		{
			get
			{
				return _Message07;
			}

			set
			{
				if (value != null)
				{
					// Three values are allowed here, so "3", which
					// AutomaticResetAtTransactionEndSendsResetMsg accepts, is rejected.
					if (!value.Equals("0") && !value.Equals("1") && !value.Equals("2"))
						throw new System.ArgumentException("Must be either '0', '1' or '2'.", "Message07");
				}

				_Message07 = value;
			}
		}

		/// <summary>
		/// 0 - No<br />
		/// 1 - Yes
		/// </summary>
		public string SendMessage31_1WhenPINEntryCancelled
		{
			get
			{
				return _SendMessage31_1WhenPINEntryCancelled;
			}

			set
			{
				if (value != null)
				{
					if (!value.Equals("0") && !value.Equals("1"))
						throw new System.ArgumentException("Must be either '0' or '1'.", "SendMessage31_1WhenPINEntryCancelled");
				}

				_SendMessage31_1WhenPINEntryCancelled = value;
			}
		}

		/// <summary>
		/// 0 - No<br />
		/// 1 - Yes
		/// </summary>
		public string UseAlternateTailgateMaxPacketSize
		{
			get
			{
				return _UseAlternateTailgateMaxPacketSize;
			}

			set
			{
				if (value != null)
				{
					// Only the literal strings are compared, so "true" or "yes" is rejected even
					// though the flag reads as yes/no.
					if (!value.Equals("0") && !value.Equals("1"))
						throw new System.ArgumentException("Must be either '0' or '1'.", "UseAlternateTailgateMaxPacketSize");
				}

				_UseAlternateTailgateMaxPacketSize = value;
			}
		}

		/// <summary>
		/// 0 - No<br />
		/// 1 - Yes
		/// </summary>
		public string WhenConnectedRejectConnectionRequests
		{
			get
			{
				return _WhenConnectedRejectConnectionRequests;
			}

			set
			{
				if (value != null)
				{
					if (!value.Equals("0") && !value.Equals("1"))
						throw new System.ArgumentException("Must be either '0' or '1'.", "WhenConnectedRejectConnectionRequests");
				}

				_WhenConnectedRejectConnectionRequests = value;
			}
		}

		/// <summary>
		/// Must contain only digits.
		/// </summary>
		public string HostCommunicationInactivityTimeout
		{
			get
			{
				return _HostCommunicationInactivityTimeout;
			}

			set
			{
				if (value != null)
				{
					// Same digit-only rule as TransactionCanceledScreenTimeout. Null bypasses the
					// check, so IsAllDigits is never called with null.
					if (!IsAllDigits(value))
						throw new System.ArgumentException("Must contain only digits.", "HostCommunicationInactivityTimeout");
				}

				_HostCommunicationInactivityTimeout = value;
			}
		}

		/// <summary>
		/// 0 - No<br />
		/// 1 - Yes
		/// </summary>
		public string AccountMessage12Response
		{
			get
			{
				return _AccountMessage12Response;
			}

			set
			{
				if (value != null)
				{
					// This is the last setter in the class and uses the two-value check. The
					// Setter registered under Index "21" is built from it.
					if (!value.Equals("0") && !value.Equals("1"))
						throw new System.ArgumentException("Must be either '0' or '1'.", "AccountMessage12Response");
				}

				_AccountMessage12Response = value;
			}
		}
	}
}
