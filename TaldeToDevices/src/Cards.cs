/*
 * Stores sixteen string settings on a DeviceConfiguration and registers each one with the base
 * class, so it can be reached by an index string as well as through its C# property. The
 * constructor adds one Property entry per setting, pairing an index from "1" to "16" with a name,
 * a getter and a setter taken from that property. Every setting is a plain string slot with no
 * validation: whatever is assigned, null included, is kept and returned unchanged. Values start
 * null and change only through the setters, whether called directly or through the registered
 * Setter delegates.
 */
namespace TaldeTo.Devices
{
	/// <summary>
	/// Null is the starting value of every slot and can be assigned back, so code reading a slot
	/// must allow for null.
	/// </summary>
	public class Cards : DeviceConfiguration
	{
		/// <summary>
		/// One backing field per property below. The explicit null initializers match the default
		/// for string fields, so a new object reports null for every setting.
		/// </summary>
		private string _debit = null;
		private string _credit = null;
		private string _ebtCash = null;
		private string _ebtFoodstamps = null;
		private string _storeCharge = null;
		private string _loyalty = null;
		private string _payPal = null;
		private string _gift = null;
		private string _cardConfig_I = null;
		private string _cardConfig_J = null;
		private string _cardConfig_K = null;
		private string _cardConfig_L = null;
		private string _cardConfig_M = null;
		private string _cardConfig_N = null;
		private string _cardConfig_O = null;
		private string _cardConfig_P = null;


		/// <summary>
		/// The base constructor receives the fixed string "11", while CompatibilityFlags passes
		/// "13". Each subclass gives the base its own value and uses the same Properties list.
		/// </summary>
		public Cards() : base("11")
		{
			// Name and Getter come from lambdas, so the compiler checks those references. The
			// Setter looks the property up by a literal string through reflection. If a property
			// is renamed and the string is not updated, GetProperty returns null and reading
			// SetMethod throws NullReferenceException during construction.
			Properties.Add(new Property
							   {
								   Index = "1",
								   Name = PropertyName(() => Debit),
								   Getter = BuildGetter(() => Debit),
								   Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("Debit").SetMethod)
							   });
			Properties.Add(new Property
							   {
								   Index = "2",
								   Name = PropertyName(() => Credit),
								   Getter = BuildGetter(() => Credit),
								   Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("Credit").SetMethod)
							   });
			Properties.Add(new Property
							   {
								   Index = "3",
								   Name = PropertyName(() => EBTCash),
								   Getter = BuildGetter(() => EBTCash),
								   Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("EBTCash").SetMethod)
							   });
			Properties.Add(new Property
							   {
								   Index = "4",
								   Name = PropertyName(() => EBTFoodstamps),
								   Getter = BuildGetter(() => EBTFoodstamps),
								   Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("EBTFoodstamps").SetMethod)
							   });
			Properties.Add(new Property
							   {
								   Index = "5",
								   Name = PropertyName(() => StoreCharge),
								   Getter = BuildGetter(() => StoreCharge),
								   Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("StoreCharge").SetMethod)
							   });
			Properties.Add(new Property
							   {
								   Index = "6",
								   Name = PropertyName(() => Loyalty),
								   Getter = BuildGetter(() => Loyalty),
								   Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("Loyalty").SetMethod)
							   });
			Properties.Add(new Property
							   {
								   Index = "7",
								   Name = PropertyName(() => PayPal),
								   Getter = BuildGetter(() => PayPal),
								   Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("PayPal").SetMethod)
							   });
			// Gift takes Index "8". The eight named card kinds fill indices 1 through 8 in the
			// same order as their backing fields.
			Properties.Add(new Property
							   {
								   Index = "8",
								   Name = PropertyName(() => Gift),
								   Getter = BuildGetter(() => Gift),
								   Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("Gift").SetMethod)
							   });
			// The lettered slots continue the numbering, and each letter's place in the alphabet
			// equals its Index: I, the ninth letter, gets "9", J gets "10", and so on up to P with
			// "16".
			Properties.Add(new Property
							   {
								   Index = "9",
								   Name = PropertyName(() => CardConfig_I),
								   Getter = BuildGetter(() => CardConfig_I),
								   Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("CardConfig_I").SetMethod)
							   });
			Properties.Add(new Property
							   {
								   Index = "10",
								   Name = PropertyName(() => CardConfig_J),
								   Getter = BuildGetter(() => CardConfig_J),
								   Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("CardConfig_J").SetMethod)
							   });
			Properties.Add(new Property
							   {
								   Index = "11",
								   Name = PropertyName(() => CardConfig_K),
								   Getter = BuildGetter(() => CardConfig_K),
								   Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("CardConfig_K").SetMethod)
							   });
			Properties.Add(new Property
							   {
								   Index = "12",
								   Name = PropertyName(() => CardConfig_L),
								   Getter = BuildGetter(() => CardConfig_L),
								   Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("CardConfig_L").SetMethod)
							   });
			Properties.Add(new Property
							   {
								   Index = "13",
								   Name = PropertyName(() => CardConfig_M),
								   Getter = BuildGetter(() => CardConfig_M),
								   Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("CardConfig_M").SetMethod)
							   });
			Properties.Add(new Property
							   {
								   Index = "14",
								   Name = PropertyName(() => CardConfig_N),
								   Getter = BuildGetter(() => CardConfig_N),
								   Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("CardConfig_N").SetMethod)
							   });
			Properties.Add(new Property
							   {
								   Index = "15",
								   Name = PropertyName(() => CardConfig_O),
								   Getter = BuildGetter(() => CardConfig_O),
								   Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("CardConfig_O").SetMethod)
							   });
			// This is the last registration. The constructor has added sixteen entries in
			// ascending Index order with no gaps, unlike CompatibilityFlags, which skips some
			// indices.
			Properties.Add(new Property
							   {
								   Index = "16",
								   Name = PropertyName(() => CardConfig_P),
								   Getter = BuildGetter(() => CardConfig_P),
								   Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("CardConfig_P").SetMethod)
							   });
		}


		/// <summary>
		/// Enable / Disable
		/// </summary>
		public string Debit
		{
			get
			{
				return _debit;
			}

			// Assigns without checking, so any string, including an empty one or null, is
			// accepted. Every setter in this class works this way, unlike the checked setters of
			// CompatibilityFlags.
			set
			{
				_debit = value;
			}
		}

		/// <summary>
		/// Enable / Disable
		/// </summary>
		public string Credit
		{
			get
			{
				return _credit;
			}

			set
			{
				_credit = value;
			}
		}

		/// <summary>
		/// Enable / Disable
		/// </summary>
		public string EBTCash
		{
			get
			{
				return _ebtCash;
			}

			set
			{
				_ebtCash = value;
			}
		}

		/// <summary>
		/// Enable / Disable
		/// </summary>
		public string EBTFoodstamps
		{
			get
			{
				return _ebtFoodstamps;
			}

			set
			{
				_ebtFoodstamps = value;
			}
		}

		/// <summary>
		/// Enable / Disable
		/// </summary>
		public string StoreCharge
		{
			get
			{
				return _storeCharge;
			}

			set
			{
				_storeCharge = value;
			}
		}

		/// <summary>
		/// Enable / Disable
		/// </summary>
		public string Loyalty
		{
			get
			{
				return _loyalty;
			}

			set
			{
				_loyalty = value;
			}
		}

		/// <summary>
		/// Enable / Disable
		/// </summary>
		public string PayPal
		{
			get
			{
				return _payPal;
			}

			set
			{
				_payPal = value;
			}
		}

		/// <summary>
		/// Enable / Disable
		/// </summary>
		public string Gift
		{
			get
			{
				return _gift;
			}

			set
			{
				_gift = value;
			}
		}

		/// <summary>
		/// Enable / Disable<br />
		/// Configure Card I
		/// </summary>
		public string CardConfig_I
		{
			// The lettered properties behave like the named ones: the getter returns the last
			// assigned value, or null if nothing has been set.
			get
			{
				return _cardConfig_I;
			}

			set
			{
				_cardConfig_I = value;
			}
		}

		/// <summary>
		/// Enable / Disable<br />
		/// Configure Card J
		/// </summary>
		public string CardConfig_J
		{
			get
			{
				return _cardConfig_J;
			}

			set
			{
				_cardConfig_J = value;
			}
		}

		/// <summary>
		/// Enable / Disable<br />
		/// Configure Card K
		/// </summary>
		public string CardConfig_K
		{
			get
			{
				return _cardConfig_K;
			}

			set
			{
				_cardConfig_K = value;
			}
		}

		/// <summary>
		/// Enable / Disable<br />
		/// Configure Card L
		/// </summary>
		public string CardConfig_L
		{
			get
			{
				return _cardConfig_L;
			}

			set
			{
				_cardConfig_L = value;
			}
		}

		/// <summary>
		/// Enable / Disable<br />
		/// Configure Card M
		/// </summary>
		public string CardConfig_M
		{
			get
			{
				return _cardConfig_M;
			}

			set
			{
				_cardConfig_M = value;
			}
		}

		/// <summary>
		/// Enable / Disable<br />
		/// Configure Card N
		/// </summary>
		public string CardConfig_N
		{
			get
			{
				return _cardConfig_N;
			}

			set
			{
				_cardConfig_N = value;
			}
		}

		/// <summary>
		/// Enable / Disable<br />
		/// Configure Card O
		/// </summary>
		public string CardConfig_O
		{
			get
			{
				return _cardConfig_O;
			}

			set
			{
				_cardConfig_O = value;
			}
		}

		/// <summary>
		/// Enable / Disable<br />
		/// Configure Card P
		/// </summary>
		public string CardConfig_P
		{
			get
			{
				return _cardConfig_P;
			}

			// Reached both by direct assignment and by the Setter delegate registered under Index
			// "16", because that delegate is built from this set accessor.
			set
			{
				_cardConfig_P = value;
			}
		}
	}
}
