/*
 * Defines a group of device settings, held as strings, that it registers with the
 * DeviceConfiguration base class under numeric index strings and checks as they are assigned. The
 * constructor passes "7" to the base constructor and then adds one Property record per setting.
 * Each record pairs an index with a name, a getter built from a lambda, and a setter built by
 * reflection from the public property's set accessor. Every setter accepts null, which clears the
 * setting. Most setters check for digits, and many also check against a short list of allowed
 * values, throwing ArgumentException before storing anything that fails; four setters store any
 * text unchecked.
 */
using System;

namespace TaldeTo.Devices
{
    /// <summary>
    /// Holds one string-backed setting per registered index and exposes them through the Properties
    /// collection that the constructor fills. A new instance starts with every setting null,
    /// because each backing field is initialized to null and the constructor assigns none of them.
    /// </summary>
    public class MainFlow : DeviceConfiguration
    {
        /// <summary>
        /// Passes "7" to the DeviceConfiguration constructor and then registers the settings in
        /// ascending index order; the base constructor runs first, so Properties must be non-null
        /// before the first Add. Each setter is looked up by GetProperty with a string literal,
        /// which must match the public property name exactly, because a mismatch makes GetProperty
        /// return null and reading SetMethod then throws NullReferenceException during
        /// construction. The Name and Getter lambdas refer to the property symbol itself, so a
        /// compiler-checked rename updates them, but it does not update the literal.
        /// </summary>
        public MainFlow() : base("7")
        {
            // Field 1
            Properties.Add(new Property
            {
                Index = "1",
                Name = PropertyName(() => DurationToDisplayResults),
                Getter = BuildGetter(() => DurationToDisplayResults),
                Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("DurationToDisplayResults").SetMethod),
            });

            // Field 2
            Properties.Add(new Property
            {
                Index = "2",
                Name = PropertyName(() => DefaultLanguage),
                Getter = BuildGetter(() => DefaultLanguage),
                Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("DefaultLanguage").SetMethod),
            });
            // Field 3
            Properties.Add(new Property
            {
                Index = "3",
                Name = PropertyName(() => NumberOfSupportedLanguages),
                Getter = BuildGetter(() => NumberOfSupportedLanguages),
                Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("NumberOfSupportedLanguages").SetMethod),
            });

            // Field 4
            Properties.Add(new Property
            {
                Index = "4",
                Name = PropertyName(() => CombineLanguageSwipeScreens),
                Getter = BuildGetter(() => CombineLanguageSwipeScreens),
                Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("CombineLanguageSwipeScreens").SetMethod),
            });

            // Field 5
            Properties.Add(new Property
            {
                Index = "5",
                Name = PropertyName(() => CustomerAction),
                Getter = BuildGetter(() => CustomerAction),
                Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("CustomerAction").SetMethod),
            });
            // Field 6
            Properties.Add(new Property
            {
                Index = "6",
                Name = PropertyName(() => OnIncorrectTotal),
                Getter = BuildGetter(() => OnIncorrectTotal),
                Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("OnIncorrectTotal").SetMethod),
            });
            // Field 7
            Properties.Add(new Property
            {
                Index = "7",
                Name = PropertyName(() => ClearLineItemDisplayOnReset),
                Getter = BuildGetter(() => ClearLineItemDisplayOnReset),
                Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("ClearLineItemDisplayOnReset").SetMethod),
            });
            // Field 8
            Properties.Add(new Property
            {
                Index = "8",
                Name = PropertyName(() => ShowPaymentTypeTimer),
                Getter = BuildGetter(() => ShowPaymentTypeTimer),
                Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("ShowPaymentTypeTimer").SetMethod),
            });
            // Field 9
            Properties.Add(new Property
            {
                Index = "9",
                Name = PropertyName(() => SendResetReplyMessage),
                Getter = BuildGetter(() => SendResetReplyMessage),
                Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("SendResetReplyMessage").SetMethod),
            });
            // Field 10
            Properties.Add(new Property
            {
                Index = "10",
                Name = PropertyName(() => WhenOnlineMessageIsReceived),
                Getter = BuildGetter(() => WhenOnlineMessageIsReceived),
                Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("WhenOnlineMessageIsReceived").SetMethod),
            });
            // Field 11
            Properties.Add(new Property
            {
                Index = "11",
                Name = PropertyName(() => CustomApplicationNameForSplashScreen),
                Getter = BuildGetter(() => CustomApplicationNameForSplashScreen),
                Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("CustomApplicationNameForSplashScreen").SetMethod),
            });
            // Field 12
            Properties.Add(new Property
            {
                Index = "12",
                Name = PropertyName(() => CustomApplicationVersionNumberForSplashScreen),
                Getter = BuildGetter(() => CustomApplicationVersionNumberForSplashScreen),
                Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("CustomApplicationVersionNumberForSplashScreen").SetMethod),
            });
            // Field 13
            Properties.Add(new Property
            {
                Index = "13",
                Name = PropertyName(() => CustomPartNumberForSplashScreen),
                Getter = BuildGetter(() => CustomPartNumberForSplashScreen),
                Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("CustomPartNumberForSplashScreen").SetMethod),
            });
            // Field 14
            Properties.Add(new Property
            {
                Index = "14",
                Name = PropertyName(() => BeepVolume),
                Getter = BuildGetter(() => BeepVolume),
                Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("BeepVolume").SetMethod),
            });
            // Field 15
            Properties.Add(new Property
            {
                Index = "15",
                Name = PropertyName(() => OnDemandMode),
                Getter = BuildGetter(() => OnDemandMode),
                Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("OnDemandMode").SetMethod),
            });

            // The Index sequence jumps from 15 to 19 here, so this constructor registers nothing
            // under 16, 17 or 18. Index is the string "19", not a position in the collection;
            // after this Add the entry is the sixteenth one added.
            Properties.Add(new Property
            {
                Index = "19",
                Name = PropertyName(() => ButtonBehaviorOnTandCForms),
                Getter = BuildGetter(() => ButtonBehaviorOnTandCForms),
                Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("ButtonBehaviorOnTandCForms").SetMethod),
            });

            // The Index sequence skips 20, so "21" follows "19", and this entry is the seventeenth
            // added. GetProperty sees only the public property name
            // DirectionalButtonBehaviorOnTandCForms, so the differently spelled backing field has
            // no effect on this lookup.
            Properties.Add(new Property
            {
                Index = "21",
                Name = PropertyName(() => DirectionalButtonBehaviorOnTandCForms),
                Getter = BuildGetter(() => DirectionalButtonBehaviorOnTandCForms),
                Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("DirectionalButtonBehaviorOnTandCForms").SetMethod),
            });

            // From "22" onward the Index strings rise by one with no further gaps up to "47". The
            // setting registered here is a digits-only duration, and its setter sets no upper
            // bound.
            Properties.Add(new Property
            {
                Index = "22",
                Name = PropertyName(() => DisplayApprovedDeclinedMessageTimer),
                Getter = BuildGetter(() => DisplayApprovedDeclinedMessageTimer),
                Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("DisplayApprovedDeclinedMessageTimer").SetMethod),
            });
            // Registers index 23, a three-way choice. The Setter is built from this property's
            // SetMethod, which is the accessor that holds the digit and allowed-value checks
            // further down.
            Properties.Add(new Property
            {
                Index = "23",
                Name = PropertyName(() => AfterDisplayApprovedDeclinedMessageTimeout),
                Getter = BuildGetter(() => AfterDisplayApprovedDeclinedMessageTimeout),
                Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("AfterDisplayApprovedDeclinedMessageTimeout").SetMethod),
            });

            // The 50 in this property's name is part of the identifier and has no link to its
            // Index value, "24".
            Properties.Add(new Property
            {
                Index = "24",
                Name = PropertyName(() => WaitFor50MessageBeforeSendingAuthRequest),
                Getter = BuildGetter(() => WaitFor50MessageBeforeSendingAuthRequest),
                Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("WaitFor50MessageBeforeSendingAuthRequest").SetMethod),
            });

            // Registers the receipt-buffer line count under "25". The value is stored as the text
            // given, so a string such as "08" that IsAllDigits accepts is kept as "08" and is not
            // normalized to "8".
            Properties.Add(new Property
            {
                Index = "25",
                Name = PropertyName(() => LinesInScrollingReceiptBuffer),
                Getter = BuildGetter(() => LinesInScrollingReceiptBuffer),
                Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("LinesInScrollingReceiptBuffer").SetMethod),
            });

            // Indices 26 and 27 hold a minimum and a maximum. Each is registered and validated on
            // its own, so registration does not tie one to the other.
            Properties.Add(new Property
            {
                Index = "26",
                Name = PropertyName(() => MinNumberDigitsForManualEnteredCard),
                Getter = BuildGetter(() => MinNumberDigitsForManualEnteredCard),
                Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("MinNumberDigitsForManualEnteredCard").SetMethod),
            });

            // Pairs with index 26. Setting this value below the minimum raises no error in this
            // class, because neither setter reads the other field.
            Properties.Add(new Property
            {
                Index = "27",
                Name = PropertyName(() => MaxNumberDigitsForManualEnteredCard),
                Getter = BuildGetter(() => MaxNumberDigitsForManualEnteredCard),
                Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("MaxNumberDigitsForManualEnteredCard").SetMethod),
            });

            // Registers the on-demand cancellation choice under "28"; its setter stores only "0",
            // "1" or null.
            Properties.Add(new Property
            {
                Index = "28",
                Name = PropertyName(() => AllowOnDemandFunctionToCancelRunningOnDemandFunctions),
                Getter = BuildGetter(() => AllowOnDemandFunctionToCancelRunningOnDemandFunctions),
                Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("AllowOnDemandFunctionToCancelRunningOnDemandFunctions").SetMethod),
            });

            // The literal given to GetProperty repeats the property name
            // DislayEnterCardButtonOnSwipeScreen character for character. Renaming the property
            // without changing this string makes GetProperty return null, and construction then
            // fails.
            Properties.Add(new Property
            {
                Index = "29",
                Name = PropertyName(() => DislayEnterCardButtonOnSwipeScreen),
                Getter = BuildGetter(() => DislayEnterCardButtonOnSwipeScreen),
                Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("DislayEnterCardButtonOnSwipeScreen").SetMethod),
            });

            // Registers index 30. The Name lambda, the Getter lambda and the GetProperty string
            // all name CVVOrExpirationDateNotnteredOnManualCardEntry, and all three must stay in
            // agreement.
            Properties.Add(new Property
            {
                Index = "30",
                Name = PropertyName(() => CVVOrExpirationDateNotnteredOnManualCardEntry),
                Getter = BuildGetter(() => CVVOrExpirationDateNotnteredOnManualCardEntry),
                Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("CVVOrExpirationDateNotnteredOnManualCardEntry").SetMethod),
            });

            // Registers index 31, a two-state flag; any string other than "0" or "1" is rejected
            // before it is stored.
            Properties.Add(new Property
            {
                Index = "31",
                Name = PropertyName(() => BacklightFlag),
                Getter = BuildGetter(() => BacklightFlag),
                Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("BacklightFlag").SetMethod),
            });

            // Index 32 is one of the four settings whose setter does no validation, so any text or
            // null assigned through this Setter is stored as given.
            Properties.Add(new Property
            {
                Index = "32",
                Name = PropertyName(() => BluetoothUnpairingString),
                Getter = BuildGetter(() => BluetoothUnpairingString),
                Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("BluetoothUnpairingString").SetMethod),
            });

            // Registers index 33, which its setter limits to "0", "1" or "2".
            Properties.Add(new Property
            {
                Index = "33",
                Name = PropertyName(() => BluetoothPairMethod),
                Getter = BuildGetter(() => BluetoothPairMethod),
                Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("BluetoothPairMethod").SetMethod),
            });

            // Registers index 34; its setter checks only that the text is all digits, so this
            // class sets no unit or limit on the timeout.
            Properties.Add(new Property
            {
                Index = "34",
                Name = PropertyName(() => InactivityTimeoutForPortableDevices),
                Getter = BuildGetter(() => InactivityTimeoutForPortableDevices),
                Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("InactivityTimeoutForPortableDevices").SetMethod),
            });

            // Registers index 35, which is validated like index 34: any all-digit string is
            // accepted, with no range check.
            Properties.Add(new Property
            {
                Index = "35",
                Name = PropertyName(() => AutomaticPowerDownForPortableDevices),
                Getter = BuildGetter(() => AutomaticPowerDownForPortableDevices),
                Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("AutomaticPowerDownForPortableDevices").SetMethod),
            });

            // Registers index 36, the last entry before the run of per-command display durations
            // at indices 37 through 43.
            Properties.Add(new Property
            {
                Index = "36",
                Name = PropertyName(() => DisplayBacklightIntensity),
                Getter = BuildGetter(() => DisplayBacklightIntensity),
                Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("DisplayBacklightIntensity").SetMethod),
            });
            
            //Field 37
            Properties.Add(new Property
            {
                Index = "37",
                Name = PropertyName(() => DurationToDisplayResultOf20Command),
                Getter = BuildGetter(() => DurationToDisplayResultOf20Command),
                Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("DurationToDisplayResultOf20Command").SetMethod),
            });
            //Field 38
            Properties.Add(new Property
            {
                Index = "38",
                Name = PropertyName(() => DurationToDisplayResultOf21Command),
                Getter = BuildGetter(() => DurationToDisplayResultOf21Command),
                Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("DurationToDisplayResultOf21Command").SetMethod),
            });

            //Field 39
            Properties.Add(new Property
            {
                Index = "39",
                Name = PropertyName(() => DurationToDisplayResultOf23Command),
                Getter = BuildGetter(() => DurationToDisplayResultOf23Command),
                Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("DurationToDisplayResultOf23Command").SetMethod),
            });

            //Field 40
            Properties.Add(new Property
            {
                Index = "40",
                Name = PropertyName(() => DurationToDisplayResultOf24Command),
                Getter = BuildGetter(() => DurationToDisplayResultOf24Command),
                Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("DurationToDisplayResultOf24Command").SetMethod),
            });

            //Field 41
            Properties.Add(new Property
            {
                Index = "41",
                Name = PropertyName(() => DurationToDisplayResultOf25Command),
                Getter = BuildGetter(() => DurationToDisplayResultOf25Command),
                Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("DurationToDisplayResultOf25Command").SetMethod),
            });

            //Field 42
            Properties.Add(new Property
            {
                Index = "42",
                Name = PropertyName(() => DurationToDisplayResultOf27Command),
                Getter = BuildGetter(() => DurationToDisplayResultOf27Command),
                Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("DurationToDisplayResultOf27Command").SetMethod),
            });

            //Field 43
            Properties.Add(new Property
            {
                Index = "43",
                Name = PropertyName(() => DurationToDisplayResultOf31Command),
                Getter = BuildGetter(() => DurationToDisplayResultOf31Command),
                Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("DurationToDisplayResultOf31Command").SetMethod),
            });

            // Field 44
            Properties.Add(new Property
            {
                Index = "44",
                Name = PropertyName(() => TerminalCountry),
                Getter = BuildGetter(() => TerminalCountry),
                Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("TerminalCountry").SetMethod),

            });

            // Field 45
            Properties.Add(new Property
            {
                Index = "45",
                Name = PropertyName(() => AutomaticRebootAfter24HoursUptime),
                Getter = BuildGetter(() => AutomaticRebootAfter24HoursUptime),
                Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("AutomaticRebootAfter24HoursUptime").SetMethod),

            });

            // Field 46
            Properties.Add(new Property
            {
                Index = "46",
                Name = PropertyName(() => DailyRebootTimeHHMM),
                Getter = BuildGetter(() => DailyRebootTimeHHMM),
                Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("DailyRebootTimeHHMM").SetMethod),

            });
            // Field 47
            Properties.Add(new Property
            {
                Index = "47",
                Name = PropertyName(() => CardStatusMessage09Sent),
                Getter = BuildGetter(() => CardStatusMessage09Sent),
                Setter = BuildSetter<DeviceConfiguration, string>(GetType().GetProperty("CardStatusMessage09Sent").SetMethod),

            });
        }

        #region Field 1 - Duration To Display Results

        /// <summary>
        /// Backing store for index 1. It is null until a value is assigned and goes back to null
        /// whenever null is assigned.
        /// </summary>
        private string _durationToDisplayResults = null;
        /// <summary>
        /// Setting for index 1. It accepts null or an all-digit string; any other value throws
        /// ArgumentException. The previous value stays in place on a throw, because the throw comes
        /// before the field assignment.
        /// </summary>
        public string DurationToDisplayResults
        {
            // Returns the stored text unchanged; no default replaces null.
            get { return _durationToDisplayResults; }
            set
            {
                // A null value skips validation entirely, so assigning null is how this setting is
                // cleared. The same guard opens every validating setter in this class.
                if (value != null)
                {
                    // IsAllDigits belongs to the base class. The exception's paramName is whatever
                    // PropertyName returns for this property, the same value stored as Name at
                    // registration.
                    if (!IsAllDigits(value))
                        throw new ArgumentException("Must contain only digits.", PropertyName(() => DurationToDisplayResults));
                }
                // Reached only when the value is null or has passed the check, so a rejected
                // string is not stored.
                _durationToDisplayResults = value;
            }
        }

        #endregion Field 1

        #region Field 2 - Default language
        /// <summary>
        /// Default language
        /// </summary>
        private string _defaultLanguage = null;
        /// <summary>
        /// Setting for index 2, held as a string of digits rather than as a language name. Only the
        /// digit content is checked here, not whether the code is one the device knows.
        /// </summary>
        public string DefaultLanguage
        {
            get { return _defaultLanguage; }
            set
            {
                if (value != null)
                {
                    // Any non-null text that fails IsAllDigits ends the assignment with an
                    // exception, and _defaultLanguage keeps its earlier value.
                    if (!IsAllDigits(value))
                        throw new ArgumentException("Must contain only digits.", PropertyName(() => DefaultLanguage));
                }
                _defaultLanguage = value;
            }
        }
        #endregion Field 2

        #region Field 3 - Number of supported languages
        /// <summary>
        /// Number of supported languages
        /// </summary>
        private string _numberOfSupportedLanguages = null;
        /// <summary>
        /// Setting for index 3, kept as text. It is not compared with DefaultLanguage, so this
        /// class does not detect a default language that lies outside the supported count.
        /// </summary>
        public string NumberOfSupportedLanguages
        {
            get { return _numberOfSupportedLanguages; }
            set
            {
                if (value != null)
                {
                    if (!IsAllDigits(value))
                        throw new ArgumentException("Must contain only digits.", PropertyName(() => NumberOfSupportedLanguages));
                }
                _numberOfSupportedLanguages = value;
            }
        }
        #endregion Field 3

        #region Field 4 - Combine language and swipe screens
        /// <summary>
        /// Combine language and swipe screens
        /// </summary>
        private string _combineLanguageSwipeScreens = null;
        /// <summary>
        /// Setting for index 4, which stores only "0", "1" or null. For example, "a" fails the
        /// first check with "Must contain only digits.", while "5" passes that check and then fails
        /// with "Value must be 0 or 1.".
        /// </summary>
        public string CombineLanguageSwipeScreens
        {
            get { return _combineLanguageSwipeScreens; }
            set
            {
                if (value != null)
                {
                    if (!IsAllDigits(value))
                        throw new ArgumentException("Must contain only digits.", PropertyName(() => CombineLanguageSwipeScreens));
                    // String Equals is an exact ordinal match, so "01" is rejected here even
                    // though it is numerically equal to 1.
                    if (!value.Equals("0") && !value.Equals("1"))
                        throw new ArgumentException("Value must be 0 or 1.", PropertyName(() => CombineLanguageSwipeScreens));
                }
                _combineLanguageSwipeScreens = value;
            }
        }
        #endregion Field 4

        #region Field 5 - Customer Action
        private string _customerAction = null;

        /// <summary>
        /// Setting for index 5, which follows the same 0-or-1 rule as index 4.
        /// </summary>
        public string CustomerAction
        {
            get { return _customerAction; }
            set
            {
                if (value != null)
                {
                    if (!IsAllDigits(value))
                        throw new ArgumentException("Must contain only digits.", PropertyName(() => CustomerAction));
                    // The allowed-value check runs after the digit check, so the message the
                    // caller gets shows which rule failed.
                    if (!value.Equals("0") && !value.Equals("1"))
                        throw new ArgumentException("Value must be 0 or 1.", PropertyName(() => CustomerAction));
                }
                _customerAction = value;
            }
        }
        #endregion Field 5

        #region Field 6 OnIncorrectTotal
        /// <summary>
        /// Action performed when CD responds with a 11 Incorrect Total message.
        /// </summary>
        private string _onIncorrectTotal = null;
        /// <summary>
        /// Setting for index 6, which accepts three values instead of two.
        /// </summary>
        public string OnIncorrectTotal
        {
            get { return _onIncorrectTotal; }
            set
            {
                if (value != null)
                {
                    if (!IsAllDigits(value))
                        throw new ArgumentException("Must contain only digits.", PropertyName(() => OnIncorrectTotal));
                    // Requires an exact match with "0", "1" or "2"; "3" passes the digit check and
                    // is then rejected here with "Value must be 0, 1 or 2.".
                    if (!value.Equals("0") && !value.Equals("1") && !value.Equals("2"))
                        throw new ArgumentException("Value must be 0, 1 or 2.", PropertyName(() => OnIncorrectTotal));

                }
                _onIncorrectTotal = value;
            }
        }
        #endregion Field 6

        #region Field 7 - Clear Line Item on the display when POS sends Reset (code 02)
        /// <summary>
        /// Clear Line Item on the display when POS sends Reset (code 02)
        /// </summary>
        private string _clearLineItemDisplayOnReset = null;
        /// <summary>
        /// Setting for index 7, a two-state choice stored as "0" or "1".
        /// </summary>
        public string ClearLineItemDisplayOnReset
        {
            get { return _clearLineItemDisplayOnReset; }
            set
            {
                if (value != null)
                {
                    if (!IsAllDigits(value))
                        throw new ArgumentException("Must contain only digits.", PropertyName(() => ClearLineItemDisplayOnReset));
                    // Only the strings "0" and "1" pass; "2" passes the digit check and fails
                    // here, and the field stays unchanged.
                    if (!value.Equals("0") && !value.Equals("1"))
                        throw new ArgumentException("Value must be 0, or 1.", PropertyName(() => ClearLineItemDisplayOnReset));

                }
                _clearLineItemDisplayOnReset = value;
            }
        }
        #endregion Field 7

        #region Field 8 - Show Payment Type Timer
        private string _showPaymentTypeTimer = null;
        /// <summary>
        /// Setting for index 8, a digits-only timer value with no range limit in this class.
        /// </summary>
        public string ShowPaymentTypeTimer
        {
            get { return _showPaymentTypeTimer; }
            set
            {
                if (value != null)
                {
                    if (!IsAllDigits(value))
                        throw new ArgumentException("Must contain only digits.", PropertyName(() => ShowPaymentTypeTimer));
                }
                _showPaymentTypeTimer = value;
            }
        }
        #endregion Field 8

        #region Field 9 - Send Reset Reply Message
        private string _sendResetReplyMessage = null;
        /// <summary>
        /// Setting for index 9, a three-way choice stored as text.
        /// </summary>
        public string SendResetReplyMessage
        {
            get { return _sendResetReplyMessage; }
            set
            {
                if (value != null)
                {
                    if (!IsAllDigits(value))
                        throw new ArgumentException("Must contain only digits.", PropertyName(() => SendResetReplyMessage));
                    // Exactly "0", "1" or "2" is accepted; a multi-digit string such as "10"
                    // passes the digit check and fails here.
                    if (!value.Equals("0") && !value.Equals("1") && !value.Equals("2"))
                        throw new ArgumentException("Value must be 0, 1 or 2.", PropertyName(() => SendResetReplyMessage));

                }
                _sendResetReplyMessage = value;
            }
        }
        #endregion Field 9
        #region Field 10 - When to send online messages
        /// <summary>
        /// When to send online messages
        /// </summary>
        private string _whenOnlineMessageIsReceived = null;
        /// <summary>
        /// Setting for index 10, a two-state choice.
        /// </summary>
        public string WhenOnlineMessageIsReceived
        {
            get { return _whenOnlineMessageIsReceived; }
            set
            {
                if (value != null)
                {
                    if (!IsAllDigits(value))
                        throw new ArgumentException("Must contain only digits.", PropertyName(() => WhenOnlineMessageIsReceived));
                    // Only "0" and "1" pass the exact-match test.
                    if (!value.Equals("0") && !value.Equals("1"))
                        throw new ArgumentException("Value must be 0, or 1.", PropertyName(() => WhenOnlineMessageIsReceived));

                }
                _whenOnlineMessageIsReceived = value;
            }
        }
        #endregion Field 10

        #region Field 11 - Custom application name for splash screen
        /// <summary>
        /// Backing store for index 11, one of the free-text settings.
        /// </summary>
        private string _customApplicationNameForSplashScreen = null;
        /// <summary>
        /// Custom application name for splash screen
        /// </summary>
        public string CustomApplicationNameForSplashScreen
        {
            get { return _customApplicationNameForSplashScreen; }
            set
            {
                // No validation: letters, punctuation, any length and null are all stored as
                // given.
                _customApplicationNameForSplashScreen = value;
            }
        }
        #endregion Field 11

        #region Field 12 - Custom application version number for splash screen
        /// <summary>
        /// Backing store for index 12, another free-text setting.
        /// </summary>
        private string _customApplicationVersionNumberForSplashScreen = null;
        /// <summary>
        /// Custom application version number for splash screen
        /// </summary>
        public string CustomApplicationVersionNumberForSplashScreen
        {
            get { return _customApplicationVersionNumberForSplashScreen; }
            set
            {
                // Stored without checks, so a value containing dots or letters is accepted
                // unchanged.
                _customApplicationVersionNumberForSplashScreen = value;
            }
        }
        #endregion Field 12

        #region Field 13 - Custom part number for splash screen
        /// <summary>
        /// Backing store for index 13, the last of the three splash-screen text settings.
        /// </summary>
        private string _customPartNumberForSplashScreen = null;
        /// <summary>
        /// Custom part number for splash screen
        /// </summary>
        public string CustomPartNumberForSplashScreen
        {
            get { return _customPartNumberForSplashScreen; }
            set
            {
                // Assigned directly with no checks, like indices 11 and 12.
                _customPartNumberForSplashScreen = value;
            }
        }
        #endregion Field 13

        #region Field 14 - Beep Volume
        private string _beepVolume = null;
        /// <summary>
        /// Setting for index 14. Only the digit content is checked, so this class accepts any
        /// all-digit string regardless of size.
        /// </summary>
        public string BeepVolume
        {
            get { return _beepVolume; }
            set
            {
                if (value != null)
                {
                    if (!IsAllDigits(value))
                        throw new ArgumentException("Must contain only digits.", PropertyName(() => BeepVolume));
                }
                _beepVolume = value;
            }
        }
        #endregion Field 14

        #region Field 15 - On Demand Mode
        private string _onDemandMode = null;
        /// <summary>
        /// Setting for index 15, a two-state mode flag.
        /// </summary>
        public string OnDemandMode
        {
            get { return _onDemandMode; }
            set
            {
                if (value != null)
                {
                    if (!IsAllDigits(value))
                        throw new ArgumentException("Must contain only digits.", PropertyName(() => OnDemandMode));
                    // Only "0" or "1" is stored; any other digit string throws after passing the
                    // digit check.
                    if (!value.Equals("0") && !value.Equals("1"))
                        throw new ArgumentException("Value must be 0, or 1.", PropertyName(() => OnDemandMode));

                }
                _onDemandMode = value;
            }
        }
        #endregion Field 15
        #region Field 19 - Button Mapping Behavior on T&C forms

        /// <summary>
        /// Backing store for index 19, which holds one of four choices.
        /// </summary>
        private string _buttonBehaviorOnTandCForms = null;
        /// <summary>
        /// Button Mapping Behavior on T&amp;C forms
        /// </summary>
        public string ButtonBehaviorOnTandCForms
        {
            get { return _buttonBehaviorOnTandCForms; }
            set
            {
                if (value != null)
                {
                    if (!IsAllDigits(value))
                        throw new ArgumentException("Must contain only digits.", PropertyName(() => ButtonBehaviorOnTandCForms));
                    // Written as a negated OR instead of chained ANDs, but the test is still an
                    // exact match against "0", "1", "2" or "3"; for example, "4" is rejected.
                    if (!(value.Equals("0") || value.Equals("1") || value.Equals("2") || value.Equals("3")))
                        throw new ArgumentException("Value must be 0, 1, 2 or 3.", PropertyName(() => ButtonBehaviorOnTandCForms));
                }
                _buttonBehaviorOnTandCForms = value;
            }
        }
        #endregion Field 19

        #region Field 21 - Directional Button behavior on T&C screen
        /// <summary>
        /// Backing store for DirectionalButtonBehaviorOnTandCForms, index 21. Its spelling differs
        /// from the property's, and it is reached only through that property.
        /// </summary>
        private string _diractionalButtonBehaviorOnTandCForms = null;
        /// <summary>
        /// Directional Button Mapping Behavior on T&amp;C forms
        /// </summary>
        public string DirectionalButtonBehaviorOnTandCForms
        {
            get { return _diractionalButtonBehaviorOnTandCForms; }
            set
            {
                if (value != null)
                {
                    if (!IsAllDigits(value))
                        throw new ArgumentException("Must contain only digits.", PropertyName(() => DirectionalButtonBehaviorOnTandCForms));
                    // Accepts exactly "0" or "1", written in the same negated-OR form as index 19.
                    if (!(value.Equals("0") || value.Equals("1")))
                        throw new ArgumentException("Value must be 0 or 1.", PropertyName(() => DirectionalButtonBehaviorOnTandCForms));
                }
                _diractionalButtonBehaviorOnTandCForms = value;
            }
        }
        #endregion Field 21

        #region Field 22 - Duration to display the Approved/Declined message
        /// <summary>
        /// Backing store for index 22, a digits-only duration.
        /// </summary>
        private string _displayApprovedDeclinedMessageTimer = null;
        /// <summary>
        /// Duration to display the Approved/Declined message
        /// </summary>
        public string DisplayApprovedDeclinedMessageTimer
        {
            get { return _displayApprovedDeclinedMessageTimer; }
            set
            {
                if (value != null)
                {
                    if (!IsAllDigits(value))
                        throw new ArgumentException("Must contain only digits.", PropertyName(() => DisplayApprovedDeclinedMessageTimer));
                }
                // Reached with null or any string IsAllDigits accepts; this class applies no
                // minimum or maximum.
                _displayApprovedDeclinedMessageTimer = value;
            }
        }
        #endregion Field 22

        #region Field 23 - After Approved/Declined Message Timeout
        /// <summary>
        /// Backing store for index 23, a three-way choice.
        /// </summary>
        private string _afterDisplayApprovedDeclinedMessageTimeout = null;
        /// <summary>
        /// After Approved/Declined Message Timeout
        /// </summary>
        public string AfterDisplayApprovedDeclinedMessageTimeout
        {
            get { return _afterDisplayApprovedDeclinedMessageTimeout; }
            set
            {
                if (value != null)
                {
                    if (!IsAllDigits(value))
                        throw new ArgumentException("Must contain only digits.", PropertyName(() => AfterDisplayApprovedDeclinedMessageTimeout));
                    // Requires an exact match with "0", "1" or "2".
                    if (!value.Equals("0") && !value.Equals("1") && !value.Equals("2"))
                        throw new ArgumentException("Value must be 0, 1 or 2.", PropertyName(() => AfterDisplayApprovedDeclinedMessageTimeout));

                }
                _afterDisplayApprovedDeclinedMessageTimeout = value;
            }
        }
        #endregion Field 23

        #region Field 24 - Wait For Nevada Mode Station Select Before Sending Authorization Request
        /// <summary>
        /// Backing store for index 24, a two-state choice.
        /// </summary>
        private string _waitFor50MessageBeforeSendingAuthRequest = null;
        /// <summary>
        /// Wait For Nevada Mode Station Select Before Sending Authorization Request
        /// </summary>
        public string WaitFor50MessageBeforeSendingAuthRequest
        {
            get { return _waitFor50MessageBeforeSendingAuthRequest; }
            set
            {
                if (value != null)
                {
                    if (!IsAllDigits(value))
                        throw new ArgumentException("Must contain only digits.", PropertyName(() => WaitFor50MessageBeforeSendingAuthRequest));
                    // Only "0" or "1" is stored.
                    if (!value.Equals("0") && !value.Equals("1"))
                        throw new ArgumentException("Value must be 0, or 1.", PropertyName(() => WaitFor50MessageBeforeSendingAuthRequest));

                }
                _waitFor50MessageBeforeSendingAuthRequest = value;
            }
        }
        #endregion Field 24

        #region Field 25 - Lines in Scrolling Receipt Buffer
        /// <summary>
        /// Backing store for index 25, a digits-only count.
        /// </summary>
        private string _linesInScrollingReceiptBuffer = null;
        /// <summary>
        /// Lines in Scrolling Receipt Buffer
        /// </summary>
        public string LinesInScrollingReceiptBuffer
        {
            get { return _linesInScrollingReceiptBuffer; }
            set
            {
                if (value != null)
                {
                    if (!IsAllDigits(value))
                        throw new ArgumentException("Must contain only digits.", PropertyName(() => LinesInScrollingReceiptBuffer));
                }
                _linesInScrollingReceiptBuffer = value;
            }
        }
        #endregion Field 25

        #region Field 26 - Min number of digits for manual entered card
        /// <summary>
        /// Backing store for index 26, the minimum in the pair with index 27.
        /// </summary>
        private string _minNumberDigitsForManualEnteredCard = null;
        /// <summary>
        /// Min number of digits for manual entered card
        /// </summary>
        public string MinNumberDigitsForManualEnteredCard
        {
            get { return _minNumberDigitsForManualEnteredCard; }
            set
            {
                if (value != null)
                {
                    if (!IsAllDigits(value))
                        throw new ArgumentException("Must contain only digits.", PropertyName(() => MinNumberDigitsForManualEnteredCard));
                }
                // Stored without reading _maxNumberDigitsForManualEnteredCard, so assigning the
                // two in either order gives the same result.
                _minNumberDigitsForManualEnteredCard = value;
            }
        }
        #endregion Field 26

        #region Field 27 - Max number of digits for manual entered card
        /// <summary>
        /// Backing store for index 27, the maximum in the pair with index 26.
        /// </summary>
        private string _maxNumberDigitsForManualEnteredCard = null;
        /// <summary>
        ///  Max number of digits for manual entered card
        /// </summary>
        public string MaxNumberDigitsForManualEnteredCard
        {
            get { return _maxNumberDigitsForManualEnteredCard; }
            set
            {
                if (value != null)
                {
                    if (!IsAllDigits(value))
                        throw new ArgumentException("Must contain only digits.", PropertyName(() => MaxNumberDigitsForManualEnteredCard));
                }
                // Stored without comparing against the minimum, so "12" is accepted here even when
                // the minimum is "16".
                _maxNumberDigitsForManualEnteredCard = value;
            }
        }
        #endregion Field 27

        #region Field 28 - Given an On-Demand Tender already in progress, Allow for the same On-Demand Function to Request new input? Or the same function cancel the current session and start a new session
        /// <summary>
        /// Backing store for index 28, a two-state choice.
        /// </summary>
        private string _allowOnDemandFunctionToCancelRunningOnDemandFunctions = null;
        /// <summary>
        /// Given an On-Demand Tender already in progress, Allow for the same On-Demand Function to Request new input? Or the same function cancel the current session and start a new session
        /// </summary>
        public string AllowOnDemandFunctionToCancelRunningOnDemandFunctions
        {
            get { return _allowOnDemandFunctionToCancelRunningOnDemandFunctions; }
            set
            {
                if (value != null)
                {
                    if (!IsAllDigits(value))
                        throw new ArgumentException("Must contain only digits.", PropertyName(() => AllowOnDemandFunctionToCancelRunningOnDemandFunctions));
                    // Only "0" or "1" passes.
                    if (!value.Equals("0") && !value.Equals("1"))
                        throw new ArgumentException("Value must be 0, or 1.", PropertyName(() => AllowOnDemandFunctionToCancelRunningOnDemandFunctions));

                }
                _allowOnDemandFunctionToCancelRunningOnDemandFunctions = value;
            }
        }
        #endregion Field 28

        #region Field 29 - Display Enter Card Button on Swipe Screen
        /// <summary>
        /// Backing store for index 29, which allows the widest set of values in this class.
        /// </summary>
        private string _dislayEnterCardButtonOnSwipeScreen = null;
        /// <summary>
        /// Field 29 - Display Enter Card Button on Swipe Screen
        /// </summary>
        public string DislayEnterCardButtonOnSwipeScreen
        {
            get { return _dislayEnterCardButtonOnSwipeScreen; }
            set
            {
                if (value != null)
                {
                    if (!IsAllDigits(value))
                        throw new ArgumentException("Must contain only digits.", PropertyName(() => DislayEnterCardButtonOnSwipeScreen));
                    // Five exact matches, "0" through "4"; "5" passes the digit check and fails
                    // here.
                    if (!value.Equals("0") && !value.Equals("1") && !value.Equals("2") && !value.Equals("3") && !value.Equals("4"))
                        throw new ArgumentException("Value must be 0, 1, 2, 3 or 4.", PropertyName(() => DislayEnterCardButtonOnSwipeScreen));

                }
                _dislayEnterCardButtonOnSwipeScreen = value;
            }
        }
        #endregion Field 29

        #region Field 30 - Force 0 value for CVV and/or Expiration Date Not entered on Manual Card Entry
        /// <summary>
        /// Backing store for index 30, a two-state choice.
        /// </summary>
        private string _cvvOrExpirationDateNotnteredOnManualCardEntry = null;
        /// <summary>
        /// Field 30 - Force 0 value for CVV and/or Expiration Date Not entered on Manual Card Entry
        /// </summary>
        public string CVVOrExpirationDateNotnteredOnManualCardEntry
        {
            get { return _cvvOrExpirationDateNotnteredOnManualCardEntry; }
            set
            {
                if (value != null)
                {
                    if (!IsAllDigits(value))
                        throw new ArgumentException("Must contain only digits.", PropertyName(() => CVVOrExpirationDateNotnteredOnManualCardEntry));
                    // Only "0" or "1" passes.
                    if (!value.Equals("0") && !value.Equals("1"))
                        throw new ArgumentException("Value must be 0 or 1.", PropertyName(() => CVVOrExpirationDateNotnteredOnManualCardEntry));
                }
                _cvvOrExpirationDateNotnteredOnManualCardEntry = value;
            }
        }
        #endregion Field 30

        #region Field 31 - Backlight flag
        /// <summary>
        /// Backing store for index 31, a two-state flag.
        /// </summary>
        private string _backlightFlag = null;
        /// <summary>
        /// Field 31 - Backlight flag
        /// </summary>
        public string BacklightFlag
        {
            get { return _backlightFlag; }
            set
            {
                if (value != null)
                {
                    if (!IsAllDigits(value))
                        throw new ArgumentException("Must contain only digits.", PropertyName(() => BacklightFlag));
                    // Only "0" or "1" passes; "00" is rejected because the comparison is exact.
                    if (!value.Equals("0") && !value.Equals("1"))
                        throw new ArgumentException("Value must be 0 or 1.", PropertyName(() => BacklightFlag));

                }
                _backlightFlag = value;
            }
        }
        #endregion Field 31

        #region Field 32 - Bluetooth UnPairing String
        /// <summary>
        /// Backing store for index 32, a free-text setting.
        /// </summary>
        private string _bluetoothUnpairingString = null;
        /// <summary>
        /// Field 32 - Bluetooth UnPairing String
        /// </summary>
        public string BluetoothUnpairingString
        {
            get { return _bluetoothUnpairingString; }
            set
            {
                // Stored with no validation, the fourth of the four unchecked setters along with
                // indices 11, 12 and 13.
                _bluetoothUnpairingString = value;
            }
        }
        #endregion Field 32

        #region Field 33 - Bluetooth Pair Method
        /// <summary>
        /// Backing store for index 33, a three-way choice.
        /// </summary>
        private string _bluetoothPairMethod = null;
        /// <summary>
        /// Field 33 - Bluetooth Pair Method
        /// </summary>
        public string BluetoothPairMethod
        {
            get { return _bluetoothPairMethod; }
            set
            {
                if (value != null)
                {
                    if (!IsAllDigits(value))
                        throw new ArgumentException("Must contain only digits.", PropertyName(() => BluetoothPairMethod));
                    // Requires an exact match with "0", "1" or "2".
                    if (!value.Equals("0") && !value.Equals("1") && !value.Equals("2"))
                        throw new ArgumentException("Value must be 0, 1 or 2.", PropertyName(() => BluetoothPairMethod));

                }
                _bluetoothPairMethod = value;
            }
        }
        #endregion Field 33

        #region Field 34 - Inactivity timeout
        /// <summary>
        /// Backing store for index 34, a digits-only value.
        /// </summary>
        private string _inactivityTimeoutForPortableDevices = null;
        /// <summary>
        /// Field 34 - Inactivity timeout
        /// </summary>
        public string InactivityTimeoutForPortableDevices
        {
            get { return _inactivityTimeoutForPortableDevices; }
            set
            {
                if (value != null)
                {
                    if (!IsAllDigits(value))
                        throw new ArgumentException("Must contain only digits.", PropertyName(() => InactivityTimeoutForPortableDevices));
                }
                _inactivityTimeoutForPortableDevices = value;
            }
        }
        #endregion Field 34

        #region Field 35 - Automatic power down
        /// <summary>
        /// Backing store for index 35, a digits-only value.
        /// </summary>
        private string _automaticPowerDownForPortableDevices = null;
        /// <summary>
        /// Field 35 - Automatic power down
        /// </summary>
        public string AutomaticPowerDownForPortableDevices
        {
            get { return _automaticPowerDownForPortableDevices; }
            set
            {
                if (value != null)
                {
                    if (!IsAllDigits(value))
                        throw new ArgumentException("Must contain only digits.", PropertyName(() => AutomaticPowerDownForPortableDevices));
                }
                _automaticPowerDownForPortableDevices = value;
            }
        }
        #endregion Field 35

        #region Field 36 - Display backlight intensity
        /// <summary>
        /// Backing store for index 36, a digits-only value with no range check here.
        /// </summary>
        private string _displayBacklightIntensity = null;
        /// <summary>
        /// Field 36 - Display backlight intensity
        /// </summary>
        public string DisplayBacklightIntensity
        {
            get { return _displayBacklightIntensity; }
            set
            {
                if (value != null)
                {
                    if (!IsAllDigits(value))
                        throw new ArgumentException("Must contain only digits.", PropertyName(() => DisplayBacklightIntensity));
                }
                _displayBacklightIntensity = value;
            }
        }
        #endregion Field 36

        #region Field 37 - Duration to display the result of command 20
        /// <summary>
        /// Backing store for index 37, the first of seven per-command display durations; each of
        /// indices 37 to 43 is validated only for digits.
        /// </summary>
        private string _durationToDisplayResultOf20Command = null;
        /// <summary>
        /// Field 37 - Duration to display the result of command 20
        /// </summary>
        public string DurationToDisplayResultOf20Command
        {
            get { return _durationToDisplayResultOf20Command; }
            set
            {
                if (value != null)
                {
                    if (!IsAllDigits(value))
                        throw new ArgumentException("Must contain only digits.", PropertyName(() => DurationToDisplayResultOf20Command));
                }
                // As with the other durations, any all-digit string is stored as given, with no
                // unit or limit applied.
                _durationToDisplayResultOf20Command = value;
            }
        }
        #endregion Field 37

        #region Field 38 -  Duration to display the result of command 21
        /// <summary>
        /// Backing store for index 38.
        /// </summary>
        private string _durationToDisplayResultOf21Command = null;
        /// <summary>
        /// Field 38 - Duration to display the result of command 21
        /// </summary>
        public string DurationToDisplayResultOf21Command
        {
            get { return _durationToDisplayResultOf21Command; }
            set
            {
                if (value != null)
                {
                    if (!IsAllDigits(value))
                        throw new ArgumentException("Must contain only digits.", PropertyName(() => DurationToDisplayResultOf21Command));
                }
                _durationToDisplayResultOf21Command = value;
            }
        }
        #endregion Field 38

        #region Field 39 - Duration to display the result of command 23
        /// <summary>
        /// Backing store for index 39. The command numbers in these names run 20, 21, 23, 24, 25,
        /// 27, 31, while the indices run from 37 to 43 with no gaps.
        /// </summary>
        private string _durationToDisplayResultOf23Command = null;
        /// <summary>
        /// Field 39 - Duration to display the result of command 23
        /// </summary>
        public string DurationToDisplayResultOf23Command
        {
            get { return _durationToDisplayResultOf23Command; }
            set
            {
                if (value != null)
                {
                    if (!IsAllDigits(value))
                        throw new ArgumentException("Must contain only digits.", PropertyName(() => DurationToDisplayResultOf23Command));
                }
                _durationToDisplayResultOf23Command = value;
            }
        }
        #endregion Field 39

        #region Field 40 - Duration to display the result of command 24
        /// <summary>
        /// Backing store for index 40.
        /// </summary>
        private string _durationToDisplayResultOf24Command = null;
        /// <summary>
        /// Field 40 - Duration to display the result of command 24
        /// </summary>
        public string DurationToDisplayResultOf24Command
        {
            get { return _durationToDisplayResultOf24Command; }
            set
            {
                if (value != null)
                {
                    if (!IsAllDigits(value))
                        throw new ArgumentException("Must contain only digits.", PropertyName(() => DurationToDisplayResultOf24Command));
                }
                _durationToDisplayResultOf24Command = value;
            }
        }
        #endregion Field 40

        #region Field DurationToDisplayResultOf25Command

        /// <summary>
        /// Backing store for index 41. Only the summary comment gives its index, because the region
        /// label here uses the property name instead.
        /// </summary>
        private string _durationToDisplayResultOf25Command = null;

        /// <summary>
        /// Field 41 - Duration to display the result of command 25
        /// </summary>
        public string DurationToDisplayResultOf25Command
        {
            get { return _durationToDisplayResultOf25Command; }
            set
            {
                if (value != null)
                {
                    if (!IsAllDigits(value))
                        throw new ArgumentException("Must contain only digits.", PropertyName(() => DurationToDisplayResultOf25Command));
                }
                _durationToDisplayResultOf25Command = value;
            }
        }

        #endregion

        #region Field 42 - Duration to display the result of command 27
        /// <summary>
        /// Backing store for index 42.
        /// </summary>
        private string _durationToDisplayResultOf27Command = null;
        /// <summary>
        /// Field 42 - Duration to display the result of command 27
        /// </summary>
        public string DurationToDisplayResultOf27Command
        {
            get { return _durationToDisplayResultOf27Command; }
            set
            {
                if (value != null)
                {
                    if (!IsAllDigits(value))
                        throw new ArgumentException("Must contain only digits.", PropertyName(() => DurationToDisplayResultOf27Command));
                }
                _durationToDisplayResultOf27Command = value;
            }
        }
        #endregion Field 42

        #region Field 43 - Duration to display the result of command 31
        /// <summary>
        /// Backing store for index 43, the last of the per-command durations.
        /// </summary>
        private string _durationToDisplayResultOf31Command = null;
        /// <summary>
        /// Field 43 - Duration to display the result of command 31
        /// </summary>
        public string DurationToDisplayResultOf31Command
        {
            get { return _durationToDisplayResultOf31Command; }
            set
            {
                if (value != null)
                {
                    if (!IsAllDigits(value))
                        throw new ArgumentException("Must contain only digits.", PropertyName(() => DurationToDisplayResultOf31Command));
                }
                _durationToDisplayResultOf31Command = value;
            }
        }
        #endregion Field 43

        #region Field 44 - Terminal Country
        /// <summary>
        /// Backing store for index 44, which holds a country code as "0", "1" or "2".
        /// </summary>
        private string _terminalCountry = null;
        /// <summary>
        /// Field 44 -Terminal Country
        /// </summary>
        public string TerminalCountry
        {
            get { return _terminalCountry; }
            set
            {
                if (value != null)
                {
                    if (!IsAllDigits(value))
                        throw new ArgumentException("Must contain only digits.", PropertyName(() => TerminalCountry));
                    // Requires an exact match with "0", "1" or "2"; which code maps to which
                    // country is not defined in this class.
                    if (!value.Equals("0") && !value.Equals("1") && !value.Equals("2"))
                        throw new ArgumentException("Value must be 0, 1 or 2.", PropertyName(() => TerminalCountry));
                }

                _terminalCountry = value;
            }
        }
        #endregion Field 44

        #region Field 45 - AutomaticRebootAfter24HoursUptime
        /// <summary>
        /// Backing store for index 45, a two-state choice.
        /// </summary>
        private string _automaticRebootAfter24HoursUptime = null;
        /// <summary>
        /// Field 45 -AutomaticRebootAfter24HoursUptime
        /// </summary>
        public string AutomaticRebootAfter24HoursUptime
        {
            get { return _automaticRebootAfter24HoursUptime; }
            set
            {
                if (value != null)
                {
                    if (!IsAllDigits(value))
                        throw new ArgumentException("Must contain only digits.", PropertyName(() => AutomaticRebootAfter24HoursUptime));
                    // Only "0" or "1" is stored.
                    if (!value.Equals("0") && !value.Equals("1"))
                        throw new ArgumentException("Value must be 0 or 1.", PropertyName(() => AutomaticRebootAfter24HoursUptime));
                }

                _automaticRebootAfter24HoursUptime = value;
            }
        }
        #endregion Field 45

        #region Field 46 - DailyRebootTimeHHMM
        /// <summary>
        /// Backing store for index 46.
        /// </summary>
        private string _dailyRebootTimeHHMM = null;
        /// <summary>
        /// Field 46 -DailyRebootTimeHHMM
        /// </summary>
        public string DailyRebootTimeHHMM
        {
            get { return _dailyRebootTimeHHMM; }
            set
            {
                // Only the digit content is checked, not the length or the hour and minute ranges,
                // so "2599" is stored if IsAllDigits accepts it. The setter does not read
                // AutomaticRebootAfter24HoursUptime.
                if (value != null)
                {
                    if (!IsAllDigits(value))
                        throw new ArgumentException("Must contain only digits.", PropertyName(() => DailyRebootTimeHHMM));
                }

                _dailyRebootTimeHHMM = value;
            }
        }
        #endregion Field 46

        #region Field 47 - CardStatusMessage09Sent
        /// <summary>
        /// Backing store for index 47, the last registered setting, which holds a three-way choice.
        /// </summary>
        private string _cardStatusMessage09Sent = null;
        /// <summary>
        /// Field 47 -CardStatusMessage09Sent
        /// </summary>
        public string CardStatusMessage09Sent
        {
            get { return _cardStatusMessage09Sent; }
            set
            {
                if (value != null)
                {
                    if (!IsAllDigits(value))
                        throw new ArgumentException("Must contain only digits.", PropertyName(() => CardStatusMessage09Sent));
                    // Requires an exact match with "0", "1" or "2"; as in every validating setter,
                    // the digit check runs first, so "x" gets the digits message and "3" gets this
                    // one.
                    if (!value.Equals("0") && !value.Equals("1") && !value.Equals("2"))
                        throw new ArgumentException("Value must be 0, 1 or 2.", PropertyName(() => CardStatusMessage09Sent));
                }

                _cardStatusMessage09Sent = value;
            }
        }
        #endregion Field 47

    }
}
