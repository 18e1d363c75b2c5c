/*
 * Holds a device's transaction settings and the lookups that map card data to a Brand. The
 * constructor reads every setting from the Device section of an IniConfig and passes a default for
 * each. It turns the configured card type order into distinct CardType values and builds the
 * RID-to-brand map and the list of common debit AID prefixes. After construction, GetBrandByRid
 * matches an application identifier against the map's keys, and GetBrandByPanBin looks up the
 * first six PAN digits in a fixed table of BIN ranges. IsCommonDebitAID tests an AID against the
 * configured prefixes, and GetBrandByName turns brand names into Brand values, both for the map
 * and for callers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DeviceFramework.CommonTypes;

namespace DeviceFramework
{
    public partial class TransConfig
    {
        /// <summary>
        /// Backs DefaultCashbackAmounts. Unlike the tip defaults, this array belongs to each
        /// instance, not to the class.
        /// </summary>
        private readonly int[] _defaultCashbackAmounts = new[] {20, 40, 60, 0};

        /// <summary>
        /// Backs the static DefaultTipPercentages, so every instance and caller sees this one
        /// array.
        /// </summary>
        private static readonly int[] _defaultTipPercentages = {10, 15, 18, 20, 0};

        /// <summary>
        /// Array of the card brand/range order
        /// </summary>
        private static readonly Tuple<int, int, Brand>[] BrandBinRanges =
        {
            new Tuple<int, int, Brand>(400000, 499999, Brand.Visa),
            new Tuple<int, int, Brand>(510000, 559999, Brand.Mastercard),
            new Tuple<int, int, Brand>(222100, 272099, Brand.Mastercard),
            new Tuple<int, int, Brand>(500000, 509999, Brand.Mastercard),
            new Tuple<int, int, Brand>(560000, 589999, Brand.Mastercard),
            new Tuple<int, int, Brand>(300000, 305999, Brand.Discover),
            new Tuple<int, int, Brand>(308800, 309499, Brand.JCB),
            new Tuple<int, int, Brand>(309500, 309599, Brand.Discover),
            new Tuple<int, int, Brand>(309600, 310299, Brand.JCB),
            new Tuple<int, int, Brand>(311200, 312099, Brand.JCB),
            new Tuple<int, int, Brand>(315800, 315999, Brand.JCB),
            new Tuple<int, int, Brand>(333700, 334999, Brand.JCB),
            new Tuple<int, int, Brand>(352800, 358999, Brand.JCB),
            new Tuple<int, int, Brand>(360000, 369999, Brand.Discover),
            new Tuple<int, int, Brand>(380000, 399999, Brand.Discover),
            new Tuple<int, int, Brand>(601100, 601103, Brand.Discover),
            new Tuple<int, int, Brand>(601104, 601104, Brand.Discover),
            new Tuple<int, int, Brand>(601105, 601109, Brand.Discover),
            new Tuple<int, int, Brand>(601120, 601149, Brand.Discover),
            new Tuple<int, int, Brand>(601174, 601174, Brand.Discover),
            new Tuple<int, int, Brand>(601177, 601179, Brand.Discover),
            new Tuple<int, int, Brand>(601186, 601199, Brand.Discover),
            new Tuple<int, int, Brand>(621094, 621094, Brand.UnionPay),
            new Tuple<int, int, Brand>(622126, 622925, Brand.UnionPay),
            new Tuple<int, int, Brand>(624000, 626999, Brand.UnionPay),
            new Tuple<int, int, Brand>(628200, 628899, Brand.UnionPay),
            new Tuple<int, int, Brand>(644000, 650599, Brand.Discover),
            new Tuple<int, int, Brand>(650600, 650600, Brand.Discover),
            new Tuple<int, int, Brand>(650601, 650609, Brand.Discover),
            new Tuple<int, int, Brand>(650610, 650610, Brand.Discover),
            new Tuple<int, int, Brand>(650611, 659999, Brand.Discover),
            new Tuple<int, int, Brand>(810000, 810999, Brand.UnionPay),
            new Tuple<int, int, Brand>(811000, 813199, Brand.UnionPay),
            new Tuple<int, int, Brand>(813200, 815199, Brand.UnionPay),
            new Tuple<int, int, Brand>(815200, 816399, Brand.UnionPay),
            new Tuple<int, int, Brand>(816400, 817199, Brand.UnionPay),
            new Tuple<int, int, Brand>(340000, 349999, Brand.Amex),
            new Tuple<int, int, Brand>(370000, 379999, Brand.Amex)
        };

        /// <summary>
        /// Used only by GetBrandByPanBin, to record a BIN that cannot be parsed as an integer.
        /// </summary>
        private Logger Log { get; set; }

        /// <summary>
        /// Seconds, 0 for indefinite wait
        /// </summary>
        public int CardEntryTimeout { get; set; }

        /// <summary>
        /// Seconds to wait for SendTransaction command response
        /// </summary>
        public int SendTransactionTimeout { get; set; }

        /// <summary>
        /// Seconds to wait for TxnCompletionStatus event after receiving Posted in the 
        /// txn status response from a host for records that are posted because of 
        /// a SendTransaction command.
        /// </summary>
        public int SendTransactionCompletionTimeout { get; set; }

        public int DelayAfterPinEntry { get; set; }

        public int DelayAfterInvalidPinEntry { get; set; }

        public int DelayAfterShowingTxnStatus { get; set; }

        public int OnlinePinTryCount { get; set; }

        public int CancellationFailureDelay { get; set; }

        public int CancellationTxnWaitTimeout { get; set; }

        public bool AllowCancelAfterPost { get; set; }

        public int KeyedPanMinSize { get; set; }

        public int KeyedPanMaxSize { get; set; }

        public bool IsKeyedPanMasked { get; set; }

        public bool IsKeyedExpDateMasked { get; set; }

        public bool IsKeyedCvvMasked { get; set; }

        public bool IsKeyedPanRightToLeft { get; set; }

        public int KeyedXpiEntryTimeout { get; set; }

        /// <summary>
        /// Read from the key CancelIfCtlsSurcharge, without the Is prefix. The same holds for the
        /// other Is-prefixed surcharge, convenience fee, sound and surcharge-prompt flags, so
        /// search the ini for the key name, not the property name.
        /// </summary>
        public bool IsCancelIfCtlsSurcharge { get; set; }

        public bool IsAllowSurchargeOnCtls { get; set; }

        public bool IsCancelIfCtlsConvFee { get; set; }

        public bool IsAllowConvFeeOnCtls { get; set; }

        public bool IsSoundOnTransactionResult { get; set; }

        public bool AllowItemizedTotalConfirm { get; set; }

        public bool CtlsConfirmTotal { get; set; }

        public bool QuickChipConfirmTotal { get; set; }

        public bool QuickChipConfirmSurcharge { get; set; }

        public bool QuickChipConfirmConvenienceFee { get; set; }

        public bool QuickChipCashback { get; set; }

        public bool QuickChipShowAmount { get; set; }

        public int GetHealthCardTimeout { get; set; }

        public int AcceptCardCancelResponseTimeout { get; set; }

        public int DisplayMenuCancelResponseTimeout { get; set; }

        public int PinEntryCancelResponseTimeout { get; set; }

        public int ChipReadAttemptsBeforeFallback { get; set; }

        public int CardRemovalStatusCheckInterval { get; set; }

        public int DelayAfterChipCardSwiped { get; set; }

        public bool IsSurchargeConfirmPrompt { get; set; }

        /// <summary>
        /// User defined tip percentage values
        /// </summary>
        public int[] TipPercentages { get; set; }

        /// <summary>
        /// User defined cashback preset amounts
        /// </summary>
        public int[] CashbackPresetAmounts { get; set; }

        /// <summary>
        /// Returns the static array itself rather than a copy. The constructor passes it as the
        /// fallback for TipPercentages.
        /// </summary>
        public static int[] DefaultTipPercentages
        {
            get { return _defaultTipPercentages; }
        }

        /// <summary>
        /// Returns the instance's backing array itself rather than a copy. It is the fallback for
        /// CashbackPresetAmounts.
        /// </summary>
        public int[] DefaultCashbackAmounts
        {
            get { return _defaultCashbackAmounts; }
        }

        /// <summary>
        /// Holds only Debit, Credit, Loyalty and Gift, each at most once, in the order first
        /// configured. It can be empty if no configured name is recognised.
        /// </summary>
        public CardType[] CardTypeSelectOrder { get; set; }

        /// <summary>
        /// Keys are RID prefixes and values are brands. Built once in the constructor and read by
        /// GetBrandByRid.
        /// </summary>
        private Dictionary<string, Brand> BrandByRid { get; set; }

        /// <summary>
        /// Trimmed AID prefixes, compared by IsCommonDebitAID without regard to case.
        /// </summary>
        private string[] CommonDebitAID { get; set; }

        /// <summary>
        /// Log is assigned first, and every setting is then read from the Device section. The last
        /// argument of each ini call is the default passed for that key.
        /// </summary>
        public TransConfig(IniConfig ini, Logger log)
        {
            Log = log;

            // The default of 0 means an indefinite wait, per the property's summary.
            CardEntryTimeout = ini.GetInt("Device", "CardEntryTimeout", 0);
            KeyedXpiEntryTimeout = ini.GetInt("Device", "KeyedXpiEntryTimeout", 0);
            SendTransactionTimeout = ini.GetInt("Device", "SendTransactionTimeout", 90); //default 90secs
            SendTransactionCompletionTimeout = ini.GetInt("Device", "SendTransactionCompletionTimeout", 90); //default 90secs
            DelayAfterPinEntry = ini.GetInt("Device", "DelayAfterPinEntry", 1500);
            DelayAfterInvalidPinEntry = ini.GetInt("Device", "DelayAfterInvalidPinEntry", 1500);
            DelayAfterShowingTxnStatus = ini.GetInt("Device", "DelayAfterShowingTxnStatus", 2000);
            OnlinePinTryCount = ini.GetInt("Device", "OnlinePinTryCount", 3);
            CancellationFailureDelay = ini.GetInt("Device", "CancellationFailureDelay", 5000);
            CancellationTxnWaitTimeout = ini.GetInt("Device", "CancellationTxnWaitTimeout", 5000);
            AllowCancelAfterPost = ini.GetBoolean("Device", "AllowCancelAfterPost", false);
            GetHealthCardTimeout = ini.GetInt("Device", "GetHealthCardTimeout", 30);
            KeyedPanMinSize = ini.GetInt("Device", "KeyedPanMinSize", 12);
            KeyedPanMaxSize = ini.GetInt("Device", "KeyedPanMaxSize", 19);
            IsKeyedPanRightToLeft = ini.GetBoolean("Device", "IsKeyedPanRightToLeft", false);
            IsKeyedPanMasked = ini.GetBoolean("Device", "IsKeyedPanMasked", false);
            IsKeyedExpDateMasked = ini.GetBoolean("Device", "IsKeyedExpDateMasked", false);
            IsKeyedCvvMasked = ini.GetBoolean("Device", "IsKeyedCvvMasked", false);
            IsCancelIfCtlsSurcharge = ini.GetBoolean("Device", "CancelIfCtlsSurcharge", false);
            IsCancelIfCtlsConvFee = ini.GetBoolean("Device", "CancelIfCtlsConvFee", false);
            IsAllowSurchargeOnCtls = ini.GetBoolean("Device", "AllowSurchargeOnCtls", true);
            IsAllowConvFeeOnCtls = ini.GetBoolean("Device", "AllowConvFeeOnCtls", true);
            IsSoundOnTransactionResult = ini.GetBoolean("Device", "SoundOnTransactionResult", true);
            AllowItemizedTotalConfirm = ini.GetBoolean("Device", "AllowItemizedTotalConfirm", true);
            // A CtlsConfirmTotal key takes precedence. Without it, this falls back to the
            // QuickChipConfirmTotal key, the same key as the next line, but with default false.
            // A set fallback key drives both properties, while an absent one leaves the two
            // different.
            CtlsConfirmTotal = ini.GetBoolean("Device", "CtlsConfirmTotal",
                ini.GetBoolean("Device", "QuickChipConfirmTotal", false));
            QuickChipConfirmTotal = ini.GetBoolean("Device", "QuickChipConfirmTotal", true);
            QuickChipConfirmSurcharge = ini.GetBoolean("Device", "QuickChipConfirmSurcharge", true);
            QuickChipConfirmConvenienceFee = ini.GetBoolean("Device", "QuickChipConfirmConvenienceFee", true);
            QuickChipCashback = ini.GetBoolean("Device", "QuickChipCashback", true);
            QuickChipShowAmount = ini.GetBoolean("Device", "QuickChipShowAmount", true);
            // The values are copied, so writing into TipPercentages leaves DefaultTipPercentages as it is.
            TipPercentages = ini.GetIntArray("Device", "TipPercentages", DefaultTipPercentages).ToArray();
            // The values are copied, so writes to CashbackPresetAmounts leave DefaultCashbackAmounts as it is.
            CashbackPresetAmounts = ini.GetIntArray("Device", "CashbackPresetAmounts", DefaultCashbackAmounts).ToArray();
            PinEntryCancelResponseTimeout = ini.GetInt("Device", "PinEntryCancelResponseTimeout", 600);
            ChipReadAttemptsBeforeFallback = ini.GetInt("Device", "ChipReadAttemptsBeforeFallback", 0);
            CardRemovalStatusCheckInterval = ini.GetInt("Device", "CardRemovalStatusCheckInterval", 1000);
            DelayAfterChipCardSwiped = ini.GetInt("Device", "DelayAfterChipCardSwiped", 1500);
            AcceptCardCancelResponseTimeout = ini.GetInt("Device", "AcceptCardCancelResponseTimeout", 3000);
            DisplayMenuCancelResponseTimeout = ini.GetInt("Device", "DisplayMenuCancelResponseTimeout", 200);
            IsSurchargeConfirmPrompt = ini.GetBoolean("Device", "SurchargeConfirmPrompt", true);
            // Each entry is trimmed and lowercased before matching. Unknown names become Undefined
            // and are then filtered out, and Distinct drops repeats. For example, the entries "
            // Credit", "debit", "credit" and "Foo" give [Credit, Debit].
            CardTypeSelectOrder =
                ini.GetStringArray("Device", "CardTypeSelectOrder", new[] {"Debit", "Credit", "Loyalty", "Gift"})
                    .Select(ct =>
                    {
                        switch (ct.Trim().ToLower())
                        {
                            case "debit": return CardType.Debit;
                            case "credit": return CardType.Credit;
                            case "loyalty": return CardType.Loyalty;
                            case "gift": return CardType.Gift;
                        }
                        return CardType.Undefined;
                    })
                    .Where(ct => ct != CardType.Undefined)
                    .Distinct()
                    .ToArray();
            // Each pair's value string is converted by GetBrandByName, so an unknown name maps to
            // Brand.Default. ToDictionary throws if the same key appears twice.
            BrandByRid = ini.GetKeyValuePairs<Brand>("Device", "BrandByRid", GetBrandByName, "A000000003,Visa;A000000004,Mastercard;A000000025,Amex;A000000152,Discover;A000000065,JCB;A000000333,UnionPay;A000000324,Discover;A000000098,Visa;A000000620,DNA")
                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
            // Entries are trimmed so that spaces around a configured AID do not stop the prefix
            // match in IsCommonDebitAID.
            CommonDebitAID = ini.GetStringArray("Device", "CommonDebitAID",
                new[]
                    {
                        "A0000000980840", "A0000000042203", "A0000001524010", "A000000333010108", "A0000006200620"
                    })
                .Select(aid => aid.Trim())
                .ToArray();
        }

        /// <summary>
        /// Matching ignores case through ToLower, so "VISA" and "visa" both give Visa. Any other
        /// name, including an empty one, gives Brand.Default. Interac can be named here even though
        /// the default BrandByRid string does not use it.
        /// </summary>
        public static Brand GetBrandByName(string brandName)
        {
            switch (brandName.ToLower())
            {
                case "visa": return Brand.Visa;
                case "mastercard": return Brand.Mastercard;
                case "amex": return Brand.Amex;
                case "discover": return Brand.Discover;
                case "jcb": return Brand.JCB;
                case "unionpay": return Brand.UnionPay;
                case "dna": return Brand.DNA;
                case "interac": return Brand.Interac;
                default: return Brand.Default;
            }
        }

        /// <summary>
        /// The key must be a prefix of rid, not equal to it. Both sides are upper-cased with the
        /// invariant culture, so case never matters.
        /// </summary>
        public Brand GetBrandByRid(string rid)
        {
            // An empty map or an empty rid returns Brand.Default without searching.
            if (BrandByRid == null || BrandByRid.Count == 0 || string.IsNullOrEmpty(rid)) return Brand.Default;

            // For example, "a0000000031010" upper-cases to "A0000000031010", which starts with the
            // key "A000000003" and so gives Visa. If no key is a prefix, FirstOrDefault yields
            // default(Brand), the enum member with value zero.
            return BrandByRid
                .Where(brandData => rid.ToUpperInvariant().StartsWith(brandData.Key.ToUpperInvariant()))
                .Select(brandData => brandData.Value)
                .FirstOrDefault();
        }

        /// <summary>
        /// Iterates BrandBinRanges to find a Brand type associated
        /// with 6 digit BIN value passed as argument pan (PAN).
        /// If pan starts with ';' it is ignored.
        /// </summary>
        /// <param name="pan">PAN starting with 6 digit BIN, optionally starting with ';'</param>
        /// <returns>Found Brand enum value or Brand.Default</returns>
        public Brand GetBrandByPanBin(string pan)
        {
            // The input must be at least 8 characters long. With a leading ';', that still leaves
            // 7 characters after it, so the 6-digit Substring cannot run past the end.
            if (string.IsNullOrEmpty(pan) || pan.Length <= 7) return Brand.Default;

            try
            {
                // Skips one leading ';' and then takes six characters. For example,
                // ";4111111111111111" gives "411111", which parses to 411111.
                var panBin = int.Parse(pan.Substring(pan.StartsWith(";") ? 1 : 0, 6));
                // Returns the brand of the first range that contains the BIN, bounds included. The
                // listed ranges do not overlap, so their order does not change the result. A BIN
                // in a gap, such as 601110, matches nothing and falls through to Brand.Default.
                foreach (var bin in BrandBinRanges)
                {
                    // For example, 601100 falls in 601100–601103 and returns Discover, and 411111
                    // falls in 400000–499999 and returns Visa.
                    if (panBin >= bin.Item1 && panBin <= bin.Item2) return bin.Item3;
                }
            }
            catch (Exception e)
            {
                // A BIN containing non-digits, such as "4X1111", makes int.Parse throw. The error
                // is logged, and the method returns Brand.Default instead of propagating the
                // exception.
                Log.Write($"GetBrandByPanBin: Error. Unable to parse BIN to int. {e.Message}",
                    Logger.RecordType.Error);
            }
            return Brand.Default;
        }

        /// <summary>
        /// aid must not be null, because StartsWith is called on it. An empty prefix list always
        /// gives false.
        /// </summary>
        public bool IsCommonDebitAID(string aid)
        {
            // Each configured entry is a prefix, and case is ignored. For example,
            // "a000000098084001" matches "A0000000980840" and returns true, while "A0000000031010"
            // matches none of the defaults and returns false.
            return CommonDebitAID != null &&
                CommonDebitAID.Length > 0 &&
                CommonDebitAID.Any(commonAid => aid.StartsWith(commonAid, StringComparison.InvariantCultureIgnoreCase));
        }
    }
}
