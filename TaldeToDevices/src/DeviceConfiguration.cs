/*
 * Models device configuration sections whose string fields are checked on assignment and exposed
 * as indexed DFS parameters. Each subclass constructor registers one Property entry per field,
 * pairing a string index with the field name, a getter closure over the instance and a compiled
 * setter. The base class walks that list to emit parameter descriptors, with or without current
 * values, and to route an incoming index/value pair to the matching property. Writes made through
 * SetPropertyValue go through the public property setters, so they get the same checks as direct
 * assignment. Every checking setter accepts null to mean unset, and GetDfsParametersWithValues
 * leaves such fields out.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;

namespace TaldeTo.Devices
{
	/// <summary>
	/// Base for one configuration section: holds its group identifier and the ordered list of
	/// registered fields that the parameter methods iterate.
	/// </summary>
	public abstract class DeviceConfiguration
	{
		/// <summary>
		/// One registered field: Index is the key SetPropertyValue matches, Name is copied into
		/// emitted parameters, Getter reads the live value and Setter writes through the public
		/// property so its checks run.
		/// </summary>
		internal class Property
		{
			internal string Name;
			/// <summary>
			/// Compared with string Equals, so "01" and "1" are distinct keys.
			/// </summary>
			internal string Index;
			/// <summary>
			/// A closure over the owning instance, so each call returns the value at that moment
			/// rather than the value at registration.
			/// </summary>
			internal Func<string> Getter;
			/// <summary>
			/// Takes the target instance as its first argument; a setter built by BuildSetter only
			/// accepts an instance of the type declaring the property.
			/// </summary>
			internal Action<DeviceConfiguration, string> Setter;
		}

		/// <summary>
		/// Filled by subclass constructors; registration order is the order of both emitted
		/// parameter lists.
		/// </summary>
		internal List<Property> Properties { get; private set; }
		/// <summary>
		/// Copied into the Group of every emitted parameter and fixed per subclass by the base
		/// constructor call, "2" for CashBack and "4" for StoreLane.
		/// </summary>
		internal string DFS_GROUP { get; private set; }

		/// <summary>
		/// Creates the empty list before the subclass constructor body runs, so subclasses can add
		/// entries right away.
		/// </summary>
		public DeviceConfiguration(string dfsGroup)
		{
			this.DFS_GROUP = dfsGroup;
			Properties = new List<Property>();
		}

		/// <summary>
		/// Describes each registered field without a value, one entry per Property in registration
		/// order; a CashBack yields 12 entries whatever its fields hold.
		/// </summary>
		public List<DFSParameter> GetDfsParameters()
		{
			List<DFSParameter> parameters = new List<DFSParameter>();
			foreach (var prop in Properties)
			{
				parameters.Add(new DFSParameter() { Name = prop.Name, Index = prop.Index, Group = DFS_GROUP });
			}
			return parameters;
		}

		/// <summary>
		/// Reads each field through its getter and emits only those with a non-null value. A new
		/// StoreLane yields two entries, indices "6" and "9", because only those fields get
		/// constructor defaults; a new CashBack yields none.
		/// </summary>
		public List<DFSParameter> GetDfsParametersWithValues()
		{
			List<DFSParameter> parameters = new List<DFSParameter>();
			foreach (var prop in Properties)
			{
                    string value = prop.Getter() as String;

					if (value != null)
					{
						parameters.Add(new DFSParameter() { Name = prop.Name, Index = prop.Index, Group = DFS_GROUP, Value = value });
					}
			}
			return parameters;
		}

		/// <summary>
		/// Routes an indexed value to the matching property setter. Find returns the first entry
		/// whose Index equals dfsIndex exactly.
		/// </summary>
		public void SetPropertyValue(String dfsIndex, String value)
		{
			Property prop = Properties.Find(delegate(Property x)
			{
				return x.Index.Equals(dfsIndex);
			});
			// A rejected value reaches the caller wrapped: DynamicInvoke wraps exceptions from the
			// invoked delegate in TargetInvocationException, and the setter from BuildSetter also
			// uses DynamicInvoke, so the ArgumentException sits two InnerException levels down.
			prop.Setter.DynamicInvoke(this, value);
		}

		/// <summary>
		/// Returns true for an empty string because the loop never runs, so "" passes every
		/// digits-only check. Char.IsDigit also accepts Unicode decimal digits beyond 0-9.
		/// </summary>
		internal static bool IsAllDigits(String value)
		{
			foreach (char c in value)
			{
				if (!Char.IsDigit(c)) return false;
			}
			return true;
		}

		/// <summary>
		/// Takes the member name from a lambda such as () =&gt; CashBackLimit, giving
		/// "CashBackLimit". A body that is not a plain member access fails the cast with
		/// InvalidCastException.
		/// </summary>
		protected static String PropertyName<T>(Expression<Func<T>> func)
		{
			return ((MemberExpression)func.Body).Member.Name;
		}

		/// <summary>
		/// Compiles the expression body as a parameterless lambda; the cast to Func&lt;String&gt;
		/// succeeds only when the body's type is String.
		/// </summary>
		protected static Func<String> BuildGetter<T>(Expression<Func<T>> func)
		{
			return (Func<String>)Expression.Lambda(func.Body).Compile();
		}

		/// <summary>
		/// Compiles a call to the given setter method so a property can be written through a
		/// delegate typed on the base class.
		/// </summary>
		protected static Action<T, TPar> BuildSetter<T, TPar>(MethodInfo method)
		{
			// Both parameters are typed from the method itself: the instance as its declaring type
			// and the value as its first parameter type.
			var o = Expression.Parameter(method.DeclaringType, "o");
			var p = Expression.Parameter(method.GetParameters()[0].ParameterType);
			var body = Expression.Call(o, method, p);
			// The lambda type is inferred from these parameters, for example Action<CashBack,
			// String> for a CashBack setter, which is not the requested Action<T, TPar>.
			var expr = Expression.Lambda(body, o, p);
			var compiled = expr.Compile();
			// DynamicInvoke bridges that difference by checking arguments at call time, so passing
			// an instance of another type fails on the call, not while building.
			return (T oo, TPar par) =>
			{
				compiled.DynamicInvoke(oo, par);
			};
		}
	}

	/// <summary>
	/// Cash-back settings in group "2". Amount fields take up to 5 digits, and option fields take
	/// one digit from a small fixed set.
	/// </summary>
	public class CashBack : DeviceConfiguration
	{
		private String _cashBackLimit;
		private String _initialCashBackScreen;
		private String _amountKey1;
		private String _amountKey2;
		private String _amountKey3;
		private String _amountKey4;
		private String _useCashBackIncrement;
		private String _cashBackIncrementAmount;
		private String _cashBackFlow;
		private String _cancelDestination;
		private String _onCashBackIncorrect;
		private String _cashBackOtherAmt;

		/// <summary>
		/// Indices run 1, 2 and then 4 through 13, and these exact strings are what
		/// SetPropertyValue accepts for this section.
		/// </summary>
		public CashBack() : base("2")
		{
			// GetType() gives the runtime type for the by-name lookup. A name with no matching
			// public property and public setter makes the lookup return null, and construction
			// throws.
			Properties.Add(new Property()
			{
				Index = "1",
				Name = PropertyName(() => CashBackLimit),
				Getter = () => CashBackLimit,
				Setter = BuildSetter<DeviceConfiguration, String>(this.GetType().GetProperty("CashBackLimit").GetSetMethod())
			});
			Properties.Add(new Property()
			{
				Index = "2",
				Name = PropertyName(() => InitialCashBackScreen),
				Getter = () => InitialCashBackScreen,
				Setter = BuildSetter<DeviceConfiguration, String>(this.GetType().GetProperty("InitialCashBackScreen").GetSetMethod())
			});
			Properties.Add(new Property()
			{
				Index = "4",
				Name = PropertyName(() => AmountKey1),
				Getter = () => AmountKey1,
				Setter = BuildSetter<DeviceConfiguration, String>(this.GetType().GetProperty("AmountKey1").GetSetMethod())
			});
			Properties.Add(new Property()
			{
				Index = "5",
				Name = PropertyName(() => AmountKey2),
				Getter = () => AmountKey2,
				Setter = BuildSetter<DeviceConfiguration, String>(this.GetType().GetProperty("AmountKey2").GetSetMethod())
			});
			Properties.Add(new Property()
			{
				Index = "6",
				Name = PropertyName(() => AmountKey3),
				Getter = () => AmountKey3,
				Setter = BuildSetter<DeviceConfiguration, String>(this.GetType().GetProperty("AmountKey3").GetSetMethod())
			});
			Properties.Add(new Property()
			{
				Index = "7",
				Name = PropertyName(() => AmountKey4),
				Getter = () => AmountKey4,
				Setter = BuildSetter<DeviceConfiguration, String>(this.GetType().GetProperty("AmountKey4").GetSetMethod())
			});
			Properties.Add(new Property()
			{
				Index = "8",
				Name = PropertyName(() => UseCashBackIncrement),
				Getter = () => UseCashBackIncrement,
				Setter = BuildSetter<DeviceConfiguration, String>(this.GetType().GetProperty("UseCashBackIncrement").GetSetMethod())
			});
			Properties.Add(new Property()
			{
				Index = "9",
				Name = PropertyName(() => CashBackIncrementAmount),
				Getter = () => CashBackIncrementAmount,
				Setter = BuildSetter<DeviceConfiguration, String>(this.GetType().GetProperty("CashBackIncrementAmount").GetSetMethod())
			});
			Properties.Add(new Property()
			{
				Index = "10",
				Name = PropertyName(() => CashBackFlow),
				Getter = () => CashBackFlow,
				Setter = BuildSetter<DeviceConfiguration, String>(this.GetType().GetProperty("CashBackFlow").GetSetMethod())
			});
			Properties.Add(new Property()
			{
				Index = "11",
				Name = PropertyName(() => CancelDestination),
				Getter = () => CancelDestination,
				Setter = BuildSetter<DeviceConfiguration, String>(this.GetType().GetProperty("CancelDestination").GetSetMethod())
			});
			Properties.Add(new Property()
			{
				Index = "12",
				Name = PropertyName(() => OnCashBackIncorrect),
				Getter = () => OnCashBackIncorrect,
				Setter = BuildSetter<DeviceConfiguration, String>(this.GetType().GetProperty("OnCashBackIncorrect").GetSetMethod())
			});
			Properties.Add(new Property()
			{
				Index = "13",
				Name = PropertyName(() => CashBackOtherAmt),
				Getter = () => CashBackOtherAmt,
				Setter = BuildSetter<DeviceConfiguration, String>(this.GetType().GetProperty("CashBackOtherAmt").GetSetMethod())
			});
		}

		/// <summary>
		/// Digits only, at most 5 characters: "12345" is stored, "123456" and "12a" throw
		/// ArgumentException, and null clears the field.
		/// </summary>
		public String CashBackLimit
		{
			get
			{
				return _cashBackLimit;
			}
			set
			{
				// Null skips all checks; this is how a field returns to unset and drops out of
				// GetDfsParametersWithValues.
				if (value != null)
				{
					if (!IsAllDigits(value))
					{
						throw new System.ArgumentException("Must contain only digits.", "CashBackLimit");
					}
					if (value.Length > 5)
					{
						throw new System.ArgumentException("Must have 5 or less digits.", "CashBackLimit");
					}
				}
				_cashBackLimit = value;
			}
		}

		/// <summary>
		/// Accepts exactly "0" or "1", or null. String Equals is ordinal, so " 1" and "01" throw.
		/// </summary>
		public String InitialCashBackScreen
		{
			get
			{
				return _initialCashBackScreen;
			}
			set
			{
				if (value != null)
				{
					if (!value.Equals("0") && !value.Equals("1"))
					{
						throw new System.ArgumentException("Must be either '0' or '1'.", "InitialCashBackScreen");
					}
				}
				_initialCashBackScreen = value;
			}
		}

		/// <summary>
		/// Same rule as CashBackLimit, shared by AmountKey2 to AmountKey4 and
		/// CashBackIncrementAmount: digits only, at most 5 characters, and the empty string is
		/// stored.
		/// </summary>
		public String AmountKey1
		{
			get
			{
				return _amountKey1;
			}
			set
			{
				if (value != null)
				{
					if (!IsAllDigits(value))
					{
						throw new System.ArgumentException("Must contain only digits.", "AmountKey1");
					}
					if (value.Length > 5)
					{
						throw new System.ArgumentException("Must have 5 or less digits.", "AmountKey1");
					}
				}
				_amountKey1 = value;
			}
		}

		public String AmountKey2
		{
			get
			{
				return _amountKey2;
			}
			set
			{
				if (value != null)
				{
					if (!IsAllDigits(value))
					{
						throw new System.ArgumentException("Must contain only digits.", "AmountKey2");
					}
					if (value.Length > 5)
					{
						throw new System.ArgumentException("Must have 5 or less digits.", "AmountKey2");
					}
				}
				_amountKey2 = value;
			}
		}

		public String AmountKey3
		{
			get
			{
				return _amountKey3;
			}
			set
			{
				if (value != null)
				{
					if (!IsAllDigits(value))
					{
						throw new System.ArgumentException("Must contain only digits.", "AmountKey3");
					}
					if (value.Length > 5)
					{
						throw new System.ArgumentException("Must have 5 or less digits.", "AmountKey3");
					}
				}
				_amountKey3 = value;
			}
		}

		public String AmountKey4
		{
			get
			{
				return _amountKey4;
			}
			set
			{
				if (value != null)
				{
					if (!IsAllDigits(value))
					{
						throw new System.ArgumentException("Must contain only digits.", "AmountKey4");
					}
					if (value.Length > 5)
					{
						throw new System.ArgumentException("Must have 5 or less digits.", "AmountKey4");
					}
				}
				_amountKey4 = value;
			}
		}

		/// <summary>
		/// A two-state option: "0" or "1", or null to unset.
		/// </summary>
		public String UseCashBackIncrement
		{
			get
			{
				return _useCashBackIncrement;
			}
			set
			{
				if (value != null)
				{
					if (!value.Equals("0") && !value.Equals("1"))
					{
						throw new System.ArgumentException("Must be either '0' or '1'.", "UseCashBackIncrement");
					}
				}
				_useCashBackIncrement = value;
			}
		}

		/// <summary>
		/// Digits only with a 5-character cap; "00500" passes because leading zeros count toward
		/// the length.
		/// </summary>
		public String CashBackIncrementAmount
		{
			get
			{
				return _cashBackIncrementAmount;
			}
			set
			{
				if (value != null)
				{
					if (!IsAllDigits(value))
					{
						throw new System.ArgumentException("Must contain only digits.", "CashBackIncrementAmount");
					}
					if (value.Length > 5)
					{
						throw new System.ArgumentException("Must have 5 or less digits.", "CashBackIncrementAmount");
					}
				}
				_cashBackIncrementAmount = value;
			}
		}

		/// <summary>
		/// Three options, "0", "1" or "2"; "3" throws ArgumentException.
		/// </summary>
		public String CashBackFlow
		{
			get
			{
				return _cashBackFlow;
			}
			set
			{
                if (value != null)
                {
                    if (!value.Equals("0") && !value.Equals("1") && !value.Equals("2"))
                    {
                        throw new System.ArgumentException("Must be either '0', '1', or '2'.", "CashBackFlow");
                    }
                }
                _cashBackFlow = value;
			}
		}

		/// <summary>
		/// Same three-value rule as CashBackFlow.
		/// </summary>
		public String CancelDestination
		{
			get
			{
				return _cancelDestination;
			}
			set
			{
				if (value != null)
				{
					if (!value.Equals("0") && !value.Equals("1") && !value.Equals("2"))
					{
						throw new System.ArgumentException("Must be either '0', '1', or '2'.", "CancelDestination");
					}
				}
				_cancelDestination = value;
			}
		}

		/// <summary>
		/// Four options, "0" to "3"; any other non-null string throws.
		/// </summary>
		public String OnCashBackIncorrect
		{
			get
			{
				return _onCashBackIncorrect;
			}
			set
			{
				if (value != null)
				{
					if (!value.Equals("0") && !value.Equals("1") && !value.Equals("2") && !value.Equals("3"))
					{
						throw new System.ArgumentException("Must be either '0', '1', '2', or '3'.", "OnCashBackIncorrect");
					}
				}
				_onCashBackIncorrect = value;
			}
		}

		/// <summary>
		/// Accepts only "0" or "1", or null.
		/// </summary>
		public String CashBackOtherAmt
		{
			get
			{
				return _cashBackOtherAmt;
			}
			set
			{
				if (value != null)
				{
					if (!value.Equals("0") && !value.Equals("1"))
					{
						throw new System.ArgumentException("Must be either '0' or '1'.", "CashBackOtherAmt");
					}
				}
				_cashBackOtherAmt = value;
			}
		}
	}

	/// <summary>
	/// Store and lane identity in group "4". Most fields need digits of an exact length, and two
	/// fields keep fixed constructor values.
	/// </summary>
	public class StoreLane : DeviceConfiguration
	{
		private String _acquirerBIN;
		private String _merchantID;
		private String _storeID;
		private String _terminalID;
		private String _merchantCategory;
		private String _merchantCountryCode;
		private String _merchantZipCode;
		private String _timeZoneDifference;
		private String _indexCode;
		private String _terminalSerialNumber;
		private String _messageStatusCode;
		private String _startingTransactionNumber;
		private String _tid;

		public StoreLane() : base("4")
		{
			// These defaults are set before registration, so a new instance already reports values
			// for indices "6" and "9".
			_merchantCountryCode = "840";
			_indexCode = "0";
			// Registered in index order "1" through "13", which is also the order of the emitted
			// lists.
			Properties.Add(new Property()
			{
				Index = "1",
				Name = PropertyName(() => AcquirerBIN),
				Getter = () => AcquirerBIN,
				Setter = BuildSetter<DeviceConfiguration, String>(this.GetType().GetProperty("AcquirerBIN").GetSetMethod())
			});
			Properties.Add(new Property()
			{
				Index = "2",
				Name = PropertyName(() => MerchantID),
				Getter = () => MerchantID,
				Setter = BuildSetter<DeviceConfiguration, String>(this.GetType().GetProperty("MerchantID").GetSetMethod())
			});
			Properties.Add(new Property()
			{
				Index = "3",
				Name = PropertyName(() => StoreID),
				Getter = () => StoreID,
				Setter = BuildSetter<DeviceConfiguration, String>(this.GetType().GetProperty("StoreID").GetSetMethod())
			});
			Properties.Add(new Property()
			{
				Index = "4",
				Name = PropertyName(() => TerminalID),
				Getter = () => TerminalID,
				Setter = BuildSetter<DeviceConfiguration, String>(this.GetType().GetProperty("TerminalID").GetSetMethod())
			});
			Properties.Add(new Property()
			{
				Index = "5",
				Name = PropertyName(() => MerchantCategory),
				Getter = () => MerchantCategory,
				Setter = BuildSetter<DeviceConfiguration, String>(this.GetType().GetProperty("MerchantCategory").GetSetMethod())
			});
			Properties.Add(new Property()
			{
				Index = "6",
				Name = PropertyName(() => MerchantCountryCode),
				Getter = () => MerchantCountryCode,
				Setter = BuildSetter<DeviceConfiguration, String>(this.GetType().GetProperty("MerchantCountryCode").GetSetMethod())
			});
			Properties.Add(new Property()
			{
				Index = "7",
				Name = PropertyName(() => MerchantZipCode),
				Getter = () => MerchantZipCode,
				Setter = BuildSetter<DeviceConfiguration, String>(this.GetType().GetProperty("MerchantZipCode").GetSetMethod())
			});
			Properties.Add(new Property()
			{
				Index = "8",
				Name = PropertyName(() => TimeZoneDifference),
				Getter = () => TimeZoneDifference,
				Setter = BuildSetter<DeviceConfiguration, String>(this.GetType().GetProperty("TimeZoneDifference").GetSetMethod())
			});
			Properties.Add(new Property()
			{
				Index = "9",
				Name = PropertyName(() => IndexCode),
				Getter = () => IndexCode,
				Setter = BuildSetter<DeviceConfiguration, String>(this.GetType().GetProperty("IndexCode").GetSetMethod())
			});
			Properties.Add(new Property()
			{
				Index = "10",
				Name = PropertyName(() => TerminalSerialNumber),
				Getter = () => TerminalSerialNumber,
				Setter = BuildSetter<DeviceConfiguration, String>(this.GetType().GetProperty("TerminalSerialNumber").GetSetMethod())
			});
			Properties.Add(new Property()
			{
				Index = "11",
				Name = PropertyName(() => MessageStatusCode),
				Getter = () => MessageStatusCode,
				Setter = BuildSetter<DeviceConfiguration, String>(this.GetType().GetProperty("MessageStatusCode").GetSetMethod())
			});
			Properties.Add(new Property()
			{
				Index = "12",
				Name = PropertyName(() => StartingTransactionNumber),
				Getter = () => StartingTransactionNumber,
				Setter = BuildSetter<DeviceConfiguration, String>(this.GetType().GetProperty("StartingTransactionNumber").GetSetMethod())
			});
			Properties.Add(new Property()
			{
				Index = "13",
				Name = PropertyName(() => TID),
				Getter = () => TID,
				Setter = BuildSetter<DeviceConfiguration, String>(this.GetType().GetProperty("TID").GetSetMethod())
			});
		}

		/// <summary>
		/// Exactly 6 digits: "123456" passes, "12345" fails the length check and "12345a" fails the
		/// digits check first. The empty string passes the digits check but fails on length.
		/// </summary>
		public String AcquirerBIN
		{
			get
			{
				return _acquirerBIN;
			}
			set
			{
				if (value != null)
				{
					if (!IsAllDigits(value))
					{
						throw new System.ArgumentException("Must contain only digits.", "AcquirerBIN");
					}
					if (value.Length != 6)
					{
						throw new System.ArgumentException("Must have a length of 6.", "AcquirerBIN");
					}
				}
				_acquirerBIN = value;
			}
		}

		/// <summary>
		/// Exactly 12 digits; shorter values are not padded and throw instead.
		/// </summary>
		public String MerchantID
		{
			get
			{
				return _merchantID;
			}
			set
			{
				if (value != null)
				{
					if (!IsAllDigits(value))
					{
						throw new System.ArgumentException("Must contain only digits.", "MerchantID");
					}
					if (value.Length != 12)
					{
						throw new System.ArgumentException("Must have a length of 12.", "MerchantID");
					}
				}
				_merchantID = value;
			}
		}

		/// <summary>
		/// StoreID, TerminalID and MerchantCategory each need exactly 4 digits, so "0001" is valid
		/// and "1" throws.
		/// </summary>
		public String StoreID
		{
			get
			{
				return _storeID;
			}
			set
			{
				if (value != null)
				{
					if (!IsAllDigits(value))
					{
						throw new System.ArgumentException("Must contain only digits.", "StoreID");
					}
					if (value.Length != 4)
					{
						throw new System.ArgumentException("Must have a length of 4.", "StoreID");
					}
				}
				_storeID = value;
			}
		}

		public String TerminalID
		{
			get
			{
				return _terminalID;
			}
			set
			{
				if (value != null)
				{
					if (!IsAllDigits(value))
					{
						throw new System.ArgumentException("Must contain only digits.", "TerminalID");
					}
					if (value.Length != 4)
					{
						throw new System.ArgumentException("Must have a length of 4.", "TerminalID");
					}
				}
				_terminalID = value;
			}
		}

		public String MerchantCategory
		{
			get
			{
				return _merchantCategory;
			}
			set
			{
				if (value != null)
				{
					if (!IsAllDigits(value))
					{
						throw new System.ArgumentException("Must contain only digits.", "MerchantCategory");
					}
					if (value.Length != 4)
					{
						throw new System.ArgumentException("Must have a length of 4.", "MerchantCategory");
					}
				}
				_merchantCategory = value;
			}
		}

		/// <summary>
		/// Returns the value set in the constructor, "840".
		/// </summary>
		public String MerchantCountryCode
		{
			get
			{
				return _merchantCountryCode;
			}
            // The setter discards its value without checks, so any assignment, including
            // SetPropertyValue with index "6", leaves "840" in place and never throws.
            set
            {
			}
		}

		/// <summary>
		/// Exactly 5 digits; a longer ZIP+4 form fails the digits check on its hyphen.
		/// </summary>
		public String MerchantZipCode
		{
			get
			{
				return _merchantZipCode;
			}
			set
			{
				if (value != null)
				{
					if (!IsAllDigits(value))
					{
						throw new System.ArgumentException("Must contain only digits.", "MerchantZipCode");
					}
					if (value.Length != 5)
					{
						throw new System.ArgumentException("Must have a length of 5.", "MerchantZipCode");
					}
				}
				_merchantZipCode = value;
			}
		}

		/// <summary>
		/// Exactly 3 digits, so a signed form such as "-05" fails the digits check.
		/// </summary>
		public String TimeZoneDifference
		{
			get
			{
				return _timeZoneDifference;
			}
			set
			{
				if (value != null)
				{
					if (!IsAllDigits(value))
					{
						throw new System.ArgumentException("Must contain only digits.", "TimeZoneDifference");
					}
					if (value.Length != 3)
					{
						throw new System.ArgumentException("Must have a length of 3.", "TimeZoneDifference");
					}
				}
				_timeZoneDifference = value;
			}
		}

		/// <summary>
		/// Returns the constructor value "0".
		/// </summary>
		public String IndexCode
		{
			get
			{
				return _indexCode;
			}
			// Discards any assigned value, so index "9" always reports "0".
			set
			{
            }
		}

		/// <summary>
		/// Exactly 8 digits.
		/// </summary>
		public String TerminalSerialNumber
		{
			get
			{
				return _terminalSerialNumber;
			}
			set
			{
				if (value != null)
				{
					if (!IsAllDigits(value))
					{
						throw new System.ArgumentException("Must contain only digits.", "TerminalSerialNumber");
					}
					if (value.Length != 8)
					{
						throw new System.ArgumentException("Must have a length of 8.", "TerminalSerialNumber");
					}
				}
				_terminalSerialNumber = value;
			}
		}

		/// <summary>
		/// Any single character, digit or not; only the length is checked.
		/// </summary>
		public String MessageStatusCode
		{
			get
			{
				return _messageStatusCode;
			}
			set
			{
				if (value != null)
				{
					if (value.Length != 1)
					{
						throw new System.ArgumentException("Must have a length of 1.", "MessageStatusCode");
					}
				}
				_messageStatusCode = value;
			}
		}

		/// <summary>
		/// Digits of any length, including empty, with no upper bound. The value stays a string, so
		/// no numeric overflow occurs here.
		/// </summary>
		public String StartingTransactionNumber
		{
			get
			{
				return _startingTransactionNumber;
			}
			set
			{
				if (value != null)
				{
					if (!IsAllDigits(value))
					{
						throw new System.ArgumentException("Must contain only digits.", "StartingTransactionNumber");
					}
				}
				_startingTransactionNumber = value;
			}
		}

		/// <summary>
		/// Same rule as StartingTransactionNumber: digits of any length, or null.
		/// </summary>
		public String TID
		{
			get
			{
				return _tid;
			}
			set
			{
                if (value != null)
                {
                    if (!IsAllDigits(value))
                    {
                        throw new System.ArgumentException("Must contain only digits.", "TID");
                    }
                }
                _tid = value;
            }
		}
	}
}
