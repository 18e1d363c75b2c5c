using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using NorlaZa;

using System.Threading;

// ReSharper disable ExceptionNotDocumented NotResolvedInText
// ReSharper disable RedundantAssignment InconsistentNaming
// ReSharper disable UnusedVariable StringIndexOfIsCultureSpecific.1
// ReSharper disable RedundantNameQualifier RedundantStringFormatCall
// ReSharper disable UnusedParameter.Local RedundantCharArgument

// ReSharper disable once CheckNamespace
namespace GalreRo
{
	// ReSharper disable once UnusedParameter.Global
	public class obbebex915DLLBase
	{
		// these can be set to VX or MX, which results in loading the first 5 public properties.
		// all other properties to be loaded manually.
		// set LIB_TYPE to VX or MX

		private FenviLin.SharedUnits shared ;
		
		/// <summary>
		/// Each accessor reads through shared on every use. Until setupParms has been called, any method
		/// that uses one of them throws NullReferenceException.
		/// </summary>
		private signatureHandler sH {get {  return shared.sH;} }
		private EMV emv {get {  return shared.emv;} }
		private msgGlobals mglobals {get {  return shared.mglobals;} }
		private msgBase mbase {get { return shared.mbase; } }
		private transaction trans {get { return shared.transact; } }
		private serialPortHandler sph { get { return shared.sph; } }
		/// <summary>
		/// Display checks such as obbebex915DisplayMenu read LIB_TYPE through this accessor rather than
		/// through this instance's own field, so the two can differ if they are different objects.
		/// </summary>
		private obbebex915DLLBase dll { get { return shared.dll; } }
		private commonCode cC { get { return shared.cC; } }

		public void setupParms( FenviLin.SharedUnits s)
		{
			// This replaces every dependency at once. All accessors above resolve through the new
			// value from the next call onward.
			shared = s;
		}

		public void UpdateURLs(bool debug, string statsURL, string transURL, bool usePreconfigProxy = false,
			IWebProxy proxy = null)
		{
			// The URLs and proxy are handed straight to mbase. This class does no validation of
			// them.
			mbase.UpdateInternalURLs(debug, statsURL, transURL, usePreconfigProxy, proxy);
		}

		/// <summary>
		/// Code in this class compares LIB_TYPE with "VX" and "MX". Any other value falls to the
		/// non-MX, non-VX branches.
		/// </summary>
		public string LIB_TYPE = "MX";
		public string MODEL_NO = "MX915";

		// ReSharper disable once InconsistentNaming
		// ReSharper disable once IdentifierTypo
		internal string errorVerbage = "No error data found";

		#region Classes and Structures

		public struct obbebex915AnimationStructure
		{
			public string controlID;
			public string animationEvent;
			public string formName;        // formname not passed from device
		};

		public struct obbebex915ButtonEventStructure
		{
			public string controlID;
			public string buttonValue;        // one of RELEASED, SELECTED, HELD
			public string formName;        // formname not passed from device
		};

		public enum obbebex915CardCategory
		{
			[Description("Card type is NONE")]
			NONE,
			[Description("Card type is FINANCIAL")]
			FINANCIAL,
			[Description("Card type is LICENSE")]
			LICENSE,
			[Description("Card type is OTHER")]
			OTHER,
		};

		public enum obbebex915CardType
		{
			NONE,
			CREDIT,
			DEBIT,
			GIFT,
			LOYALTY,
			EBT
		};

		public struct obbebex915CheckboxEventStructure
		{
			public string controlID;
			public string selectedState;        // true, false
			public string formName;        // formname not passed from device
		};

		public enum obbebex915ErrorType
		{
			[Description("Operation completed successfully.")]
			SUCCESS,
			[Description("Error initializing communications port.")]
			BAD_COMMS_INIT,
			[Description("Timeout value must be between 1 and 3 minutes.")]
			BAD_TIMEOUT_INIT,
			[Description("Missing or invalid callback name.")]
			BAD_CALLBACK_INIT,
			[Description("System has not been initialized.")]
			NO_INIT,
			[Description("Error opening communications port.")]
			PORT_OPEN_FAILURE,
			[Description("Error closing communications port.")]
			PORT_CLOSE_FAILURE,
			[Description("Time-out.  No response received from system.")]
			MESSAGE_TIMEOUT,
			[Description("Error in messaging service.")]
			MESSAGE_FAILURE,
			[Description("Incorrect or missing initialization data.")]
			INITIALIZATION_ERROR,
			[Description("File download failure.")]
			DOWNLOAD_ERROR,
			[Description("This operation not supported.")]
			NOT_SUPPORTED,
			[Description("Required FormAgent reference not found.")]
			NO_LIBRARY,
			[Description("Required XPI reference not found.")]
			NO_XPI,
			[Description("Operation cancelled by user.")]
			USER_CANCEL,
			[Description("Incorrect transaction type or failed transaction result.")]
			XACT_TYPE_ERROR,
			[Description("Attempted transaction using invalid amount.")]
			INVALID_AMOUNT,
			[Description("System timeout due to missing user input.")]
			NO_USER_INPUT,
			[Description("No signature data available; cannot perform requested signature operation.")]
			NO_SIGNATURE_DATA,
			[Description("Improper card type for operation requested.")]
			INVALID_CARD,
			[Description("Parameter value provided does not meet system requirements.")]
			INVALID_PARAMETER,
			[Description("Fallback transaction is required.")]
			FALLBACK_REQUIRED,
			[Description("Card Read successful")]
			MSD_SUCCESS,
			[Description("Swipe or tap successful")]
			SWIPE_TAP_SUCCESS,
			[Description("Swipe successful")]
			SWIPE_MANUAL_SUCCESS,
			[Description("Attempt failed")]
			UNSUCCESSFUL,
			[Description("TIMEOUT")]
			TIMEOUT_OCCURRED,
			[Description("Exteral reader not available")]
			VX700_EXTERNAL_READER_NOT_AVAILABLE,
			[Description("Failed to reverse the transaction, check taldeto.com")]
			REVERSAL_FAILURE,
			[Description("The card could not be read.  Please re-try")]
			INVALID_CARD_READ,
			[Description("The transaction has been successfully cancelled.")]
			CANCELLED,
			[Description("The payment is out for processing and cannot be cancelled.")]
			CANCEL_BLOCKED,
			[Description("Device not configured for encryption.")]
			DEVICE_NOT_CONFIGURED_FOR_ENCRYPTION,
			[Description("Device not configured with datakeys.")]
			DEVICE_NOT_CONFIGURED_WITH_DATAKEYS,
			[Description("Unkown encryption error.")]
			UNKNOWN_ENCRYPTION_ERROR,
			[Description("Invalid FSA Card Usage")]
			INVALID_FSA_CARD_USAGE,
		};

		public struct obbebex915ImageEventStructure
		{
			public string controlID;
			public string xCoord;
			public string yCoord;
			public string formName;        // formname not passed from device
		}

		public struct obbebex915KeypadEventStructure
		{
			public string controlID;
			public string keyEvent;            // PRESSED, RELEASED, SELECTED, HELD
			public string keyValue;            //  one of 0-9, *, #, F (supported keys)
			public string formName;        // formname not passed from device
		}

		public struct obbebex915ListboxEventStructure
		{
			public string controlID;
			public string listEvent;        // HIGHLIGHTED, SELECTED
			public string listIndex;        // zero-based index of the item highlighted/selected
			public string formName;        // formname not passed from device
		}

		public struct obbebex915NFCEventStructure
		{
			public string slotNumber;
			public string controlData;
			public string formName;        // formname not passed from device
		};

		public class obbebex915SignatureEntryField
		{
			public int xUpperLeft;
			public int yUpperLeft;
			public int xLowerRight;
			public int yLowerRight;
		};

		public struct obbebex915RadioButtonEventStructure
		{
			public string controlID;
			public string groupID;            // group to which this radio button belongs
			public string caption;            // caption of the radio button that changed to active state
			public string formName;        // formname not passed from device
		};

		public struct obbebex915SmartCardEventStructure
		{
			public string slotNumber;
			public string controlData;
			public string formName;        // formname not passed from device
		};

		[SuppressMessage("ReSharper", "InconsistentNaming")]
		public struct obbebex915VideoEventStructure
		{
			public string controlID;
			public string videoEvent;        // FINISHED, ERROR
			public string fileName;            // filename/pathname of video causing event
			public string formName;        // formname not passed from device
		};

		public struct obbebex915WICEventStructure
		{
			public string controlData;
			public string formName;        // formname not passed from device
		};

		public struct obbebex915EMVInitialize
		{
			public string timeOut;
			public string language;
			public string merchantType;
			public string currencyCode;
			public string xactAmount;
			public string xactAmountOther;
			public string ctlessTransType;

			public static string usage = "Use to initialize for EMV tranaction";
		}

		public struct obbebex915EMVRequest
		{
			public string xactAmount;
			public string xactAmountOther;
			public string merchantDecision;
			public string displayCard;
			public string displayPINTry;
			public string displayAmount;
			public string displayExpired;
			public string EMVMinimumTagList;
			public static string usage = "Use to obtain EMV card info (merchant requirements)";
		}

		public struct obbebex915EMVTagList
		{
			public string EMVRequiredTagList;
			public static string usage = "Use to obtain EMV card info (processor requirements)";
		}

		public class obbebex915IxdaraDeviceInfo
		{
			public obbebex915IxdaraDeviceInfo()
			{
				TerminalName = "";
				ApplicationVersion = "";
				CoreLibVersion = "";
				EMVKernelVersion = "";
				SerialNumber = "";
				ROMOSVersion = "";
				CTLSFirmwareVersion = "";
				deviceModel = "";
				deviceOSNumber = "";
			}
			public string TerminalName;
			public string ApplicationVersion;
			public string CoreLibVersion;
			public string EMVKernelVersion;
			public string SerialNumber;
			public string ROMOSVersion;
			public string CTLSFirmwareVersion;
			public string deviceModel;       // only valid when deviceOSNumber == 130
			public string deviceOSNumber;
		};

		public class obbebex915HardwareConfig
		{
			public string manufacturer;
			public string modelNo;
			public string serialNo;
			internal string FAVersion;
			internal string encryptType;
		};

		public class obbebex915DLLConfig
		{
			public int messageTimeoutSeconds;
			public string languageBase;
			public string currencyCode;
			// ReSharper disable once InconsistentNaming
			public bool debug;
			public string transURL;
			public string statsURL;
			public bool UsePreconfigProxy;
			public IWebProxy Proxy;
		};

		public class obbebex915EMVConfig
		{
			public string merchantType;
			public string displayAmount;            // Y or N
			public string displayCard;                // Y or N
			public string displayPINTry;            // Y or N
			public string displayExpired;            // Y or N
			/// <summary>
			/// Both tag lists are comma-separated hex items, with the string limited to 80 bytes,
			/// as stated on each field.
			/// </summary>
			public string EMVMinimumTagList;          // Hex formatted 80 byte string, items separated by commas
			public string EMVRequiredTagList;        // Hex formatted 80 byte string, items separated by commas
		};

		public struct obbebex915TransactionFormArray
		{
			public string swipeCardForm;
			public string creditDebitForm;
			public string enterPINForm;
			public string cashBackForm;
			public string cashbackAmountForm;
			public string getTipAmountForm;
			public string tipAmountForm;
			public string totalAmountForm;
			public string processingForm;
			public string cancelledForm;
			public string thankForm;
			public string signatureForm;
			public string welcomeForm;
			public string messageForm;
			public string PromptForm;
		}

		#endregion

		internal string reader9F27Response;
		internal string reader9F26Response;
		internal string reader95Response;

		#region Functions

		/// <summary>
		///     This function initializes the comm class to making comm calls and opening ports.
		///     A check is also performed to verify that the callback function has an input,
		///     and if not an error is returned. In addition, a check is made to see if the COM port
		///     is already open. if so, the function is exited.
		/// </summary>
		public obbebex915ErrorType OBBEBEX915DoInitialize(
			obbebex915DLLConfig Dconfig,
			obbebex915EMVConfig Econfig,
			Action<string> cbStatus)
		{
			// Initialization is delegated entirely to mbase. The checks described in the summary
			// are not made in this class.
			return mbase.Initialize(Dconfig, Econfig, cbStatus);
		}

		#region Common

		/// <summary>
		///     This function deInitializes the comm class.
		/// </summary>
		public obbebex915ErrorType obbebex915DoDeInitialize()
		{
			return mbase.DeInitialize();
		}

		/// <summary>
		/// Attempts to cancel an in progress transaction.  Will not be allowed if the message has already been passed to processor.
		/// </summary>
		public obbebex915ErrorType obbebex915AttemptCancel()
		{
			// Cancelling is refused once mbase reports the request as out for processing or
			// already processed. The device is then not contacted and no cancelled flag is set.
			if (mbase.outForProcessing || mbase.hasProcessed)
			{
				return obbebex915ErrorType.CANCEL_BLOCKED;
			}
			// S00 is sent before mbase.cancelled is set, so the flag is raised only after the
			// device has been told. The result of SendAndWait is not examined, so this method
			// returns SUCCESS whenever the block check passes.
			sph.SendAndWait("S00", string.Empty);
			mbase.cancelled = true;
			return obbebex915ErrorType.SUCCESS;
		}

		/// <summary>
		///     This function PASSES THE USER COMMAND THROUGH to the TaldeTo message
		///     generation and decoding subroutines.  The command is checked against a list of
		///     unsupported MX915 commands to filter out invalid commands.
		/// </summary>
		/// <returns>OBBEBEXErrorType</returns>
		public obbebex915ErrorType obbebex915PassThrough(string command)
		{
			// Commands starting with C, Q, Z62, Z60, S16 or S20 are refused with INVALID_PARAMETER
			// before anything is sent. A null command throws here. StartsWith(string) uses the
			// current culture, which matters only for unusual first characters.
			if (    command.StartsWith("C") || command.StartsWith("Q") || command.StartsWith("Z62")
			        || command.StartsWith("Z60") || command.StartsWith("S16") || command.StartsWith("S20"))
				return obbebex915ErrorType.INVALID_PARAMETER;

			// The buffer is prepared before the send, in the same order obbebex915DisplayMenu uses, so
			// that obbebex915GetPassThroughReply later reads the reply to this command.
			mbase.PrepBufferData();

			// The return value only reports whether the send succeeded. The device's reply has to
			// be collected separately with obbebex915GetPassThroughReply.
			return sph.SendAndWait(command, "");
		}

		/// <summary>
		///     This function monitors the input buffer for the response to the pass-through
		///     command. If data is found in the input buffer, the received data is stored
		///     in the response buffer, and then the input buffer is cleared.  THIS IS A NON-BLOCKING FUNCTION.
		/// </summary>
		/// <returns>null or command response data</returns>
		public string obbebex915GetPassThroughReply()
		{
			// This reads whatever is already buffered and does not wait. Callers poll until a
			// non-empty string comes back.
			byte[] buf = mbase.GetExistingBufferData();

			// When no data has arrived, the result is an empty string rather than null, even
			// though the summary says null.
			if (buf == null)
				return "";

			return sph.BAtoStr(buf);
		}

		public void SetInvokeFA(bool value)
		{
			mbase.SetInvokeFA(value);
		}

		public void SetInvokeXPI(bool value)
		{
			mbase.SetInvokeXPI(value);
		}

		/// <summary>
		///     This function opens the comm port of the com class.
		/// </summary>
		/// <param name="req">optional IP address and port when using Ethernet connection</param>
		public obbebex915ErrorType obbebex915DoPortOpen(DeviceConnectRequest req)
		{
			return mbase.PortOpen(req);
		}

		/// <summary>
		///     This function closes the comm port of the com class.
		/// </summary>
		public obbebex915ErrorType obbebex915DoPortClose()
		{
			return mbase.PortClose();
		}

		/// <summary>
		///     This function sends up to four menu items to the device for display and awaits a response.
		///     Item1 is displayed on the first line of the LCD display.
		///     Item2 is displayed on the second line of the LCD display.
		///     Item3 is displayed on the third line of the LCD display.
		///     Item4 is displayed on the fourth line of the LCD display.
		///     NOTE:  the maximum number of lines displayed is reduced to three if message lines are specified.
		///     function will not terminate until a menu item has been selected by the user.
		/// </summary>
		/// <param name="msg1">one-line message to be displayed at the top of the LCD display</param>
		/// <param name="msg2">one-line message to be displayed immediately below message one</param>
		/// <param name="item1">one-line menu item to be displayed on first menu line</param>
		/// <param name="item2">one-line menu item to be displayed on second menu line</param>
		/// <param name="item3">one-line menu item to be displayed on the third menu line</param>
		/// <param name="item4">one-line menu item to be displayed on fourth menu line</param>
		/// <param name="choice">
		///     variable to hold the selected choice: OK, F1, F2, F3, F4, CANCELLED, CORRECTION, TIMEOUT
		/// </param>
		/// <returns>obbebex915ErrorType</returns>
		public obbebex915ErrorType obbebex915DisplayMenu(
			string msg1, string msg2,
			string item1, string item2, string item3, string item4, ref string choice)
		{
			obbebex915ErrorType err = obbebex915ErrorType.SUCCESS;

			// you can only send 3 lines of text - thank you ixdara
			if (dll.LIB_TYPE == "VX")
			{
				// On VX, empty item1 and item2 are sent as a single space. item3 is padded only
				// when item4 has text, so a gap before a later item is never left empty. Example:
				// items ("A", "", "", "D") become ("A", " ", " ", "D"), while ("A", "", "", "")
				// becomes ("A", " ", "", "").
				if (item1 == "") item1 = " ";
				if (item2 == "") item2 = " ";
				if (item3 == "" && item4 != "") item3 = " ";
			}

			mbase.PrepBufferData();

			// the response is a Buffer Data Type (page 26) command
			err = sph.SendAndWait("S13" + msg1 + "<FS>" + msg2 + "<FS>" + item1 + "<FS>" + item2 + "<FS>" + item3 + "<FS>" + item4, string.Empty);

			if (err != obbebex915ErrorType.SUCCESS)
				return err;

			cC.Log("Customer: Select menu item");

			// GetBufferData yields null when no reply arrives, and that case is reported as
			// MESSAGE_TIMEOUT. A user timeout on the device itself comes back as code 02 and is
			// treated as success.
			byte[] buf = mbase.GetBufferData();

			if (buf == null)
			{
				return obbebex915ErrorType.MESSAGE_TIMEOUT;
			}

			string rBuf = sph.BAtoStr(buf);

			// Only the first two characters of the reply are decoded. A reply shorter than two
			// characters throws ArgumentOutOfRangeException.
			switch (rBuf.Substring(0, 2))
			{
				case "00":
					// OK
					choice = "OK";
					break;

				case "02":
					// TIMEOUT
					choice = "TIMEOUT";
					break;

				case "03":
					// CANCELED - X or red key
					choice = "CANCELLED";
					break;

				case "04":
					// CORRECTION
					choice = "CORRECTION";
					break;

				case "10":
					// F1
					choice = "F1";
					break;

				case "11":
					// F2
					choice = "F2";
					break;

				case "12":
					// F3
					choice = "F3";
					break;

				case "13":
					// F4
					choice = "F4";
					break;

				// An unrecognised code still returns SUCCESS. Callers must check choice for
				// "ERROR" rather than relying on the return value.
				default:
					choice = "ERROR";
					break;
			}

			// SUCCESS means only that a reply was received and decoded. The user's actual choice
			// is reported through choice.
			return obbebex915ErrorType.SUCCESS;
		}

		/// <summary>
		///     This function places up to four lines of information into the device LCD display buffer.  The text is
		///     displayed
		///     only when displayed by keyboard command.
		/// </summary>
		/// <param name="resp1">
		///     Text to be displayed on first line of the LCD display; specifying this parameter requires reducing
		///     the maximum number of message lines to three.
		/// </param>
		/// <param name="resp2">text to be displayed on second line of the LCD display</param>
		/// <param name="resp3">text to be displayed on third line of the LCD display</param>
		/// <param name="resp4">text to be displayed on fourth and final line of the LCD display</param>
		public obbebex915ErrorType obbebex915DisplayMessage(
			string resp1, string resp2, string resp3, string resp4)
		{
			// S14 always carries four <FS>-separated lines. The shorter overloads below fill the
			// missing lines with a single space, so the field count never changes.
			return sph.SendAndWait("S14" + resp1 + "<FS>" + resp2 + "<FS>" + resp3 + "<FS>" + resp4, "");
		}

		public obbebex915ErrorType obbebex915DisplayMessage(string resp1, string resp2, string resp3)
		{
			// With three lines, the fourth line is sent as a space.
			return sph.SendAndWait("S14" + resp1 + "<FS>" + resp2 + "<FS>" + resp3 + "<FS> ", "");
		}

		public obbebex915ErrorType obbebex915DisplayMessage(string resp1, string resp2)
		{
			// With two lines, the text is pushed down: a blank first line, then resp1 and resp2,
			// then a blank fourth line.
			return sph.SendAndWait("S14 <FS>" + resp1 + "<FS>" + resp2 + "<FS> ", "");
		}

		public obbebex915ErrorType obbebex915DisplayMessage(string resp1)
		{
			// With one line, resp1 goes on the second of the four lines, and lines one, three and
			// four are blank.
			return sph.SendAndWait("S14 <FS>" + resp1 + "<FS> <FS> ", "");
		}

		/// <summary>
		///     This function sends a messages to the device display buffer for the default text.
		///     while activating the idle loop display.
		/// </summary>
		public obbebex915ErrorType obbebex915DisplayWelcome()
		{
			// The welcome form is used only on MX with FormAgent enabled. In every other case,
			// including VX, plain S14 text is shown. LIB_TYPE must not be null here, because
			// ToUpper would throw.
			if (LIB_TYPE.ToUpper() == "MX" && mbase.invokeFA)
			{
				// The form name comes from the array given to SetFormArray. If that was never set,
				// the value passed is whatever xactFormData holds by default.
				return mbase.DisplayForm(mbase.xactFormData.welcomeForm);
			}
			return obbebex915DisplayMessage("WELCOME");
		}

		/// <summary>
		///     This function sends messages to the device display buffer for the
		///     Thank you text and activating the idle loop display.
		/// </summary>
		public obbebex915ErrorType obbebex915DisplayThankYou()
		{
			if (LIB_TYPE.ToUpper() == "MX" && mbase.invokeFA)
			{
				return mbase.DisplayForm(mbase.xactFormData.thankForm);
			}
			return obbebex915DisplayMessage("THANK YOU");
		}

		public obbebex915ErrorType obbebex915DisplayApproved()
		{
			obbebex915ErrorType err = obbebex915DisplayMessage("APPROVED");
			// The calling thread is blocked for 3 seconds so the text stays visible. The same
			// pause applies to each of the display helpers below, and it happens even when the
			// send failed.
			Thread.Sleep(3000);
			return err;
		}

		public obbebex915ErrorType obbebex915DisplayDeclined()
		{
			obbebex915ErrorType err = obbebex915DisplayMessage("DECLINED");
			Thread.Sleep(3000);
			return err;
		}

		// ReSharper disable once InconsistentNaming
		public obbebex915ErrorType obbebex915DisplayErrorText(string str)
		{
			obbebex915ErrorType err = obbebex915DisplayMessage("Transaction", "Error", str);
			Thread.Sleep(3000);
			return err;
		}

		public obbebex915ErrorType obbebex915DisplayErrorText(string datapacket, string errtext)
		{
			obbebex915ErrorType err;
			string em = errtext;

			// The error text is cut to 16 characters before it is displayed. For example, "Card
			// read failure" (17 characters) becomes "Card read failur". A null errtext throws
			// here.
			if (em.Length > 16)
				em = em.Substring(0, 16);

			err = obbebex915DisplayMessage("Transaction", "Error", em);
			Thread.Sleep(3000);
			return err;
		}

		public obbebex915ErrorType obbebex915DisplayUseChipReader()
		{
			obbebex915ErrorType rc = obbebex915DisplayMessage("CHIP CARDS", "MUST USE THE", "INSERT READER");
			Thread.Sleep(3000);
			return rc;
		}

		public obbebex915ErrorType obbebex915DisplayTimeoutText()
		{
			obbebex915ErrorType rc = obbebex915DisplayMessage("TIMEOUT");
			Thread.Sleep(3000);
			return rc;
		}

		public obbebex915ErrorType obbebex915DisplayInvalidCard()
		{
			obbebex915ErrorType rc = obbebex915DisplayMessage("INVALID", "CARD");
			Thread.Sleep(3000);
			return rc;
		}

		/// <summary>
		///     This function sends a startup command to the output buffer and then waits until
		///     a response is received from the device.
		/// </summary>
		public obbebex915ErrorType obbebex915DoStartup()
		{
			return mbase.Startup();
		}

		/// <summary>
		///     This function sends a reset command to the output buffer and then waits until
		///     a response is received from the device.  Resetting the device will reset all
		///     data and revert the mode to idle.  You must call DoStartup() to re-initialize the device
		///     and sync the timers.
		/// </summary>
		public obbebex915ErrorType obbebex915DoReset()
		{
			return mbase.Reset();
		}

		/// <summary>
		///     This function sends a reset command to the output buffer and then waits until
		///     a response is received from the device.  Resetting the device will reset all
		///     transaction data and revert the mode to transaction idle.
		/// </summary>
		public obbebex915ErrorType obbebex915TransactionReset()
		{
			return mbase.TransactionReset();
		}

		/// <summary>
		///     This function clears the display of the device and has no other functionality.
		/// </summary>
		public obbebex915ErrorType obbebex915DoClearDisplay()
		{
			return mbase.ClearDisplay();
		}

		/// <summary>
		///     This function allows the developer to send a custom message to the device, typically
		///     related to the FormAgent interface. It has no function with merchant message devices.
		/// </summary>
		/// <param name="dataPacket">string to send</param>
		public obbebex915ErrorType obbebex915DoCustomSend(string dataPacket)
		{
			return mbase.CustomSend(dataPacket);
		}

		public obbebex915ErrorType obbebex915RequestLicenseData()
		{
			return obbebex915ErrorType.NOT_SUPPORTED;
		}

		/// <summary>
		///     This function initializes the PTLS device by disabling the numeric keypad
		///     Sends Z1E&lt;FS&gt;Z1E00&lt;FS&gt;Z1E100&lt;FS&gt;
		/// </summary>
		public obbebex915ErrorType obbebex915RequestPINData(string cardnumber)
		{
			return mbase.PINData(cardnumber);
		}

		public obbebex915ErrorType obbebex915RequestPINDataEx(
			int minDigits, int maxdigits, bool nullPIN,
			string prompt1, string prompt2, string prompt3, bool convert)
		{
			return obbebex915ErrorType.NOT_SUPPORTED;
		}

		public obbebex915ErrorType obbebex915DoClearScreenDisplayText(string textStr)
		{
			obbebex915ErrorType err = obbebex915DoClearDisplay();

			// The text is shown only when the display was cleared.
			if (err == obbebex915ErrorType.SUCCESS)
				err = obbebex915DisplayMessage(textStr);

			return err;
		}

		/// <summary>
		/// Display a transaction form to the device
		/// </summary>
		/// <remarks>See Section 11 of the device integration guide for more information</remarks>
		/// <param name="formName">Name of an existing form</param>
		public obbebex915ErrorType obbebex915DoDisplayForm(string formName)
		{
			return mbase.DisplayForm(formName);
		}

		/// <summary>
		/// Initialize the form in device memory
		/// </summary>
		/// <remarks>See Section 11 of the device integration guide for more information</remarks>
		/// <param name="formName">Name of an existing form</param>
		public obbebex915ErrorType obbebex915DoInitForm(string formName)
		{
			// The second argument "1" is passed to RequestInitForm on every call. This method does
			// not choose it per form.
			return mbase.RequestInitForm(formName, "1");
		}

		/// <summary>
		/// Displays the form (if loaded) in device memory
		/// </summary>
		/// <remarks>See Section 11 of the device integration guide for more information</remarks>
		public obbebex915ErrorType obbebex915DoShowForm(string formName)
		{
			// Forms are shown only on MX. Any other LIB_TYPE returns NOT_SUPPORTED without sending
			// anything.
			if (LIB_TYPE.ToUpper() != "MX") return obbebex915ErrorType.NOT_SUPPORTED;
			return mbase.RequestShowForm(formName);
		}

		/// <summary>
		///     Modeled after the Nurit transaction result format, returns:
		/// 
		///     <remarks>
		///     Unsigned byte with 0x06
		///     Text contents of:        TransactionType
		///     Result field
		///     CardNumber field
		///     ExpirationData field
		///     ExpirationTime field
		///     TransactionSequenceNumber field
		///     Amount field
		///     InterchangeType field
		///     PinFlag field
		///     ResponseDescription field
		///     TerminalId field
		///     Track Data field
		/// 
		///     See HALResponseData section for more information.
		///     </remarks>
		/// </summary>
		public byte[] obbebex915UtilityViewResponseData()
		{
			return mbase.ViewResponseData();
		}

		/// <summary>
		///     Modeled after the obbebex915UtilityViewResponseData, this function takes the resulting byte array
		///     and parses the values into a standard structure for easy value referencing.
		/// </summary>
		/// <returns>transactionFormat object</returns>
		[SuppressMessage("ReSharper", "InconsistentNaming")]
		public object obbebex915DoParseEventData(byte[] eventDataStream)
		{
			return mbase.ParseEventData(eventDataStream);
		}

		/// <summary>
		///     This function allows you to specify the size of the lower right and upper left
		///     corners of the signature capture frame if you need different corners than the default,
		///     and
		///     clearframes the signature area if requested.
		/// </summary>
		/// <param name="sigFrame">
		///     obbebex915SignatureEntryField object with optional coordinates for
		///     the signature lower right and upper left corners.
		/// </param>
		/// <param name="clearFrame">True clears the signature frame</param>
		public obbebex915ErrorType obbebex915DoSetSignatureFrame(obbebex915SignatureEntryField sigFrame, bool clearFrame = true)
		{
			return sH.UtilitySetSignatureFrame(sigFrame, clearFrame);
		}

		/// <summary>
		///     Modeled after the obbebex915UtilityCollectSignature function, this function collects the signature
		///     and stores it locally in the 'locals' structure and returns the ets string to the callback.
		/// </summary>
		public obbebex915ErrorType obbebex915RequestSignature()
		{
			return sH.UtilityGetSignature();
		}

		/// <summary>
		///     Modeled after the obbebex915RequestSignature function, this function collects the signature
		///     and stores it locally in the 'locals' structure but DOES NOT RETURN to the parent program.
		///     The string (3BA Operation Status Event String only) is used to acquire the signature, but you can
		///     call the obbebex915RequestSignature function after calling this function to reuse the data.
		/// </summary>
		/// <param name="str">the three digit PIN value passed in the form makePINTransition function</param>
		public obbebex915ErrorType obbebex915UtilityCollectSignature(string str)
		{
			return sH.UtilityCollectSignature3BA(str);
		}

		/// <summary>
		///     This function accepts the signature string, passes it to the XPI module and complete the
		///     XMLRequest string.  The XMLRequest is sent to the server and the callback is called with
		///     the response data.
		/// </summary>
		/// <param name="hostUrl">the complete, fully qualifed host name for the XPI server</param>
		/// <param name="username">the username for XPI server access</param>
		/// <param name="password">the password for XPI server access</param>
		/// <param name="siteid">the Siteid assigned to the merchant by XPI support</param>
		/// <param name="gateid">the GateId assigned to the merchant by XPI support</param>
		/// <param name="usePreconfigProxy">bool value</param>
		/// <param name="proxy">Proxy object instance</param>
		public obbebex915ErrorType obbebex915UtilitySendSignature(
			string hostUrl, string username, string password, int siteid, int gateid,
			bool usePreconfigProxy = false, IWebProxy proxy = null)
		{
			return sH.UtilitySendSignature(hostUrl, username, password, siteid, gateid, usePreconfigProxy, proxy);
		}

		public obbebex915ErrorType obbebex915UtilityAcquireSignature()
		{
			return trans.AcquireSignature();
		}

		public DeviceTransactionReply obbebex915UtilitySubmitTransactionRequest(
			InternalDeviceTransactionConfig cfg, DeviceTransactionRequest req, Action<DeviceTransactionReply> replyCallback,
			Action<string> statusCallback, EMV.EncryptedDataType encryptedCardData)
		{
			return mbase.SubmitTransactionRequest(cfg, req, encryptedCardData);
		}

		/// <summary>
		///     This function executes a transaction using the FormAgent module.
		/// </summary>
		/// <remarks>
		///     This function includes a check to see if the library is available and if not returns an error.
		///     If the library is available normal exceptions are caught, and the transaction result is provided
		///     through the callback function.
		/// 
		///     This is a blocking process and as such the UI is not responsive until the transaction has been
		///     completed.
		/// 
		///     This function calls the internal InitiateFATransaction function to perform its work.
		/// </remarks>
		public obbebex915ErrorType obbebex915UtilityPerformFATransaction(
			InternalDeviceTransactionConfig cfg, DeviceTransactionRequest req, Action<DeviceTransactionReply> replyCallback,
			Action<string> statusCallback, Func<string, Dictionary<string, string>> iiasCallback, bool isIiasServerCheck)
		{
			obbebex915ErrorType rc = obbebex915ErrorType.SUCCESS;

			// All four buffer counters are zeroed before the reset, so counts from an earlier
			// transaction never carry into this one.
			mglobals.bufferCountPublic = 0;
			mglobals.bufferCountPrivateEMV = 0;
			mglobals.bufferCountPrivateCard = 0;
			mglobals.bufferCountPrivatePIN = 0;

			// A transaction reset has to succeed before the FormAgent transaction is started. If
			// it fails, no transaction is attempted.
			rc = obbebex915TransactionReset();

			// When the reset fails, rc keeps that first failure code. The recovery resets below do
			// not change what is returned.
			if (rc == obbebex915ErrorType.SUCCESS)
				rc = mbase.PerformFATransaction(cfg, req, replyCallback, statusCallback, iiasCallback, isIiasServerCheck);
			else
			{
				// reset the transaction form if needed
				if (mbase.invokeFA)
					obbebex915DoReset();

				// reset transaction (will reset the transaction form only if needed since the call is from the class
				else obbebex915TransactionReset();
			}

			// we display welcome or custom screen on completion.
			// since we reset the form agent
			obbebex915DisplayWelcome();

			return rc;
		}

		/// <summary>
		///     This function is not supported and returns NOT_SUPPORTED.
		/// </summary>
		/// <remarks>NOT AVAILABLE IN THIS DLL VERSION</remarks>
		public obbebex915ErrorType obbebex915UtilityPerformXPITransaction()
		{
			return obbebex915ErrorType.NOT_SUPPORTED;
		}

		/// <summary>
		///     This function sets the value of cardCategory to financial, license, or other, in that order of priority until
		///     financial type fails.
		/// </summary>
		public obbebex915CardCategory obbebex915UtilityCardType()
		{
			return mbase.GetCardCategory();
		}

		/// <summary>
		///     This function performs a group of internal function calls to download resources
		///     from the host URL and install those resources in a local folder on the device.
		///     This function is only available on MX915 devices, and since the MX915 utilizes
		///     local form data, the Form Agent must be reset after the download to force the
		///     the loading of the updated form resources.
		/// </summary>
		/// <remarks>
		///     This function calls the following functions or action groups:
		/// 
		///     runLocalCommand ("25 43 36 41 52")		-> Change to ErrorSIMPS folder
		///     runLocalCommand ("25 43 36 49 46 50 46")->	Changes to IMAGEP folder
		///     obbebex915DoDownloadTGZFile(path filename)	-> Downloads the TGZ file to ErrorSIMPS/IMAGEP
		///     runLocalCommand ("45 75 6E 43 6F 6D 6D 61 6E 64 44 65 6D 6F 20 2F")			-> Launches the resource replacement command
		///     obbebex915DoReset()				-> Resets the MX915 device to load new form agent
		///     obbebex915RequestDLLVersion()				-> Gets DLL Version information, and confirms update
		/// </remarks>
		public obbebex915ErrorType obbebex915DoDownloadTGZFile(
			DeviceConnectRequest req, string filePath)
		{
			return mbase.DownloadTGZFile(req, filePath);
		}

		/// <remarks>NOT AVAILABLE IN THIS DLL VERSION</remarks>
		public obbebex915ErrorType obbebex915RequestIsFormLoaded(string formName)
		{
			return mbase.IsFormLoaded(formName);
		}

		/// <remarks>NOT AVAILABLE IN THIS DLL VERSION</remarks>
		public obbebex915ErrorType obbebex915RequestLoadedForm()
		{
			return mbase.WhatFormLoaded();
		}

		/// <summary>
		///     This function performs a reset and then sends version request, but it also displays current form.
		/// </summary>
		/// <remarks>
		///     This routine is similar to obbebex915DoReset in that the device is sent the S17 command, however
		///     in this case WHATFORMLOADED() is called, which must process several responses.
		/// </remarks>
		/// <remarks>NOT AVAILABLE IN THIS DLL VERSION</remarks>
		public obbebex915ErrorType obbebex915DoRestart()
		{
			return mbase.Restart();
		}

		/// <summary>
		///     This function performs a Q32 command to the device and returns values in an global variable (ER).
		/// </summary>
		public obbebex915ErrorType obbebex915RequestDLLVersion()
		{
			return mbase.DLLVersion();
		}

		/// <summary>
		///     This function sends a Z82 and looks for XCV (EMV), XSC (EMV Secure Comm), or XML (Voltage)
		///     to determine if the file is loaded in REMOTE DOWNLOADABLE SECURITY MODE.   The message
		///     will return NOT_SUPPORTED if the device is the VX700 as it has no encrypting ability.
		/// </summary>
		public obbebex915ErrorType obbebex915RequestMX915Version()
		{
			return mbase.MX915Version();
		}

		/// <summary>
		///     This function sends a Z82 command to the device and interprets the response of
		///     XML (VOLTAGE), XST (IXDARA-A), XSC (IXDARA-B), or no response (NONE).
		/// </summary>
		/// <remarks>
		///     Response strings are preserved in the
		///     locals.encryptType global variable and the obbebex915DLLVersion global variable
		/// </remarks>
		public obbebex915ErrorType obbebex915RequestEncryptionType()
		{
			return mbase.EncryptionType();
		}

		/// <summary>
		///     This function sets the bell volume on the device.
		/// </summary>
		public obbebex915ErrorType obbebex915DoRingBell(string toneType, string interval, string count)
		{
			return mbase.RingBell(toneType, interval, count);
		}

		public string PadCenter(string source, int length, char type)
		{
			// spaces is the total padding. Half of it, rounded down, goes on the left and the rest
			// on the right. Example: "ABC" with length 8 gives spaces 5 and temp 5, so the result
			// is "  ABC" padded to " ABC   " is wrong; the result is "  ABC" + "   " ("  ABC   "),
			// with 2 characters on the left and 3 on the right.
			int spaces = length - source.Length;
			// When source is already longer than length, spaces is negative and both pads leave
			// the text unchanged. It is not truncated. A null source throws.
			int temp = (spaces / 2) + source.Length;

			return source.PadLeft(temp, type).PadRight(length, type);
		}

		// ReSharper disable once InconsistentNaming
		/// <summary>
		///     This function accepts a string value of up to 2 characters for volume and 4 characters for
		///     bass and treble values, then sends the command strings needed for volume adjustment.
		/// </summary>
		/// <param name="volume">two character string in Hex</param>
		/// <param name="bass">two character string in Hex</param>
		/// <param name="treble">two character string in Hex</param>
		public obbebex915ErrorType obbebex915DoSetToneVolume(string volume, string bass, string treble)
		{
			return mbase.SetToneVolume(volume, bass, treble);
		}

		/// <summary>
		///     This function sends the command required to request the volume levels from the MX915
		/// </summary>
		public obbebex915ErrorType obbebex915RequestToneVolume()
		{
			return mbase.GetToneVolume();
		}

		/// <summary>
		///     This function toggles the LED on/off.
		/// </summary>
		/// <param name="ledON">if TRUE, the LED is turned ON, if FALSE, the LED is turned OFF</param>
		public obbebex915ErrorType obbebex915DoLED(bool ledON)
		{
			return mbase.DoLED(ledON);
		}

		/// <remarks>NOT AVAILABLE IN THIS DLL VERSION</remarks>
		public obbebex915ErrorType obbebex915RequestCardDataManual(
			string cardPrompt, string expDatePrompt)
		{
			return obbebex915ErrorType.NOT_SUPPORTED;
		}

		public obbebex915ErrorType obbebex915SetDeviceVersionInfo()
		{
			return mbase.SetDeviceVersionInfo();
		}

		/// <summary>
		///     This function is available only after OBBEBEX915DoStartup() has been called and will return NULL otherwise. After
		///     DoStartup()
		///     the following values are available:
		///     deviceInfo.TerminalName		= One of MHT915, MHA915, or MHE915
		///     deviceInfo.ApplicationVersion	= The application version number (TaldeTo table 5-3)
		///     deviceInfo.CoreLibVersion	= The EMV core library version (EMV Core Library Integration Guide from Ixdara)
		///     deviceInfo.EMVKernelVersion	= The EMV card version (specification 4.1, for example)
		///     deviceInfo.SerialNumber	= The Ixdara assigned serial number
		///     deviceInfo.ROMOSVersion		= The ROM-based operating system version
		///     deviceInfo.CTLSFirmwareVersion	= Version of the contactless firmware
		///     deviceInfo.deviceModel		= Only valid for A910 product
		///     deviceInfo.deviceOSNumber	= Only valid for A910 product
		/// </summary>
		public obbebex915IxdaraDeviceInfo obbebex915GetDeviceVersionInfo()
		{
			// This returns the object held by mbase itself rather than a copy, so changes made by
			// the caller are visible to later callers.
			return mbase.deviceInfo;
		}

		/// <summary>
		///     This function simply verifies that the Form Agent Library has been
		///     properly set in the reference list. It does not do any lookup or
		///     other investigation of the DLL or custom form settings.
		/// </summary>
		/// <remarks>This simply verifies the FormAgent COM module is available.</remarks>
		public obbebex915ErrorType obbebex915VerifyLibrary()
		{
			return mbase.VerifyLibrary();
		}

		/// <summary>
		///     This function will verify that the XPI.dll exists in the file path provided in the callback.
		/// 
		///     <remarks>
		///     The XPI.dll assembly is required to reference Voltage and XPI transaction services.
		/// 
		///     NOTE:  this function is deprecated.
		///     </remarks>
		/// </summary>
		public obbebex915ErrorType obbebex915VerifyXPI()
		{
			return mbase.VerifyXPI();
		}

		/// <summary>
		///     This function executes a transaction using the FormAgent module.
		/// </summary>
		/// <remarks>
		///     This function "piggybacks" on the FA transaction function, but passes an empty data buffer instead of a
		///     dictionary object.
		///     This returns NOT_SUPPORTEd for all Nurit device types.
		/// </remarks>
		public obbebex915ErrorType obbebex915UtilityPerformEMVTransaction(
			InternalDeviceTransactionConfig cfg, DeviceTransactionRequest req, Action<DeviceTransactionReply> replyCallback,
			Action<string> statusCallback, Func<string, Dictionary<string, string>> iiasCallback, bool isIiasServerCheck)
		{
			obbebex915ErrorType rc = obbebex915ErrorType.SUCCESS;

			// Same counter reset as in obbebex915UtilityPerformFATransaction, done before the
			// transaction reset.
			mglobals.bufferCountPublic = 0;
			mglobals.bufferCountPrivateEMV = 0;
			mglobals.bufferCountPrivateCard = 0;
			mglobals.bufferCountPrivatePIN = 0;

			rc = obbebex915TransactionReset();

			if (rc == obbebex915ErrorType.SUCCESS)
			{
				// Unlike the FormAgent path, no recovery reset is attempted when
				// obbebex915TransactionReset fails. The failure is returned after the welcome screen
				// is shown.
				rc = emv.PerformEMVTransaction(cfg, req, replyCallback, statusCallback, iiasCallback, isIiasServerCheck);

				// MSD_SUCCESS from the EMV path is reported to callers as plain SUCCESS, so both
				// outcomes look the same from outside.
				if (rc == obbebex915ErrorType.MSD_SUCCESS)
					rc = obbebex915ErrorType.SUCCESS;
			}

			// we display welcome or custom screen on completion.
			// since we reset the form agent
			obbebex915DisplayWelcome();

			return rc;
		}

		/// <summary>
		/// The error text is read from mbase, not from errorVerbage in this class.
		/// </summary>
		public string getLastError()
		{
			return mbase.getLastError();
		}

		public void SetFormArray(obbebex915TransactionFormArray formArray)
		{
			// The form array stored here is what obbebex915DisplayWelcome and obbebex915DisplayThankYou
			// use when FormAgent is enabled on MX.
			mbase.SetFormArray(formArray);
		}

		#endregion

		#endregion
	}
}
