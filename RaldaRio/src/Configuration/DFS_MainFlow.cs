/*
 * Holds one group of device settings as text, each exposed through an internal property tagged
 * with a DFS attribute that carries an index, a description and a MinRBA string. Every setter
 * stores its value in a private backing field. Most setters check the text first, and a null value
 * skips all checks and simply clears the setting. The checks take four forms: digits only, digits
 * plus an exact match against a few single-character choices, digits plus a numeric range, or no
 * check at all for free-text settings. The constructor passes the caller's version string,
 * together with the fixed value 7, to DeviceConfiguration.
 */
using System;

namespace RaldaRio.Configuration
{
	/// <summary>
	/// Each setting is kept as a string, not a number, so the text a caller assigns is the text
	/// read back, including leading zeros.
	/// </summary>
	public class DFS_MainFlow : DeviceConfiguration
	{
		/// <summary>
		/// Backing fields, one for each property below. As reference-type fields they start as
		/// null, so a setting that is never assigned reads back as null.
		/// </summary>
		private string _main_0001;
		private string _main_0002;
		private string _main_0003;
		private string _main_0004;
		private string _main_0005;
		private string _main_0006;
		private string _main_0007;
		private string _main_0008;
		private string _main_0009;
		private string _main_0010;
		private string _main_0011;
		private string _main_0012;
		private string _main_0013;
		private string _main_0014;
		private string _main_0015;
		private string _main_0019;
		private string _main_0021;
		private string _main_0022;
		private string _main_0023;
		private string _main_0024;
		private string _main_0025;
		private string _main_0026;
		private string _main_0027;
		private string _main_0028;
		private string _main_0029;
		private string _main_0030;
		private string _main_0031;
		private string _main_0032;
		private string _main_0033;
		private string _main_0034;
		private string _main_0035;
		private string _main_0036;
		private string _main_0037;
		private string _main_0038;
		private string _main_0039;
		private string _main_0040;
		private string _main_0041;
		private string _main_0042;
		private string _main_0043;
		private string _main_0044;
		private string _main_0045;
		private string _main_0046;
		private string _main_0047;
		private string _main_0048;
		private string _main_0049;
		private string _main_0050;
		private string _main_0051;
		private string _main_0052;
		private string _main_0053;
		private string _main_0054;
		private string _main_0055;
		private string _main_0057;

		/// <summary>
		/// The fixed 7 and the caller's rbaVersion go straight to DeviceConfiguration. Nothing else
		/// is set up here, so every setting starts as null until a caller assigns it.
		/// </summary>
		public DFS_MainFlow(string rbaVersion) : base(7, rbaVersion) { }

		/// <summary>
		/// A digits-only setting. The getter returns the stored text unchanged. The setter
		/// validates before it assigns, so a rejected value throws ArgumentException, names this
		/// property as the parameter, and leaves the previous value in place.
		/// </summary>
		[DFS(Index = 1, Description = "Duration to Display Results", MinRBA = "22.02")]
		internal string Main_0001 {
			get { return _main_0001; }
			set {
				// Null skips validation and is stored, which is the way to clear a setting back to
				// unassigned.
				if (value != null) {
					// Only the characters are checked. No length or numeric range is enforced, so
					// "0", "15" and "0900" are all accepted here.
					if (!IsAllDigits(value)) {
						throw new ArgumentException("Must contain only digits.", "Main_0001");
					}
				}
				_main_0001 = value;
			}
		}

		/// <summary>
		/// Same digits-only rule as Main_0001. No upper bound is checked against Main_0003 or any
		/// other property.
		/// </summary>
		[DFS(Index = 2, Description = "Default Language", MinRBA = "22.02")]
		internal string Main_0002 {
			get { return _main_0002; }
			set {
				if (value != null) {
					if (!IsAllDigits(value)) {
						throw new ArgumentException("Must contain only digits.", "Main_0002");
					}
				}
				_main_0002 = value;
			}
		}

		[DFS(Index = 3, Description = "Number of Supported Languages", MinRBA = "22.02")]
		internal string Main_0003 {
			get { return _main_0003; }
			set {
				if (value != null) {
					if (!IsAllDigits(value)) {
						throw new ArgumentException("Must contain only digits.", "Main_0003");
					}
				}
				_main_0003 = value;
			}
		}

		/// <summary>
		/// A two-state setting. The setter first requires digits, then requires an exact match with
		/// "0" or "1".
		/// </summary>
		[DFS(Index = 4, Description = "Combine Language and Swipe Screens", MinRBA = "22.02")]
		internal string Main_0004 {
			get { return _main_0004; }
			set {
				if (value != null) {
					if (!IsAllDigits(value)) {
						throw new ArgumentException("Must contain only digits.", "Main_0004");
					}
					// Equals compares the whole string exactly, so "01" passes the digit check but
					// fails here. A value like "x" never reaches this line, because the digit
					// check rejects it first with a different message.
					if (!value.Equals("0") && !value.Equals("1")) {
						throw new ArgumentException("Value must be 0 or 1.", "Main_0004");
					}
				}
				_main_0004 = value;
			}
		}

		/// <summary>
		/// Same two-step, 0-or-1 check as Main_0004.
		/// </summary>
		[DFS(Index = 5, Description = "Customer Action", MinRBA = "22.02")]
		internal string Main_0005 {
			get { return _main_0005; }
			set {
				if (value != null) {
					if (!IsAllDigits(value)) {
						throw new ArgumentException("Must contain only digits.", "Main_0005");
					}
					if (!value.Equals("0") && !value.Equals("1")) {
						throw new ArgumentException("Value must be 0 or 1.", "Main_0005");
					}
				}
				_main_0005 = value;
			}
		}

		/// <summary>
		/// A three-choice setting. After the digit check, only "0", "1" or "2" is accepted, so "3"
		/// or "00" throws ArgumentException.
		/// </summary>
		[DFS(Index = 6, Description = "On Incorrect Total", MinRBA = "22.02")]
		internal string Main_0006 {
			get { return _main_0006; }
			set {
				if (value != null) {
					if (!IsAllDigits(value)) {
						throw new ArgumentException("Must contain only digits.", "Main_0006");
					}
					// The three comparisons are joined with AND, so the exception fires only when
					// the value matches none of them.
					if (!value.Equals("0") && !value.Equals("1") && !value.Equals("2")) {
						throw new ArgumentException("Value must be 0, 1 or 2.", "Main_0006");
					}
				}
				_main_0006 = value;
			}
		}

		/// <summary>
		/// Two-state setting. The rule is the same as Main_0004, and only the message text differs.
		/// </summary>
		[DFS(Index = 7, Description = "Clear Line Item Display on Reset", MinRBA = "22.02")]
		internal string Main_0007 {
			get { return _main_0007; }
			set {
				if (value != null) {
					if (!IsAllDigits(value)) {
						throw new ArgumentException("Must contain only digits.", "Main_0007");
					}
					if (!value.Equals("0") && !value.Equals("1")) {
						throw new ArgumentException("Value must be 0, or 1.", "Main_0007");
					}
				}
				_main_0007 = value;
			}
		}

		/// <summary>
		/// Digits-only setting with no range check, like Main_0001.
		/// </summary>
		[DFS(Index = 8, Description = "Show Payment Type Timer", MinRBA = "22.02")]
		internal string Main_0008 {
			get { return _main_0008; }
			set {
				if (value != null) {
					if (!IsAllDigits(value)) {
						throw new ArgumentException("Must contain only digits.", "Main_0008");
					}
				}
				_main_0008 = value;
			}
		}

		/// <summary>
		/// Three-choice setting, with "0", "1" or "2" accepted as in Main_0006.
		/// </summary>
		[DFS(Index = 9, Description = "Send Reset Reply Message", MinRBA = "22.02")]
		internal string Main_0009 {
			get { return _main_0009; }
			set {
				if (value != null) {
					if (!IsAllDigits(value)) {
						throw new ArgumentException("Must contain only digits.", "Main_0009");
					}
					if (!value.Equals("0") && !value.Equals("1") && !value.Equals("2")) {
						throw new ArgumentException("Value must be 0, 1 or 2.", "Main_0009");
					}
				}
				_main_0009 = value;
			}
		}

		/// <summary>
		/// Two-state setting, with "0" or "1" accepted.
		/// </summary>
		[DFS(Index = 10, Description = "When Online Message Is Received", MinRBA = "22.02")]
		internal string Main_0010 {
			get { return _main_0010; }
			set {
				if (value != null) {
					if (!IsAllDigits(value)) {
						throw new ArgumentException("Must contain only digits.", "Main_0010");
					}
					if (!value.Equals("0") && !value.Equals("1")) {
						throw new ArgumentException("Value must be 0, or 1.", "Main_0010");
					}
				}
				_main_0010 = value;
			}
		}

		/// <summary>
		/// Free-text setting. The setter stores any string, including null, empty or non-digit
		/// text, without checks.
		/// </summary>
		[DFS(Index = 11, Description = "Custom Application Name for Splash Screen", MinRBA = "22.02")]
		internal string Main_0011 {
			get { return _main_0011; }
			set { _main_0011 = value; }
		}

		/// <summary>
		/// Free text, stored without validation like Main_0011.
		/// </summary>
		[DFS(Index = 12, Description = "Custom Application Version Number for Splash Screen", MinRBA = "22.02")]
		internal string Main_0012 {
			get { return _main_0012; }
			set { _main_0012 = value; }
		}

		/// <summary>
		/// Free text, stored without validation.
		/// </summary>
		[DFS(Index = 13, Description = "Custom Part Number for Splash Screen", MinRBA = "22.02")]
		internal string Main_0013 {
			get { return _main_0013; }
			set { _main_0013 = value; }
		}

		/// <summary>
		/// Digits-only setting. No volume range is checked here, unlike Main_0052, which also
		/// checks its number.
		/// </summary>
		[DFS(Index = 14, Description = "Beep Volume", MinRBA = "22.02")]
		internal string Main_0014 {
			get { return _main_0014; }
			set {
				if (value != null) {
					if (!IsAllDigits(value)) {
						throw new ArgumentException("Must contain only digits.", "Main_0014");
					}
				}
				_main_0014 = value;
			}
		}

		/// <summary>
		/// Two-state setting, with "0" or "1" accepted.
		/// </summary>
		[DFS(Index = 15, Description = "On-Demand Mode", MinRBA = "22.02")]
		internal string Main_0015 {
			get { return _main_0015; }
			set {
				if (value != null) {
					if (!IsAllDigits(value)) {
						throw new ArgumentException("Must contain only digits.", "Main_0015");
					}
					if (!value.Equals("0") && !value.Equals("1")) {
						throw new ArgumentException("Value must be 0, or 1.", "Main_0015");
					}
				}
				_main_0015 = value;
			}
		}

		/// <summary>
		/// Four-choice setting. After the digit check, only "0" to "3" pass, so "4" is rejected
		/// with the range message.
		/// </summary>
		[DFS(Index = 19, Description = "Button Behavior on T&C Forms", MinRBA = "22.02")]
		internal string Main_0019 {
			get { return _main_0019; }
			set {
				if (value != null) {
					if (!IsAllDigits(value)) {
						throw new ArgumentException("Must contain only digits.", "Main_0019");
					}
					if (!value.Equals("0") && !value.Equals("1") && !value.Equals("2") && !value.Equals("3")) {
						throw new ArgumentException("Value must be 0, 1, 2 or 3.", "Main_0019");
					}
				}
				_main_0019 = value;
			}
		}

		/// <summary>
		/// Two-state setting, with "0" or "1" accepted.
		/// </summary>
		[DFS(Index = 21, Description = "Directional Button Behavior on T&C Forms", MinRBA = "22.02")]
		internal string Main_0021 {
			get { return _main_0021; }
			set {
				if (value != null) {
					if (!IsAllDigits(value)) {
						throw new ArgumentException("Must contain only digits.", "Main_0021");
					}
					if (!value.Equals("0") && !value.Equals("1")) {
						throw new ArgumentException("Value must be 0 or 1.", "Main_0021");
					}
				}
				_main_0021 = value;
			}
		}

		/// <summary>
		/// Digits-only setting, with no length or range limit.
		/// </summary>
		[DFS(Index = 22, Description = "Display Approved Declined Message Timer", MinRBA = "22.02")]
		internal string Main_0022 {
			get { return _main_0022; }
			set {
				if (value != null) {
					if (!IsAllDigits(value)) {
						throw new ArgumentException("Must contain only digits.", "Main_0022");
					}
				}
				_main_0022 = value;
			}
		}

		/// <summary>
		/// Three-choice setting, with "0", "1" or "2" accepted.
		/// </summary>
		[DFS(Index = 23, Description = "After Display Approved/Declined Message Timeout", MinRBA = "22.02")]
		internal string Main_0023 {
			get { return _main_0023; }
			set {
				if (value != null) {
					if (!IsAllDigits(value)) {
						throw new ArgumentException("Must contain only digits.", "Main_0023");
					}
					if (!value.Equals("0") && !value.Equals("1") && !value.Equals("2")) {
						throw new ArgumentException("Value must be 0, 1 or 2.", "Main_0023");
					}
				}
				_main_0023 = value;
			}
		}

		/// <summary>
		/// Two-state setting, with "0" or "1" accepted.
		/// </summary>
		[DFS(Index = 24, Description = "Wait for 50. Message Before Sending Auth Request", MinRBA = "22.02")]
		internal string Main_0024 {
			get { return _main_0024; }
			set {
				if (value != null) {
					if (!IsAllDigits(value)) {
						throw new ArgumentException("Must contain only digits.", "Main_0024");
					}
					if (!value.Equals("0") && !value.Equals("1")) {
						throw new ArgumentException("Value must be 0, or 1.", "Main_0024");
					}
				}
				_main_0024 = value;
			}
		}

		/// <summary>
		/// Digits-only setting. Any count of digits is accepted.
		/// </summary>
		[DFS(Index = 25, Description = "Lines in Scrolling Receipt Buffer", MinRBA = "22.02")]
		internal string Main_0025 {
			get { return _main_0025; }
			set {
				if (value != null) {
					if (!IsAllDigits(value)) {
						throw new ArgumentException("Must contain only digits.", "Main_0025");
					}
				}
				_main_0025 = value;
			}
		}

		/// <summary>
		/// Digits-only setting. The setter does not compare it with Main_0027, so a minimum larger
		/// than the maximum is stored without complaint.
		/// </summary>
		[DFS(Index = 26, Description = "Min. Number Number Digits for Manual Entered Card", MinRBA = "22.02")]
		internal string Main_0026 {
			get { return _main_0026; }
			set {
				if (value != null) {
					if (!IsAllDigits(value)) {
						throw new ArgumentException("Must contain only digits.", "Main_0026");
					}
				}
				_main_0026 = value;
			}
		}

		/// <summary>
		/// Digits-only setting, checked on its own like Main_0026.
		/// </summary>
		[DFS(Index = 27, Description = "Max. Number Number Digits for Manual Entered Card", MinRBA = "22.02")]
		internal string Main_0027 {
			get { return _main_0027; }
			set {
				if (value != null) {
					if (!IsAllDigits(value)) {
						throw new ArgumentException("Must contain only digits.", "Main_0027");
					}
				}
				_main_0027 = value;
			}
		}

		/// <summary>
		/// Two-state setting, with "0" or "1" accepted.
		/// </summary>
		[DFS(Index = 28, Description = "Allow On-Demand Function to Cancel Running On-Demand Function", MinRBA = "22.02")]
		internal string Main_0028 {
			get { return _main_0028; }
			set {
				if (value != null) {
					if (!IsAllDigits(value)) {
						throw new ArgumentException("Must contain only digits.", "Main_0028");
					}
					if (!value.Equals("0") && !value.Equals("1")) {
						throw new ArgumentException("Value must be 0, or 1.", "Main_0028");
					}
				}
				_main_0028 = value;
			}
		}

		/// <summary>
		/// Five-choice setting. After the digit check, only single characters "0" to "4" pass.
		/// </summary>
		[DFS(Index = 29, Description = "Dislay Enter Card Button on Swipe Screen", MinRBA = "22.02")]
		internal string Main_0029 {
			get { return _main_0029; }
			set {
				if (value != null) {
					if (!IsAllDigits(value)) {
						throw new ArgumentException("Must contain only digits.", "Main_0029");
					}
					// Five chained inequality tests. A value such as "5" or "10" fails all of them
					// and throws.
					if (!value.Equals("0") && !value.Equals("1") && !value.Equals("2") && !value.Equals("3") && !value.Equals("4")) {
						throw new ArgumentException("Value must be 0, 1, 2, 3 or 4.", "Main_0029");
					}
				}
				_main_0029 = value;
			}
		}

		/// <summary>
		/// Two-state setting, with "0" or "1" accepted.
		/// </summary>
		[DFS(Index = 30, Description = "When CVV and/or Expiration Date Not Entered on Manual Card Entry", MinRBA = "22.02")]
		internal string Main_0030 {
			get { return _main_0030; }
			set {
				if (value != null) {
					if (!IsAllDigits(value)) {
						throw new ArgumentException("Must contain only digits.", "Main_0030");
					}
					if (!value.Equals("0") && !value.Equals("1")) {
						throw new ArgumentException("Value must be 0 or 1.", "Main_0030");
					}
				}
				_main_0030 = value;
			}
		}

		/// <summary>
		/// Two-state setting, with "0" or "1" accepted.
		/// </summary>
		[DFS(Index = 31, Description = "Backlight Flag", MinRBA = "22.02")]
		internal string Main_0031 {
			get { return _main_0031; }
			set {
				if (value != null) {
					if (!IsAllDigits(value)) {
						throw new ArgumentException("Must contain only digits.", "Main_0031");
					}
					if (!value.Equals("0") && !value.Equals("1")) {
						throw new ArgumentException("Value must be 0 or 1.", "Main_0031");
					}
				}
				_main_0031 = value;
			}
		}

		/// <summary>
		/// Free-text setting, stored without validation, so any characters are allowed.
		/// </summary>
		[DFS(Index = 32, Description = "Bluetooth Unpairing String", MinRBA = "22.02")]
		internal string Main_0032 {
			get { return _main_0032; }
			set { _main_0032 = value; }
		}

		/// <summary>
		/// Three-choice setting, with "0", "1" or "2" accepted.
		/// </summary>
		[DFS(Index = 33, Description = "Bluetooth Pair Method", MinRBA = "22.02")]
		internal string Main_0033 {
			get { return _main_0033; }
			set {
				if (value != null) {
					if (!IsAllDigits(value)) {
						throw new ArgumentException("Must contain only digits.", "Main_0033");
					}
					if (!value.Equals("0") && !value.Equals("1") && !value.Equals("2")) {
						throw new ArgumentException("Value must be 0, 1 or 2.", "Main_0033");
					}
				}
				_main_0033 = value;
			}
		}

		/// <summary>
		/// Digits-only setting, with no upper bound checked.
		/// </summary>
		[DFS(Index = 34, Description = "Inactivity Timeout for Portable Devices", MinRBA = "22.02")]
		internal string Main_0034 {
			get { return _main_0034; }
			set {
				if (value != null) {
					if (!IsAllDigits(value)) {
						throw new ArgumentException("Must contain only digits.", "Main_0034");
					}
				}
				_main_0034 = value;
			}
		}

		/// <summary>
		/// Digits-only setting, with no upper bound checked.
		/// </summary>
		[DFS(Index = 35, Description = "Automatic Power Down for Portable Devices", MinRBA = "22.02")]
		internal string Main_0035 {
			get { return _main_0035; }
			set {
				if (value != null) {
					if (!IsAllDigits(value)) {
						throw new ArgumentException("Must contain only digits.", "Main_0035");
					}
				}
				_main_0035 = value;
			}
		}

		/// <summary>
		/// Digits-only setting. No intensity range is enforced in this setter.
		/// </summary>
		[DFS(Index = 36, Description = "Display Backlight Intensity", MinRBA = "22.02")]
		internal string Main_0036 {
			get { return _main_0036; }
			set {
				if (value != null) {
					if (!IsAllDigits(value)) {
						throw new ArgumentException("Must contain only digits.", "Main_0036");
					}
				}
				_main_0036 = value;
			}
		}

		/// <summary>
		/// The next seven properties, Main_0037 to Main_0043, share the same digits-only rule and
		/// differ only in index, description and field.
		/// </summary>
		[DFS(Index = 37, Description = "Duration to Display Result of 20. Command", MinRBA = "22.02")]
		internal string Main_0037 {
			get { return _main_0037; }
			set {
				if (value != null) {
					if (!IsAllDigits(value)) {
						throw new ArgumentException("Must contain only digits.", "Main_0037");
					}
				}
				_main_0037 = value;
			}
		}

		/// <summary>
		/// Digits-only setting, like Main_0037.
		/// </summary>
		[DFS(Index = 38, Description = "Duration to Display Result of 21. Command", MinRBA = "22.02")]
		internal string Main_0038 {
			get { return _main_0038; }
			set {
				if (value != null) {
					if (!IsAllDigits(value)) {
						throw new ArgumentException("Must contain only digits.", "Main_0038");
					}
				}
				_main_0038 = value;
			}
		}

		/// <summary>
		/// Digits-only setting, like Main_0037.
		/// </summary>
		[DFS(Index = 39, Description = "Duration to Display Result of 23. Command", MinRBA = "22.02")]
		internal string Main_0039 {
			get { return _main_0039; }
			set {
				if (value != null) {
					if (!IsAllDigits(value)) {
						throw new ArgumentException("Must contain only digits.", "Main_0039");
					}
				}
				_main_0039 = value;
			}
		}

		/// <summary>
		/// Digits-only setting, like Main_0037.
		/// </summary>
		[DFS(Index = 40, Description = "Duration to Display Result of 24. Command", MinRBA = "22.02")]
		internal string Main_0040 {
			get { return _main_0040; }
			set {
				if (value != null) {
					if (!IsAllDigits(value)) {
						throw new ArgumentException("Must contain only digits.", "Main_0040");
					}
				}
				_main_0040 = value;
			}
		}

		/// <summary>
		/// Digits-only setting, like Main_0037.
		/// </summary>
		[DFS(Index = 41, Description = "Duration to Display Result of 25. Command", MinRBA = "22.02")]
		internal string Main_0041 {
			get { return _main_0041; }
			set {
				if (value != null) {
					if (!IsAllDigits(value)) {
						throw new ArgumentException("Must contain only digits.", "Main_0041");
					}
				}
				_main_0041 = value;
			}
		}

		/// <summary>
		/// Digits-only setting, like Main_0037.
		/// </summary>
		[DFS(Index = 42, Description = "Duration to Display Result of 27. Command", MinRBA = "22.02")]
		internal string Main_0042 {
			get { return _main_0042; }
			set {
				if (value != null) {
					if (!IsAllDigits(value)) {
						throw new ArgumentException("Must contain only digits.", "Main_0042");
					}
				}
				_main_0042 = value;
			}
		}

		/// <summary>
		/// Digits-only setting, and the last of that group of seven.
		/// </summary>
		[DFS(Index = 43, Description = "Duration to Display Result of 31. Command", MinRBA = "22.02")]
		internal string Main_0043 {
			get { return _main_0043; }
			set {
				if (value != null) {
					if (!IsAllDigits(value)) {
						throw new ArgumentException("Must contain only digits.", "Main_0043");
					}
				}
				_main_0043 = value;
			}
		}

		/// <summary>
		/// Three-choice setting. Only "0", "1" or "2" is accepted, so a longer numeric code would
		/// be rejected by the exact-match step.
		/// </summary>
		[DFS(Index = 44, Description = "Terminal Country", MinRBA = "22.02")]
		internal string Main_0044 {
			get { return _main_0044; }
			set {
				if (value != null) {
					if (!IsAllDigits(value)) {
						throw new ArgumentException("Must contain only digits.", "Main_0044");
					}
					if (!value.Equals("0") && !value.Equals("1") && !value.Equals("2")) {
						throw new ArgumentException("Value must be 0, 1 or 2.", "Main_0044");
					}
				}
				_main_0044 = value;
			}
		}

		/// <summary>
		/// Two-state setting, with "0" or "1" accepted.
		/// </summary>
		[DFS(Index = 45, Description = "Automatic Reboot After 24 Hours Uptime", MinRBA = "22.02")]
		internal string Main_0045 {
			get { return _main_0045; }
			set {
				if (value != null) {
					if (!IsAllDigits(value)) {
						throw new ArgumentException("Must contain only digits.", "Main_0045");
					}
					if (!value.Equals("0") && !value.Equals("1")) {
						throw new ArgumentException("Value must be 0 or 1.", "Main_0045");
					}
				}
				_main_0045 = value;
			}
		}

		/// <summary>
		/// The setter checks only that the text is digits. Neither length nor hour and minute
		/// ranges are tested, so "0230" and "9999" are both stored.
		/// </summary>
		[DFS(Index = 46, Description = "Daily Reboot Time (24 hour format) - HHMM", MinRBA = "22.02")]
		internal string Main_0046 {
			get { return _main_0046; }
			set {
				// Null still clears the setting, as in the other setters.
				if (value != null) {
					if (!IsAllDigits(value)) {
						throw new ArgumentException("Must contain only digits.", "Main_0046");
					}
				}
				_main_0046 = value;
			}
		}

		/// <summary>
		/// Three-choice setting, with "0", "1" or "2" accepted.
		/// </summary>
		[DFS(Index = 47, Description = "Card Status Message 09. Sent", MinRBA = "22.02")]
		internal string Main_0047 {
			get { return _main_0047; }
			set {
				if (value != null) {
					if (!IsAllDigits(value)) {
						throw new ArgumentException("Must contain only digits.", "Main_0047");
					}
					if (!value.Equals("0") && !value.Equals("1") && !value.Equals("2")) {
						throw new ArgumentException("Value must be 0, 1 or 2.", "Main_0047");
					}
				}
				_main_0047 = value;
			}
		}

		/// <summary>
		/// Two-state setting, with "0" or "1" accepted.
		/// </summary>
		[DFS(Index = 48, Description = "Tokenization Config", MinRBA = "22.02")]
		internal string Main_0048 {
			get { return _main_0048; }
			set {
				if (value != null) {
					if (!IsAllDigits(value)) {
						throw new ArgumentException("Must contain only digits.", "Main_0048");
					}
					if (!value.Equals("0") && !value.Equals("1")) {
						throw new ArgumentException("Value must be 0 or 1.", "Main_0048");
					}
				}
				_main_0048 = value;
			}
		}

		/// <summary>
		/// Five-choice setting, with "0" to "4" accepted as in Main_0029.
		/// </summary>
		[DFS(Index = 49, Description = "Display 'Enter Card' Button Ater Max. Bad Swipes", MinRBA = "22.02")]
		internal string Main_0049 {
			get { return _main_0049; }
			set {
				if (value != null) {
					if (!IsAllDigits(value)) {
						throw new ArgumentException("Must contain only digits.", "Main_0049");
					}
					if (!value.Equals("0") && !value.Equals("1") && !value.Equals("2") && !value.Equals("3") && !value.Equals("4")) {
						throw new ArgumentException("Value must be 0, 1, 2, 3 or 4.", "Main_0049");
					}
				}
				_main_0049 = value;
			}
		}

		/// <summary>
		/// Two-state setting, with "0" or "1" accepted.
		/// </summary>
		[DFS(Index = 50, Description = "09. Message for Max. Bad Swipe", MinRBA = "22.02")]
		internal string Main_0050 {
			get { return _main_0050; }
			set {
				if (value != null) {
					if (!IsAllDigits(value)) {
						throw new ArgumentException("Must contain only digits.", "Main_0050");
					}
					if (!value.Equals("0") && !value.Equals("1")) {
						throw new ArgumentException("Value must be 0 or 1.", "Main_0050");
					}
				}
				_main_0050 = value;
			}
		}

		/// <summary>
		/// Two-state setting, with "0" or "1" accepted.
		/// </summary>
		[DFS(Index = 51, Description = "07./08. Messages Display iUP-iUC-iUR Serial Number", MinRBA = "22.02")]
		internal string Main_0051 {
			get { return _main_0051; }
			set {
				if (value != null) {
					if (!IsAllDigits(value)) {
						throw new ArgumentException("Must contain only digits.", "Main_0051");
					}
					if (!value.Equals("0") && !value.Equals("1")) {
						throw new ArgumentException("Value must be 0 or 1.", "Main_0051");
					}
				}
				_main_0051 = value;
			}
		}

		/// <summary>
		/// The only setting in this class checked by numeric range rather than by a list of exact
		/// strings.
		/// </summary>
		[DFS(Index = 52, Description = "Media Volume", MinRBA = "22.02")]
		internal string Main_0052 {
			get { return _main_0052; }
			set {
				if (value != null) {
					if (!IsAllDigits(value)) {
						throw new ArgumentException("Must contain only digits.", "Main_0052");
					}
					// The digit check has already passed, so the text is parsed as a number. For
					// example, "300" gives 300, which is above 255 and throws. "255" is accepted,
					// and "007" parses to 7 and passes.
					int x = int.Parse(value);
					if (x < 0 || x > 255) {
						throw new ArgumentException("Value must be between 0 and 255.", "Main_0052");
					}
				}
				// The original text is stored, not the parsed number, so "007" reads back as
				// "007".
				_main_0052 = value;
			}
		}

		/// <summary>
		/// Three-choice setting, with "0", "1" or "2" accepted.
		/// </summary>
		[DFS(Index = 53, Description = "Action Taken by Pressing 'F' Button 4 Times at Offline Screen", MinRBA = "22.02")]
		internal string Main_0053 {
			get { return _main_0053; }
			set {
				if (value != null) {
					if (!IsAllDigits(value)) {
						throw new ArgumentException("Must contain only digits.", "Main_0053");
					}
					if (!value.Equals("0") && !value.Equals("1") && !value.Equals("2")) {
						throw new ArgumentException("Value must be 0, 1 or 2.", "Main_0053");
					}
				}
				_main_0053 = value;
			}
		}

		/// <summary>
		/// Its MinRBA attribute value differs from the earlier properties, but the setter applies
		/// the same digits-only rule with no range limit.
		/// </summary>
		[DFS(Index = 54, Description = "Backlight timeout in seconds", MinRBA = "23.0C")]
		internal string Main_0054 {
			get { return _main_0054; }
			set {
				if (value != null) {
					if (!IsAllDigits(value)) {
						throw new ArgumentException("Must contain only digits.", "Main_0054");
					}
				}
				_main_0054 = value;
			}
		}

		/// <summary>
		/// Two-state setting, with "0" or "1" accepted. Its MinRBA value matches Main_0054.
		/// </summary>
		[DFS(Index = 55, Description = "Cancel Button For iUC285 COD/CCOD form", MinRBA = "23.0C")]
		internal string Main_0055 {
			get { return _main_0055; }
			set {
				if (value != null) {
					if (!IsAllDigits(value)) {
						throw new ArgumentException("Must contain only digits.", "Main_0055");
					}
					if (!value.Equals("0") && !value.Equals("1")) {
						throw new ArgumentException("Value must be 0 or 1.", "Main_0055");
					}
				}
				_main_0055 = value;
			}
		}

		/// <summary>
		/// Two-state setting with its own MinRBA value. Like every validated setter here, it checks
		/// digits before the exact "0" or "1" match and assigns only after both pass.
		/// </summary>
		[DFS(Index = 57, Description = "Contactless LED Chase Feature", MinRBA = "23.0G")]
		internal string Main_0057 {
			get { return _main_0057; }
			set {
				if (value != null) {
					if (!IsAllDigits(value)) {
						throw new ArgumentException("Must contain only digits.", "Main_0057");
					}
					if (!value.Equals("0") && !value.Equals("1")) {
						throw new ArgumentException("Value must be 0 or 1.", "Main_0057");
					}
				}
				_main_0057 = value;
			}
		}
	}
}
