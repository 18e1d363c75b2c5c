/*
 * Holds the driver's per-device settings: an English Locale of form names and prompt texts, timing
 * values, and capability flags taken from a built-in table of terminal models. The constructor
 * fills the Locale with defaults; ConfigureDeviceDependentSettings then finds the reported model's
 * row by case-insensitive name, copies its flags and screen size, expands the serial number for
 * Rba models and adjusts the existing Locale for the model and for combined readers. That last
 * step edits the Locale in place, so it relies on the constructor having run and on
 * IsCombinedReader being set first. ParseContactlessMsdLimits separately turns
 * "AID=limit|AID=limit" text into a dictionary.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using DeviceFramework;
using DeviceFramework.CommonTypes;
using FenviLin;


namespace RalteRen
{
    /// <summary>
    /// All fields default to 0, which is what DeviceScreen holds until
    /// ConfigureDeviceDependentSettings runs, and also when the model is unknown.
    /// </summary>
    public struct DeviceScreenSize
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public int HorizontalIndent { get; set; }
    }


    /// <summary>
    /// One row of the model table; SelectCardTypeFormUseList is false unless a row sets it.
    /// </summary>
    internal class DeviceCapabilities
    {
        public string Model { get; set; }
        public DeviceSystemType SystemType { get; set; }
        public DeviceScreenSize ScreenSize { get; set; }
        public bool CanCaptureSignature { get; set; }
        public bool CanPrint { get; set; }
        public bool IsCombinedReader { get; set; }
        public TransConfig.PreferredCardType DefaultMsrPreferredCardType { get; set; }
        public bool SelectCardTypeFormUseList { get; set; } = false;
    }


    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
    internal class RalteRenConfig
    {
        /// <summary>
        /// Building the default Locale here guarantees the Locale property is non-null before
        /// UpdateLocales(string) edits it.
        /// </summary>
        public RalteRenConfig()
        {
            UpdateLocales();
        }

        private void UpdateLocales()
        {
            // Fields are set on the object Locale.Get returns, and that same object becomes the
            // Locale property at the end.
            Locale locale = Locale.Get("en");

            // Forms
            locale.FormCardEntry = "CCOD.K3Z";
            // Values with the .K3Z suffix are reused across forms: FormCancelYesNoAsk and
            // FormConfirmAmount share AMTV.K3Z, and FormCashbackOther, FormTipEntryOther and
            // FormZipEntry all share CASHBO.K3Z.
            locale.FormCancelYesNoAsk = "AMTV.K3Z";
            locale.FormSelectButtons = "";
            locale.FormAmountEntry = "";
            locale.FormConfirmAmount = "AMTV.K3Z";
            locale.FormConfirmTotalAmount = "";
            locale.FormSingleLine = "MSG.K3Z";
            locale.FormSeveralLines = "MSGTHICK.K3Z";
            locale.FormSignature = "SIGN.K3Z";
            locale.FormWelcome = "OFFLINESCD.K3Z";
            locale.FormStartup = "OFFLINE.K3Z";
            locale.FormCardType = "PAY1.K3Z";
            locale.FormCashback = "CASHB.K3Z";
            locale.FormCashbackOther = "CASHBO.K3Z";
            locale.FormTipEntry = "TIP.K3Z";
            locale.FormTipEntryOther = "CASHBO.K3Z";
            locale.FormAddressEntry = "ALPHA.K3Z";
            locale.FormZipEntry = "CASHBO.K3Z";

            // The Pos-prefixed texts stay on one line joined by commas, while several counterparts
            // below, such as TotalRejected and SurchargeRejected, split the same words with \n.
            locale.PosTotalRejected = "Total rejected, transaction cancelled";
            locale.PosSurchargeRejected = "Surcharge rejected, transaction cancelled";
            locale.PosConvFeeRejected = "{0} rejected, transaction cancelled";
            locale.PosCardRemoved = "Card removed, transaction cancelled";
            locale.PosPinEntryTimeout = "PIN entry timeout";
            locale.PosTimeoutError = "User entry timeout";
            locale.PosCtlsTxnLimitExceeded = "Contactless transaction limit exceeded";
            locale.PosTransactionCancelledOrTimeout = "Cancelled or timed out";
            locale.PosReaderError = "One of the device readers is disabled";
            locale.PosWaitingCardEntry = "Waiting for card entry";
            locale.PosBadCard = "Bad card";
            locale.PosBadCardRead = "Bad card read";
            locale.PosTapNotSupported = "Tap not supported, try Insert or Swipe";
            locale.PosApplicationBlocked = "Application blocked";
            locale.PosChipError = "Chip error";
            locale.PosCardNotSupported = "Card not supported";
            locale.PosCandidatesListEmpty = "Candidates list empty";
            locale.PosTooManyBadSwipes = "Too many bad swipes";
            locale.PosContactlessError = "Contactless error";
            locale.PosPdolRequired = "PDOL required";
            locale.PosCardExpired = "Card expired";
            locale.PosTryAnotherInterface = "Try another card entry interface";
            locale.PosDeclinedByTerminal = "Declined by terminal";
            locale.PosCardEntryError = "Card entry error";
            locale.PosInvalidCardData = "The card is invalid";
            locale.PosCardBlocked = "Card blocked";
            locale.PosFallbackNotAllowed = "MSR fallback is not allowed";

            // Some values are digit-only strings and others literal text; both are stored as
            // written, and several members share a value, e.g. Welcome and WaitCashier, and
            // TransactionCancelled and TransactionCancelledByAttendant.
            locale.Welcome = "7";
            locale.RemoveCard = "Please remove card";
            locale.ApprovedMessage = "21";
            locale.ApprovedPartiallyMessage = "Approved partially";
            locale.ApprovedAmount = "Approved amount:";
            locale.ProcessingTransaction = "Authorizing...";
            locale.TotalRejected = "Total rejected\nTransaction cancelled";
            locale.CardRemoved = "364";
            locale.TransactionCancelled = "23";
            locale.TransactionCancelledByAttendant = "23";
            locale.CardTypeSelectPrompt = "6";
            locale.BadCard = "Bad card";
            locale.BadCardRead = "Bad card read";
            locale.ChipCardSwiped = "Chip card swiped\nPlease insert card";
            locale.TransactionError = "Transaction error";
            locale.CtlsTxnLimitExceeded = "314";
            locale.GoodCardRead = "Good card read";
            locale.DeclinedAppBlocked = "Declined\nCard blocked";
            locale.TryAnotherInterface = "Card must be inserted";
            locale.CardExpired = "4";
            locale.TimeoutError = "Entry timeout";
            locale.InvalidPin = "128";
            locale.InvalidPinDecline = "Declined. Invalid PIN";
            locale.VoiceReferralDecline = "Declined\nVoice referral";
            locale.DeclinedMessage = "Declined";
            locale.ConnectionErrorDecline = "Declined\nConnection error";
            locale.PinEntryTimeout = "PIN entry timeout";
            locale.CashbackSelectPrompt = "15";
            locale.CashbackEntryPrompt = "16";
            locale.CashbackEntryFormat = "3";
            locale.CashbackNotSupported = "Transaction cancelled\nCashback not supported";
            locale.TipEntryPrompt = "19";
            locale.TipSelectPrompt = "Add tip?";
            locale.TipAskPrompt = "Add tip?";
            locale.AdditionalTipAskPrompt = "Additional tip?";
            locale.CardNotSupported = "291";
            locale.WaitCashier = "7";
            locale.SignaturePrompt = "165";
            locale.ReaderError = "Disabled reader\nTransaction cancelled";
            locale.FallbackNotAllowed = "MSR fallback not allowed";
            locale.PinTryLimitExceeded = "276";
            locale.CardBlocked = "Card blocked";
            // ConfirmCharge here and ConvFeeRejected above, like PosConvFeeRejected, contain a {0}
            // composite-format placeholder, so formatting them needs one argument.
            locale.ConfirmCharge = "Accept {0}?";
            locale.ButtonLoyalty = "LOYALTY";
            locale.ButtonGift = "GIFT CARD";
            locale.ConfirmCardPresent = "Is card present?";
            locale.SurchargeRejected = "Surcharge rejected\nTransaction cancelled";
            locale.ConvFeeRejected = "{0} rejected\nTransaction cancelled";
            locale.PromptPrintCopy = "Print Copy?";
            locale.TipEntryFormat = "3";
            locale.EnterAddressPrompt = "212";
            locale.EnterZipPrompt = "249";
            locale.ZipEntryFormat = "%m5";
            // These seven prompts cover each combination of insert, swipe and tap;
            // UpdateLocales(string) rewrites all of them for combined readers.
            locale.InsertPrompt = "Insert Card";
            locale.SwipePrompt = "Swipe Card";
            locale.TapPrompt = "Tap Card";
            locale.InsertSwipePrompt = "Insert or Swipe Card";
            locale.InsertTapPrompt = "Tap or Insert Card";
            locale.SwipeTapPrompt = "Tap or Swipe Card";
            locale.InsertSwipeTapPrompt = "Tap, Insert or Swipe Card";
            // EnterPinCanBypass and EnterPin hold their own member names as text, while both Last
            // variants share "Last try".
            locale.EnterPinCanBypass = "EnterPinCanBypass";
            locale.EnterPin = "EnterPin";
            locale.EnterPinLastCanBypass = "Last try";
            locale.EnterPinLast = "Last try";

            // AdditionalTipName and OtherName are the two names UpdateLocales(string) shortens for
            // the L3000.
            locale.CashbackName = "Cashback";
            locale.TipName = "Tip";
            locale.SurchargeName = "Surcharge";
            locale.ConvFeeName = "Convenience Fee";
            locale.AdditionalTipName = "Tip + Additional Tip";
            locale.OtherName = "Miscellaneous";

            Locale = locale;
        }

        /// <summary>
        /// Edits the existing Locale in place and restores no defaults, so changes from an earlier
        /// call remain; it must follow the constructor's UpdateLocales() and the assignment of
        /// IsCombinedReader.
        /// </summary>
        private void UpdateLocales(string deviceModel)
        {
            Locale locale = Locale;

            // Model specific customization.
            if (deviceModel == "L3000")
            {
                locale.AdditionalTipName = "Tip + Add'l Tip";
                locale.OtherName = "Misc.";
            }

            // Combined reader customization
            if (IsCombinedReader)
            {
                locale.InsertPrompt = "Insert Card";
                locale.SwipePrompt = "Insert Card";
                locale.TapPrompt = "Tap Card";

                locale.InsertSwipePrompt = "Insert Card";
                locale.InsertTapPrompt = "Tap or Insert Card";
                locale.SwipeTapPrompt = "Tap or Insert Card";
                locale.InsertSwipeTapPrompt = "Tap or Insert Card";
            }
        }

        public DeviceScreenSize                  DeviceScreen { get; private set; }
        public Locale                            Locale { get; private set; }
        public EncryptionType                    EncryptionType { get; set; }
        public string                            ProcessorSchemaName { get; set; } = null;
        public RalteRenApi.UnitDataResponse   UnitData { get; set; }
        public double                            TerminalCapsWaitTimeout { get; set; } = 5 * 1000; // milliseconds
        public double                            CardRemovalEventWaitTimeout { get; set; } = 500; // milliseconds
        public double                            CardRemovalMessageTimeout { get; set; } = 700; // milliseconds
        /// <summary>
        /// Set only by ConfigureDeviceDependentSettings; until then it holds the enum's default
        /// value.
        /// </summary>
        public DeviceSystemType                  DeviceSystemType { get; private set; }
        /// <summary>
        /// These four flags and DeviceScreen are overwritten from the matched table row on each
        /// ConfigureDeviceDependentSettings call.
        /// </summary>
        public bool                              IsDeviceSupportSignature { get; set; }
        public bool                              DeviceCanPrint { get; set; }
        public bool                              IsCombinedReader { get; set; }
        public bool                              SelectCardTypeFormUseList { get; set; } = false;
        public int                               DelayAfterReadingCard { get; set; } = 300; // ms
        public int                               DelayBeforeCardTypePrompt { get; set; } = 800; // ms
        public int                               DelayAfterCardRemoved { get; set; } = 1500; // ms
        public int                               DelayAfterDisplayFormOnRba { get; set; } = 1500; // ms
        public int                               DelayBetweenUploadPackets { get; set; } = 20; // ms


        /// <summary>
        /// Returned for every model that no table row matches, always the same instance: Unknown
        /// system type, all flags false and a zero screen size.
        /// </summary>
        private static readonly DeviceCapabilities UnknownDevice = new DeviceCapabilities { Model = "", SystemType = DeviceSystemType.Unknown };

        /// <summary>
        /// Matched by Model without regard to case; model names are unique, so row order does not
        /// affect the result. The combined readers are S4000, S5000, iUP250 and iUP250LE, only
        /// S4000 sets SelectCardTypeFormUseList, and every Rba model name starts with iUP, iPP or
        /// iSC, the prefixes GetSerialNumberDeviceId maps.
        /// </summary>
        private static readonly DeviceCapabilities[] DeviceSystemTypes = new []
        {
            new DeviceCapabilities { Model = "LK2500", SystemType = DeviceSystemType.Upp, CanCaptureSignature = false, CanPrint = false, IsCombinedReader = false, ScreenSize = new DeviceScreenSize { Width = 26, Height = 3, HorizontalIndent = 2 }},
            new DeviceCapabilities { Model = "L3000",  SystemType = DeviceSystemType.Upp, CanCaptureSignature = false, CanPrint = false, IsCombinedReader = false, ScreenSize = new DeviceScreenSize { Width = 26, Height = 3, HorizontalIndent = 2 }},
            new DeviceCapabilities { Model = "L5000",  SystemType = DeviceSystemType.Upp, CanCaptureSignature = true,  CanPrint = false, IsCombinedReader = false, ScreenSize = new DeviceScreenSize { Width = 41, Height = 4, HorizontalIndent = 2 }},
            new DeviceCapabilities { Model = "L7000",  SystemType = DeviceSystemType.Upp, CanCaptureSignature = true,  CanPrint = false, IsCombinedReader = false, ScreenSize = new DeviceScreenSize { Width = 57, Height = 6, HorizontalIndent = 15 }},
            new DeviceCapabilities { Model = "L8000",  SystemType = DeviceSystemType.Upp, CanCaptureSignature = true,  CanPrint = false, IsCombinedReader = false, ScreenSize = new DeviceScreenSize { Width = 57, Height = 6, HorizontalIndent = 15 }},
            new DeviceCapabilities { Model = "S2000",  SystemType = DeviceSystemType.Upp, CanCaptureSignature = false, CanPrint = false, IsCombinedReader = false, ScreenSize = new DeviceScreenSize { Width = 28, Height = 3, HorizontalIndent = 0 }},
            new DeviceCapabilities { Model = "S4000",  SystemType = DeviceSystemType.Upp, CanCaptureSignature = false, CanPrint = false, IsCombinedReader = true,  ScreenSize = new DeviceScreenSize { Width = 28, Height = 3, HorizontalIndent = 0 }, SelectCardTypeFormUseList = true },
            new DeviceCapabilities { Model = "S5000",  SystemType = DeviceSystemType.Upp, CanCaptureSignature = true,  CanPrint = false, IsCombinedReader = true,  ScreenSize = new DeviceScreenSize { Width = 28, Height = 3, HorizontalIndent = 0 }},
            new DeviceCapabilities { Model = "D1500",  SystemType = DeviceSystemType.Upp, CanCaptureSignature = false, CanPrint = false, IsCombinedReader = false, ScreenSize = new DeviceScreenSize { Width = 25, Height = 4, HorizontalIndent = 3 }},
            new DeviceCapabilities { Model = "D3500",  SystemType = DeviceSystemType.Upp, CanCaptureSignature = false, CanPrint = true,  IsCombinedReader = false, ScreenSize = new DeviceScreenSize { Width = 25, Height = 4, HorizontalIndent = 3 }},
            new DeviceCapabilities { Model = "D5000",  SystemType = DeviceSystemType.Upp, CanCaptureSignature = true,  CanPrint = true,  IsCombinedReader = false, ScreenSize = new DeviceScreenSize { Width = 25, Height = 4, HorizontalIndent = 3 }},
            new DeviceCapabilities { Model = "M5000",  SystemType = DeviceSystemType.Upp, CanCaptureSignature = true,  CanPrint = true,  IsCombinedReader = false, ScreenSize = new DeviceScreenSize { Width = 25, Height = 4, HorizontalIndent = 3 }},
            new DeviceCapabilities { Model = "O1500",  SystemType = DeviceSystemType.Upp, CanCaptureSignature = false, CanPrint = false, IsCombinedReader = false, ScreenSize = new DeviceScreenSize { Width = 26, Height = 3, HorizontalIndent = 2 }},
            new DeviceCapabilities { Model = "O2500",  SystemType = DeviceSystemType.Upp, CanCaptureSignature = false, CanPrint = false, IsCombinedReader = false, ScreenSize = new DeviceScreenSize { Width = 26, Height = 3, HorizontalIndent = 2 }},
            new DeviceCapabilities { Model = "iUP250",   SystemType = DeviceSystemType.Rba, CanCaptureSignature = false, CanPrint = false, IsCombinedReader = true,  ScreenSize = new DeviceScreenSize { Width = 15, Height = 4, HorizontalIndent = 0 }},
            new DeviceCapabilities { Model = "iUP250LE", SystemType = DeviceSystemType.Rba, CanCaptureSignature = false, CanPrint = false, IsCombinedReader = true,  ScreenSize = new DeviceScreenSize { Width = 15, Height = 4, HorizontalIndent = 0 }},
            new DeviceCapabilities { Model = "iPP320",   SystemType = DeviceSystemType.Rba, CanCaptureSignature = false, CanPrint = false, IsCombinedReader = false, ScreenSize = new DeviceScreenSize { Width = 21, Height = 6, HorizontalIndent = 0 }},
            new DeviceCapabilities { Model = "iPP350",   SystemType = DeviceSystemType.Rba, CanCaptureSignature = false, CanPrint = false, IsCombinedReader = false, ScreenSize = new DeviceScreenSize { Width = 31, Height = 6, HorizontalIndent = 0 }},
            new DeviceCapabilities { Model = "iSC250",   SystemType = DeviceSystemType.Rba, CanCaptureSignature = true,  CanPrint = false, IsCombinedReader = false, ScreenSize = new DeviceScreenSize { Width = 42, Height = 5, HorizontalIndent = 4 }},
            new DeviceCapabilities { Model = "iSC350",   SystemType = DeviceSystemType.Rba, CanCaptureSignature = true,  CanPrint = false, IsCombinedReader = false, ScreenSize = new DeviceScreenSize { Width = 44, Height = 6, HorizontalIndent = 0 }},
            new DeviceCapabilities { Model = "iSC480",   SystemType = DeviceSystemType.Rba, CanCaptureSignature = true,  CanPrint = false, IsCombinedReader = false, ScreenSize = new DeviceScreenSize { Width = 58, Height = 6, HorizontalIndent = 0 }},
        };

        /// <summary>
        /// unitData must be non-null since its Device is read first; healthStats is dereferenced
        /// only for Rba models. The caller's unitData object is changed in place when its serial
        /// number is expanded.
        /// </summary>
        public void ConfigureDeviceDependentSettings(RalteRenApi.UnitDataResponse unitData, RalteRenApi.HealthStatsResponse healthStats, DeviceCapabilities deviceCapabilities = null)
        {
            string deviceModel = unitData.Device;

            // A capabilities object passed by the caller is used as is, without checking its Model
            // against unitData.Device.
            if (deviceCapabilities == null)
                deviceCapabilities = GetDeviceCapabilities(deviceModel);

            if (deviceCapabilities == null)
                throw new ApplicationException("The device is not recognized and/or supported.");

            IsDeviceSupportSignature   = deviceCapabilities.CanCaptureSignature;
            DeviceCanPrint             = deviceCapabilities.CanPrint;
            IsCombinedReader           = deviceCapabilities.IsCombinedReader;
            SelectCardTypeFormUseList  = deviceCapabilities.SelectCardTypeFormUseList;
            DeviceScreen               = deviceCapabilities.ScreenSize;
            
            DeviceSystemType s = deviceCapabilities.SystemType;
            // Only Rba models get the full serial number; Upp and unknown models keep
            // UnitSerialNumber untouched.
            if (s == DeviceSystemType.Rba)
                unitData.UnitSerialNumber = GetFullSerialNumberOnRba(unitData.UnitSerialNumber, deviceModel, healthStats.ManufactureDate);
            // Assigned after the serial conversion, so if that call throws, the flags above are
            // already updated while DeviceSystemType keeps its earlier value.
            DeviceSystemType = s;

            // Runs last because the combined-reader prompt changes read IsCombinedReader, set a
            // few lines above.
            UpdateLocales(deviceModel);
        }

        /// <summary>
        /// Linear search with OrdinalIgnoreCase, so "isc250" matches iSC250; a null or unmatched
        /// model returns UnknownDevice, never null.
        /// </summary>
        public static DeviceCapabilities GetDeviceCapabilities(string  deviceModel)
        {
            foreach (var ds in DeviceSystemTypes)
            {
                string dm = ds.Model;

                if (dm.Equals(deviceModel, StringComparison.OrdinalIgnoreCase))
                    return ds;
            }

            return UnknownDevice;
        }

        private static string GetFullSerialNumberOnRba(string shortSerialNumber, string deviceModel, string manufactureDate)
        {
            // A serial number of 15 or more chars is already the full one; otherwise it is built from the manufacture date and the model.
            if (shortSerialNumber.Length >= 15)
                return shortSerialNumber;

            DateTime manufacturedDate;
            // DateTime.TryParse uses the current culture's date rules; a date it cannot parse
            // leaves the short serial number unchanged.
            if (!DateTime.TryParse(manufactureDate, out manufacturedDate))
                return shortSerialNumber;

            var deviceId = GetSerialNumberDeviceId(deviceModel);

            // The result is the last two digits of the year, the day of the year padded to three
            // digits, the two-letter id and the short number; e.g. day 64, model iSC350 and short
            // number 1234567 give the year digits followed by 064SC1234567. An unmapped model also
            // returns the short number as is.
            return deviceId == null ? shortSerialNumber : manufacturedDate.Year.ToString().Substring(2, 2) + manufacturedDate.DayOfYear.ToString("D3") + deviceId + shortSerialNumber;
        }

        private static string GetSerialNumberDeviceId (string deviceModel)
        {
            // Leading and trailing spaces are trimmed before the case-insensitive prefix test, so
            // " iPP350" gives PP; iCM also maps to PP, and any other prefix gives null.
            deviceModel = deviceModel.Trim();

            if (deviceModel.StartsWith("iSC", StringComparison.OrdinalIgnoreCase))
                return "SC";
            else if (deviceModel.StartsWith("iPP", StringComparison.OrdinalIgnoreCase) || deviceModel.StartsWith("iCM", StringComparison.OrdinalIgnoreCase))
                return "PP";
            else if (deviceModel.StartsWith("iUP", StringComparison.OrdinalIgnoreCase))
                return "UN";
            else
                return null;
        }


        /// <summary>
        /// Accepts "AID=limit" pairs separated by '|', e.g. "AID1=25.00|AID2=50" gives {AID1:
        /// 25.00, AID2: 50}. Parsing is all-or-nothing: any bad segment makes the whole call return
        /// null, so callers never get a partial map.
        /// </summary>
        public Dictionary<string, decimal> ParseContactlessMsdLimits(string contactlessCvmLimits)
        {
            // Blank or null input also returns null, the same result as invalid data.
            if (string.IsNullOrWhiteSpace(contactlessCvmLimits))
                return null;

            var cvmLimits                = new Dictionary<string, decimal>();
            string[] limitsByAidSettings = contactlessCvmLimits.Split('|');

            foreach (string limitsByAidSetting in limitsByAidSettings)
            {
                // An empty segment, including the one a trailing '|' leaves as in "AID1=25|",
                // rejects the input. Debug.Fail reports only in DEBUG builds; in release builds
                // the method just returns null.
                if (string.IsNullOrWhiteSpace(limitsByAidSetting))
                {
                    System.Diagnostics.Debug.Fail("ParseContactlessMsdLimits: Invalid ContactlessMSD CVM limits data. One of the settings is empty.");
                    return null; // Error.
                }

                string[] aidAndLimit = limitsByAidSetting.Split('=');

                // A segment with no '=' or more than one, such as "AID1=2=3", is rejected.
                if (aidAndLimit.Length != 2)
                {
                    System.Diagnostics.Debug.Fail("ParseContactlessMsdLimits: Invalid ContactlessMSD CVM limits data. The setting does not contain a single '=' sign.");
                    return null; // Error.
                }

                // Rejects a blank AID such as "=25".
                if (aidAndLimit.Length != 2 || string.IsNullOrWhiteSpace(aidAndLimit[0]))
                {
                    System.Diagnostics.Debug.Fail("ParseContactlessMsdLimits: Invalid ContactlessMSD CVM limits data. The AID is empty.");
                    return null; // Error.
                }

                decimal cvmLimit;
                // decimal.TryParse with no style uses NumberStyles.Number and the current culture,
                // so surrounding spaces and group separators are accepted, e.g. " 1,000.50 " under
                // en-US.
                if (!decimal.TryParse(aidAndLimit[1], out cvmLimit))
                {
                    System.Diagnostics.Debug.Fail("ParseContactlessMsdLimits: Invalid ContactlessMSD CVM limits data. The CVM limit amount cannot be parsed to a decimal.");
                    return null; // Error.
                }

                // Only the AID is trimmed, and the key comparison is case-sensitive, so " AID1"
                // duplicates "AID1" but "aid1" does not.
                var aid = aidAndLimit[0].Trim();

                if (cvmLimits.ContainsKey(aid))
                {
                    System.Diagnostics.Debug.Fail($"ParseContactlessMsdLimits: Invalid ContactlessMSD CVM limits data. Duplicated AID '{aid}' setting.");
                    return null; // Error.
                }

                cvmLimits.Add(aid, cvmLimit);
            }

            return cvmLimits;
        }
    }
}
