/*
 * Describes one device's PIN entry settings as string-valued parameters that the base
 * configuration type can reach by index and by name. The constructor registers each setting in the
 * inherited Properties collection, pairing an index string and a name with a getter and a setter
 * delegate. Each public property keeps its value in a private field. On assignment, a property
 * rejects any non-null text that IsAllDigits refuses, and the registered setters are built from
 * those same accessors.
 */
namespace TaldeTo.Devices
{
    /// <summary>
    /// Uses Properties, PropertyName, BuildGetter, BuildSetter and IsAllDigits, which it inherits
    /// from DeviceConfiguration.
    /// </summary>
    public class PINEntry : DeviceConfiguration
    {
        /// <summary>
        /// Passes the literal "6" to the base constructor, then fills Properties in ascending index
        /// order. An entry's Index is not its list position: the fifth entry added has Index "6".
        /// </summary>
        public PINEntry()
            : base("6")
        {
            // Name and Getter come from lambdas over the property itself, so renaming the property
            // keeps them in step. The Setter, by contrast, looks the property up through a string
            // literal.
            Properties.Add(new Property
            {
                Index = "1",
                Name = PropertyName(() => PINEntryOverallTimeout),
                Getter = BuildGetter(() => PINEntryOverallTimeout),
                Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("PINEntryOverallTimeout").SetMethod)
            });
            Properties.Add(new Property
            {
                Index = "2",
                Name = PropertyName(() => FirstKeyTimeout),
                Getter = BuildGetter(() => FirstKeyTimeout),
                Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("FirstKeyTimeout").SetMethod)
            });
            Properties.Add(new Property
            {
                Index = "3",
                Name = PropertyName(() => BetweenKeysTimeout),
                Getter = BuildGetter(() => BetweenKeysTimeout),
                Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("BetweenKeysTimeout").SetMethod)
            });
            Properties.Add(new Property
            {
                Index = "4",
                Name = PropertyName(() => Allow0LengthPINin31Msg),
                Getter = BuildGetter(() => Allow0LengthPINin31Msg),
                Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("Allow0LengthPINin31Msg").SetMethod)
            });
            // Index "6" comes straight after "4", and no entry in this class uses "5".
            Properties.Add(new Property
            {
                Index = "6",
                Name = PropertyName(() => DisplayTimeoutForAssistanceMsg),
                Getter = BuildGetter(() => DisplayTimeoutForAssistanceMsg),
                Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("DisplayTimeoutForAssistanceMsg").SetMethod)
            });
            Properties.Add(new Property
            {
                Index = "7",
                Name = PropertyName(() => PINEncryptionMethod),
                Getter = BuildGetter(() => PINEncryptionMethod),
                Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("PINEncryptionMethod").SetMethod)
            });
            Properties.Add(new Property
            {
                Index = "8",
                Name = PropertyName(() => EncryptionKeyIndex),
                Getter = BuildGetter(() => EncryptionKeyIndex),
                Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("EncryptionKeyIndex").SetMethod)
            });
            Properties.Add(new Property
            {
                Index = "11",
                Name = PropertyName(() => MinimumNumberOfDigits),
                Getter = BuildGetter(() => MinimumNumberOfDigits),
                Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("MinimumNumberOfDigits").SetMethod)
            });
            Properties.Add(new Property
            {
                Index = "12",
                Name = PropertyName(() => MaximumNumberOfDigits),
                Getter = BuildGetter(() => MaximumNumberOfDigits),
                Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("MaximumNumberOfDigits").SetMethod)
            });
        }
        /// <summary>
        /// Backing fields start as null, meaning no value has been assigned yet, and the getters
        /// return them unchanged.
        /// </summary>
        private string _pinEntryOverallTimeout;
        public string PINEntryOverallTimeout
        {
            get { return _pinEntryOverallTimeout; }
            set
            {
                // Null skips validation and clears the setting. Any other string must pass
                // IsAllDigits, or the assignment throws an ArgumentException naming this property.
                // Because the field is written only after the check, a rejected value leaves the
                // previous one in place.
                if (value != null)
                    if (!IsAllDigits(value))
                        throw new System.ArgumentException("Must contain only digits.", "PINEntryOverallTimeout");
                // Stores the string exactly as given, so "030" keeps its leading zero and is never
                // converted to a number.
                _pinEntryOverallTimeout = value;
            }
        }
        private string _firstKeyTimeout;
        public string FirstKeyTimeout
        {
            get { return _firstKeyTimeout; }
            set
            {
                if (value != null)
                    if (!IsAllDigits(value))
                        throw new System.ArgumentException("Must contain only digits.", "FirstKeyTimeout");
                _firstKeyTimeout = value;
            }
        }
        private string _betweenKeysTimeout;
        public string BetweenKeysTimeout
        {
            get { return _betweenKeysTimeout; }
            set
            {
                if (value != null)
                    if (!IsAllDigits(value))
                        throw new System.ArgumentException("Must contain only digits.", "BetweenKeysTimeout");
                _betweenKeysTimeout = value;
            }
        }
        private string _allow0LengthPINin31Msg;
        public string Allow0LengthPINin31Msg
        {
            get { return _allow0LengthPINin31Msg; }
            set
            {
                if (value != null)
                    if (!IsAllDigits(value))
                        throw new System.ArgumentException("Must contain only digits.", "Allow0LengthPINin31Msg");
                _allow0LengthPINin31Msg = value;
            }
        }
        private string _displayTimeoutForAssistanceMsg;
        public string DisplayTimeoutForAssistanceMsg
        {
            get { return _displayTimeoutForAssistanceMsg; }
            set
            {
                if (value != null)
                    if (!IsAllDigits(value))
                        throw new System.ArgumentException("Must contain only digits.", "DisplayTimeoutForAssistanceMsg");
                _displayTimeoutForAssistanceMsg = value;
            }
        }
        private string _pinEncryptionMethod;
        /// <summary>
        /// Follows the same null-or-digits rule as the properties above. This class applies no
        /// numeric range, so a digit string such as "9" is accepted as it stands.
        /// </summary>
        public string PINEncryptionMethod
        {
            get { return _pinEncryptionMethod; }
            set
            {
                if (value != null)
                    if (!IsAllDigits(value))
                        throw new System.ArgumentException("Must contain only digits.", "PINEncryptionMethod");
                _pinEncryptionMethod = value;
            }
        }
        private string _encryptionKeyIndex;
        /// <summary>
        /// Nothing here ties this value to PINEncryptionMethod, so the two can be assigned in
        /// either order.
        /// </summary>
        public string EncryptionKeyIndex
        {
            get { return _encryptionKeyIndex; }
            set
            {
                if (value != null)
                    if (!IsAllDigits(value))
                        throw new System.ArgumentException("Must contain only digits.", "EncryptionKeyIndex");
                _encryptionKeyIndex = value;
            }
        }
        private string _minimumNumberOfDigits;
        public string MinimumNumberOfDigits
        {
            get { return _minimumNumberOfDigits; }
            set
            {
                if (value != null)
                    if (!IsAllDigits(value))
                        throw new System.ArgumentException("Must contain only digits.", "MinimumNumberOfDigits");
                _minimumNumberOfDigits = value;
            }
        }
        private string _maximumNumberOfDigits;
        /// <summary>
        /// Each digit bound is validated on its own. Setting this to "4" after
        /// MinimumNumberOfDigits holds "6" is accepted, since neither setter reads the other field.
        /// </summary>
        public string MaximumNumberOfDigits
        {
            get { return _maximumNumberOfDigits; }
            set
            {
                if (value != null)
                    if (!IsAllDigits(value))
                        throw new System.ArgumentException("Must contain only digits.", "MaximumNumberOfDigits");
                _maximumNumberOfDigits = value;
            }
        }
    }
}
