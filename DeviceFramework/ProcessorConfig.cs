/*
 * Loads payment settings for one processor section of an INI file and answers per-card questions
 * from them: whether cashback or PIN bypass is allowed for an AID, how an AID is classed, and
 * which CVM limit applies. InitializeProcessorConfig first picks a built-in ProcessorDefaults set
 * by section name, then reads each setting from that section, falling back to those defaults.
 * UpdateDataLists supplies the debit and dual AID prefix lists that GetCardTypeByAID needs; it
 * fills missing lists from the INI only after InitializeProcessorConfig has stored it. The
 * cashback and PIN-bypass checks rely on GetCardTypeByAID, which returns Undefined until lists
 * exist. The CVM lookups scan dictionaries that InitializeProcessorConfig builds, so they need it
 * to have run first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DeviceFramework.CommonTypes;
using NorlaZa;

namespace DeviceFramework
{
    public class ProcessorConfig
    {
        /// <summary>
        /// Kept after InitializeProcessorConfig so LoadDeviceDataListsFromIni can read the AID
        /// lists later; null until then.
        /// </summary>
        private IniConfig Ini { get; set; }
        /// <summary>
        /// Used only to resolve the "commondebit" keyword in the cashback and PIN-bypass rules.
        /// </summary>
        private TransConfig TransConfig { get; set; }
        private Logger Log { get; set; }

        /// <summary>
        /// Configuration settings that may vary between processors
        /// </summary>
        #region Processor Specific Parameters
        public bool IsPinBypassAllowedForMsr { get; private set; }
        public bool IsCommonDebitPinBypassToSignature { get; private set; }
        public bool IsMsrDebitRequirePin { get; set; }
        public bool IsCashbackEnabledOnMsr { get; set; }
        public bool IsCashbackEnabledOnKeyed { get; set; }
        public bool IsCashbackEnabledOnContactless { get; set; }
        public bool IsPromptForKeyedCardType { get; set; }
        public bool IsCommonDebitIgnoreSelectedCvm { get; set; }
        public bool IsArcRequiredInCompletion { get; set; }
        public int MinPinLength { get; private set; }
        public int MaxPinLength { get; private set; }
        public bool CashbackBeforeCardEntry { get; private set; }
        public bool TipBeforeCardEntry { get; private set; }
        public string[] CtlsMsdAllowedForAid { get; set; }
        public CardType CtlsMsdDualAidCardType { get; set; }
        public bool IsCtlsMsdDetectCardTypeByAid { get; set; }
        public int[] RequiredEmvTags { get; private set; }

        /// <summary>
        /// Each entry is either a keyword ("debit", "dual", "credit", "commondebit", matched
        /// case-insensitively) or an AID prefix; see IsCashbackAllowedForAID.
        /// </summary>
        private string[] CashbackAllowedForAID{ get; set; }
        /// <summary>
        /// Same entry format as the cashback list, plus the keyword "all", which matches every AID.
        /// </summary>
        private string[] ContactPinBypassAllowedForAID { get; set; }
        private string[] CtlsPinBypassAllowedForAID { get; set; }
        /// <summary>
        /// Keys are a BIN prefix, "*" for the fallback, or a "min-max" range whose two ends have
        /// the same length; see GetCvmLimitByBin.
        /// </summary>
        public Dictionary<string, decimal> CvmByBin { get; set; }
        /// <summary>
        /// Keys are AID prefixes or "*"; values are the limit amounts used by GetCtlsCvmLimitByAid.
        /// </summary>
        public Dictionary<string, decimal> CvmByAidCtlsMsd { get; set; }
        public Dictionary<string, decimal> CvmByAidCtlsEmv { get; set; }
        #endregion

        /// <summary>
        /// Set only through UpdateDataLists; while null, GetCardTypeByAID returns Undefined and
        /// keyword rules for card types match nothing.
        /// </summary>
        private DeviceDataLists DevDataLists { get; set; }

        public ProcessorConfig(Logger log)
        {
            this.Log = log;
        }

        /// <summary>
        /// Intializes processor configuration
        /// </summary>
        /// <param name="ini"></param>
        /// <param name="transConfig"></param>
        /// <param name="processorName"></param>
        public void InitializeProcessorConfig(IniConfig ini, TransConfig transConfig, string processorName)
        {
            Ini = ini;
            TransConfig = transConfig;

         
            // Chosen before any INI read because several reads below use these values as their
            // fallbacks.
            var processorDefaults = GetProcessorDefaults(processorName);

            #region Settings that can be overriden with ini file
            CashbackAllowedForAID = Ini.GetStringArray(processorName, "CashbackAllowedForAID", processorDefaults.CashbackAllowedForAIDDefault).ToArray();
            // Defaults to false for every processor; the ProcessorDefaults sets carry no value for
            // it.
            CashbackBeforeCardEntry = Ini.GetBoolean(processorName, "CashbackBeforeCardEntry", false);
            TipBeforeCardEntry = Ini.GetBoolean(processorName, "TipBeforeCardEntry", processorDefaults.TipBeforeCardEntry);
            IsPinBypassAllowedForMsr = Ini.GetBoolean(processorName, "PinBypassAllowedForMsr", false);
            // With the "All" default, contact PIN bypass is allowed for every AID unless the INI
            // narrows it. The contactless default is a list of AID prefixes instead.
            ContactPinBypassAllowedForAID = Ini.GetStringArray(processorName, "ContactPinBypassAllowedForAID", new[] { "All" }).ToArray();
            CtlsPinBypassAllowedForAID = Ini.GetStringArray(processorName, "CtlsPinBypassAllowedForAID", new[] { "A000000003", "A000000025", "A000000004", "A000000152", "A000000065", "A000000324", "A000000098", "A000000333010102", "A000000333010103" }).ToArray();
            
            // These three are loaded only while still null, so dictionaries a caller assigned
            // through the public setters win over the INI. A second initialization also keeps the
            // first values.
            if (CvmByAidCtlsMsd == null) CvmByAidCtlsMsd = Ini.GetKeyDecimalPairs(processorName, "CtlsMsdCvmLimitsByAid", "*,0.00");
            if (CvmByAidCtlsEmv == null) CvmByAidCtlsEmv = Ini.GetKeyDecimalPairs(processorName, "CtlsEmvCvmLimitsByAid", processorDefaults.CtlsEmvCvmLimitsByAidDefault);
            if (CvmByBin == null) CvmByBin = Ini.GetKeyDecimalPairs(processorName, "SwipeCvmLimitsByBin", "*,0.00");

            // Reads its own "CtlsMsdAllowedForAid" key; when that key is absent the processor
            // default applies.
            CtlsMsdAllowedForAid = Ini.GetStringArray(processorName, "CtlsMsdAllowedForAid", processorDefaults.CtlsMsdAllowedForAid).ToArray();
            // Any value other than "debit" or "credit" ends up as Dual; see
            // GetCtlsMsdDualAidCardType.
            CtlsMsdDualAidCardType = GetCtlsMsdDualAidCardType(Ini, processorName);
            IsCtlsMsdDetectCardTypeByAid = Ini.GetBoolean(processorName, "CtlsMsdDetectCardTypeByAid", true);

            IsCommonDebitPinBypassToSignature = Ini.GetBoolean(processorName, "CommonDebitPinBypassToSignature", true);
            IsMsrDebitRequirePin = Ini.GetBoolean(processorName, "MsrDebitRequirePin", true);
            IsCashbackEnabledOnMsr = Ini.GetBoolean(processorName, "CashbackEnabledOnMsr", false);
            IsCashbackEnabledOnKeyed = Ini.GetBoolean(processorName, "CashbackEnabledOnKeyed", false);
            IsPromptForKeyedCardType = Ini.GetBoolean(processorName, "PromptForKeyedCardType", false);
            IsCommonDebitIgnoreSelectedCvm = Ini.GetBoolean(processorName, "CommonDebitIgnoreSelectedCvm", false);
            IsArcRequiredInCompletion = Ini.GetBoolean(processorName, "ArcRequiredInCompletion", processorDefaults.IsArcRequiredInCompletion);
            IsCashbackEnabledOnContactless = Ini.GetBoolean(processorName, "CashbackEnabledOnContactless", processorDefaults.IsCashbackEnabledOnContactless);
      
            // Defaults of 4 and 12; the two values are read independently and not checked against
            // each other.
            MinPinLength = Ini.GetInt(processorName, "MinPinLength", 4);
            MaxPinLength = Ini.GetInt(processorName, "MaxPinLength", 12);
            // Throws ErrorException if the tag list is missing or unparsable, which aborts
            // initialization after the settings above are already assigned.
            RequiredEmvTags = GetRequiredTags(Ini, processorName, processorDefaults.RequiredEmvTagsDefault);
            #endregion
        }

        /// <summary>
        /// Returns processor defaults
        /// </summary>
        /// <param name="processorSectionName"></param>
        /// <returns></returns>
        private ProcessorDefaults GetProcessorDefaults(string processorSectionName)
        {
            // The match is ordinal and case-sensitive, and several section names fall through to
            // one shared set. Any other name, including null, gets the default set.
            switch (processorSectionName)
            {
                case "Fiserv":
                case "FirstData":
                    
                    Log.Write("Processor specific settings configured for Fiserv processor.", Logger.RecordType.Information);
                    // Fields left out of an initializer, such as IsArcRequiredInCompletion here,
                    // stay false because ProcessorDefaults is a struct.
                    return new ProcessorDefaults
                    {
                        CashbackAllowedForAIDDefault = new[] { "Debit", "CommonDebit" },
                        CtlsEmvCvmLimitsByAidDefault = "A0000000043060,0.00;A0000000033010,0.00;A000000003,25.00;A000000098,25.00;A000000025,10.00;A000000065,0.00;*,50.00",
                        RequiredEmvTagsDefault = "4F,50,56,57,5A,82,84,87,8A,95,9A,9B,9C,5F24,5F2A,5F30,5F34,9F02,9F03,9F06,9F07,9F08,9F09,9F11,9F0D,9F0E,9F0F,9F10,9F12,9F1A,9F1E,9F21,9F26,9F27,9F33,9F34,9F35,9F36,9F37,9F39,9F3C,9F40,9F41,9F53,9F6E,9F7C,5F20,5F28,5F2D,5F56,71,72,91,9F60,9F61,9F66,9F67,9F5B",
                        CtlsMsdAllowedForAid = new[] { "A000000025"},
                        TipBeforeCardEntry = true
                    };

                case "FIS":
                case "Vantiv":
                case "WorldPay":

                    Log.Write("Processor specific settings configured for FIS processor.", Logger.RecordType.Information);
                    return new ProcessorDefaults
                    {
                        CashbackAllowedForAIDDefault = new[] { "Debit", "CommonDebit" },
                        CtlsEmvCvmLimitsByAidDefault = "A000000003,25.00;A000000098,25.00;A000000025,10.00;*,50.00", 
                        RequiredEmvTagsDefault = "9F02,9F26,82,9F36,9F27,84,9F10,9F33,9F1A,95,5F2A,9A,9C,9F37,9F40,9F03,4F,9F06,87,9F07,9F08,9F09,9F34,5F34,9F1E,9F0D,9F0E,9F0F,5F28,9F5B,9F39,9F35,9F53,9F41,9B,9F21,50,56,57,5A,8A,5F24,5F30,9F11,9F12,9F3C,9F6E,9F7C,5F20,5F2D,5F56,9F70",
                        CtlsMsdAllowedForAid = new[] { "A000000025" },
                        TipBeforeCardEntry = true
                    };
                case "TSYS":

                    Log.Write("Processor specific settings configured for TSYS processor.", Logger.RecordType.Information);
                    // This set also allows cashback for "Dual" AIDs and lists no contactless MSD
                    // AIDs, so CtlsMsdAllowedForAid is empty unless the INI sets it.
                    return new ProcessorDefaults
                    {
                        CashbackAllowedForAIDDefault = new[] { "Debit", "CommonDebit", "Dual" },
                        CtlsEmvCvmLimitsByAidDefault = "A000000003,25.00;A000000098,25.00;*,50.00",
                        RequiredEmvTagsDefault = "4F,50,56,57,5A,82,84,87,8A,95,9A,9B,9C,5F24,5F2A,5F30,5F34,9F02,9F03,9F06,9F07,9F08,9F09,9F11,9F0D,9F0E,9F0F,9F10,9F12,9F1A,9F1E,9F21,9F26,9F27,9F33,9F34,9F35,9F36,9F37,9F39,9F3C,9F40,9F41,9F53,9F6E,9F7C,5F20,5F28,5F2D,5F56,71,72,91,9F60,9F61,9F66,9F67,9F5B",
                        CtlsMsdAllowedForAid = new string[] {},
                        TipBeforeCardEntry = true
                    };
                case "Elavon":

                    Log.Write("Processor specific settings configured for FirstData processor.", Logger.RecordType.Information);
                    // The only set that turns on ARC in completion and contactless cashback by
                    // default.
                    return new ProcessorDefaults
                    {                       
                        CashbackAllowedForAIDDefault = new[] { "Debit", "CommonDebit", "Dual" },
                        CtlsEmvCvmLimitsByAidDefault = "A0000000043060,0.00;A0000000033010,0.00;A000000003,25.00;A000000098,25.00;A000000025,10.00;A000000065,0.00;*,50.00",
                        RequiredEmvTagsDefault = "4F,50,56,57,5A,82,84,87,8A,95,9A,9B,9C,5F24,5F2A,5F30,5F34,9F02,9F03,9F06,9F07,9F08,9F09,9F11,9F0D,9F0E,9F0F,9F10,9F12,9F1A,9F1E,9F21,9F26,9F27,9F33,9F34,9F35,9F36,9F37,9F39,9F3C,9F40,9F41,9F53,9F6E,9F7C,5F20,5F28,5F2D,5F56,71,72,91,9F60,9F61,9F66,9F67,9F5B",
                        CtlsMsdAllowedForAid = new[] { "A000000025"},
                        TipBeforeCardEntry = true,
                        IsArcRequiredInCompletion = true,
                        IsCashbackEnabledOnContactless = true
                    };

                default:

                    Log.Write("Processor specific settings configured with the Default settings.", Logger.RecordType.Information);
                    // An empty cashback list means IsCashbackAllowedForAID returns false for every
                    // AID unless the INI supplies entries.
                    return new ProcessorDefaults
                    {
                        CashbackAllowedForAIDDefault = new string[] {},
                        CtlsEmvCvmLimitsByAidDefault = "A000000003,25.00;A000000098,25.00;*,50.00",
                        RequiredEmvTagsDefault = "4F,50,56,57,5A,82,84,87,8A,95,9A,9B,9C,5F24,5F2A,5F30,5F34,9F02,9F03,9F06,9F07,9F08,9F09,9F11,9F0D,9F0E,9F0F,9F10,9F12,9F1A,9F1E,9F21,9F26,9F27,9F33,9F34,9F35,9F36,9F37,9F39,9F3C,9F40,9F41,9F53,9F6E,9F7C,5F20,5F28,5F2D,5F56,71,72,91,9F60,9F61,9F66,9F67,9F5B",
                        CtlsMsdAllowedForAid = new[] { "A000000025" },
                        TipBeforeCardEntry = true
                    };
            }
        }

        /// <summary>
        /// Returns required tags from ini file and verifies them
        /// </summary>
        private static int[] GetRequiredTags(IniConfig ini, string processorSectionName, string defaultEmvTags)
        {
            // The INI value, if present, replaces the processor default entirely rather than
            // adding to it.
            var emvTagsStr = ini.GetString(processorSectionName, "RequiredEmvTags", defaultEmvTags);
            if (emvTagsStr == null)
                throw new ErrorException("2", "Error",
                    $"The processor '{processorSectionName}' settings does not contain RequiredEmvTags.",
                    CommandStatusType.InternalFailure, "", "E");
            try
            {
                // RemoveEmptyEntries drops blanks from doubled or trailing commas. Each remaining
                // entry is trimmed and parsed as hexadecimal, so "9F02" becomes 0x9F02 = 40706. A
                // "0x" prefix is not accepted by NumberStyles.HexNumber and fails. An empty string
                // yields an empty array without an error.
                var emvTagsStrArray =
                    emvTagsStr.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                return
                    (emvTagsStrArray.Select(tag => int.Parse(tag.Trim(), NumberStyles.HexNumber))).ToArray();
            }
            catch (Exception ex)
            {
                // Any parse failure, such as a non-hex entry, is rethrown as ErrorException with
                // the original message appended.
                throw new ErrorException("2", "Error",
                    $"Failed to parse RequiredEmvTags of the processor '{processorSectionName}'. " + ex.Message,
                    CommandStatusType.InternalFailure, "", "E");
            }
        }

        /// <summary>
        /// Returns if CtlsMsdDualAidCardType
        /// </summary>
        private CardType GetCtlsMsdDualAidCardType(IniConfig ini, string processorSectionName)
        {
            // Lower-cased and trimmed before matching, so " Debit " selects Debit; the "prompt"
            // default, like any unrecognised text, falls through to Dual.
            string param = ini.GetString(processorSectionName, "CtlsMsdDualAidCardType", "prompt").Trim().ToLower();

            switch (param)
            {
                case "debit":
                    return CardType.Debit;

                case "credit":
                    return CardType.Credit;
            }
            return CardType.Dual;
        }


        /// <summary>
        /// Determines if cashback is allowed for particular AID
        /// </summary>
        /// <param name="aid"></param>
        /// <returns></returns>
        public bool IsCashbackAllowedForAID(string aid)
        {
            // A missing or empty rule list disallows cashback for every AID.
            if (CashbackAllowedForAID == null || CashbackAllowedForAID.Length == 0)
                return false;
            // True if any entry matches. Keyword entries compare the AID's card type from
            // GetCardTypeByAID, and "commondebit" asks TransConfig. Any entry also matches as a
            // case-insensitive AID prefix: entry "A000000025" allows aid "A00000002501".
            return this.CashbackAllowedForAID.Any(cashbackAidStr =>
            {
                var cashbackAidStrLower = cashbackAidStr.ToLower();
                return ((cashbackAidStrLower == "debit" && GetCardTypeByAID(aid) == CardType.Debit) ||
                    (cashbackAidStrLower == "dual" && GetCardTypeByAID(aid) == CardType.Dual)    ||
                    (cashbackAidStrLower == "credit" && GetCardTypeByAID(aid) == CardType.Credit) ||
                    (cashbackAidStrLower == "commondebit" && TransConfig.IsCommonDebitAID(aid)))  ||
                    aid.StartsWith(cashbackAidStrLower, StringComparison.InvariantCultureIgnoreCase);
            });
        }

        /// <summary>
        /// Determines if pin by pass is allowed for particular AID
        /// </summary>
        /// <param name="aid"></param>
        /// <param name="isContact"></param>
        /// <returns></returns>
        public bool IsPinBypassAllowedForAID(string aid, bool isContact)
        {
            // Each interface has its own rule list, and an empty list for that interface disallows
            // bypass outright.
            if (isContact && (ContactPinBypassAllowedForAID == null || ContactPinBypassAllowedForAID.Length == 0)) return false;
            if (!isContact && (CtlsPinBypassAllowedForAID == null || CtlsPinBypassAllowedForAID.Length == 0)) return false;

            return (isContact ? ContactPinBypassAllowedForAID : CtlsPinBypassAllowedForAID).Any(pinBypassAidStr =>
            {
                var pinBypassAidStrLower = pinBypassAidStr.ToLower();
                // Same matching as IsCashbackAllowedForAID, with "all" accepted as a match for any
                // AID.
                return (pinBypassAidStrLower == "all" ||
                    (pinBypassAidStrLower == "debit" && GetCardTypeByAID(aid) == CardType.Debit) ||
                    (pinBypassAidStrLower == "dual" && GetCardTypeByAID(aid) == CardType.Dual) ||
                    (pinBypassAidStrLower == "credit" && GetCardTypeByAID(aid) == CardType.Credit) ||
                    (pinBypassAidStrLower == "commondebit" && TransConfig.IsCommonDebitAID(aid)))  ||
                    aid.StartsWith(pinBypassAidStrLower, StringComparison.InvariantCultureIgnoreCase);
            });
        }

        /// <summary>
        /// Returns if it's dual, debit or just credit.
        /// </summary>
        /// <param name="aid"></param>
        /// <returns>CardType</returns>
        public CardType GetCardTypeByAID(string aid)
        {
            // Because && binds tighter than ||, this is Undefined when there are no lists at all
            // or both lists are null.
            if (DevDataLists == null || DevDataLists.DualAID == null && DevDataLists.DebitAID == null)
                return CardType.Undefined;

            // Dual is tested first, so an AID matching both lists is Dual. With the INI fallback
            // lists, aid "A0000000031010" is Dual and "A0000000032010" is Debit.
            if (DevDataLists.DualAID != null && DevDataLists.DualAID.Any(dualAid => aid.StartsWith(dualAid, StringComparison.InvariantCultureIgnoreCase)))
                return CardType.Dual;

            // Once any list exists, an AID matching neither list is Credit, not Undefined; for
            // example "A0000000651010" is Credit with the fallback lists.
            return (DevDataLists.DebitAID != null && DevDataLists.DebitAID.Any(debitAid => aid.StartsWith(debitAid, StringComparison.InvariantCultureIgnoreCase)))
                ? CardType.Debit : CardType.Credit;
        }

        /// <summary>
        /// Prepares and extends transactionData before transaction starts
        /// </summary>
        /// <param name="dataLists"></param>
        public void UpdateDataLists(DeviceDataLists dataLists)
        {
            // A null argument becomes an empty instance so the INI loader below has an object to
            // fill. Lists already present in the argument take priority over the INI.
            DevDataLists = dataLists ?? new DeviceDataLists();
            LoadDeviceDataListsFromIni();
        }

        /// <summary>
        /// Loads DeviceDataLists from ini file
        /// </summary>
        private void LoadDeviceDataListsFromIni()
        {
            // Before InitializeProcessorConfig runs there is no INI, and the lists stay exactly as
            // supplied, possibly null.
            if (Ini == null)
                return;

            // Read from the "DebitAID" section with key "AID", using the comma-separated fallback
            // when absent. Each entry is trimmed because matching is done with StartsWith.
            if (DevDataLists.DebitAID == null)
                DevDataLists.DebitAID = Ini.GetNumberedParamArray("DebitAID", "AID", "A0000000033010,A0000000032010,A0000000980840,A0000000043060,A0000000042203,A0000001524010,A000000333010101,A000000333010108,A0000006200620,A0000002771010").Select(aid => aid.Trim()).ToList();

            // Same as the debit list, for the "DualAID" section.
            if (DevDataLists.DualAID == null)
                DevDataLists.DualAID = Ini.GetNumberedParamArray("DualAID", "AID", "A0000000031010,A0000000041010,A0000001523010").Select(aid => aid.Trim()).ToList();
        }

        /// <summary>
        /// Gets CVM Limits for AIDs and bins
        /// </summary>
        /// <param name="aid"></param>
        /// <returns></returns>
        public decimal GetCtlsMsdCvmLimitByAid(string aid)
        {
            // Selects the contactless MSD table; the lookup itself is shared with the EMV variant.
            return GetCtlsCvmLimitByAid(aid, CvmByAidCtlsMsd);
        }

        /// <summary>
        /// Gets CVM Limits for AIDs and bins
        /// </summary>
        /// <param name="aid"></param>
        /// <returns></returns>
        public decimal GetCtlsEmvCvmLimitByAid(string aid)
        {
            // Selects the contactless EMV table built from the INI or the processor default.
            return GetCtlsCvmLimitByAid(aid, CvmByAidCtlsEmv);
        }

        /// <summary>
        /// Gets CVM Limits for AIDs and bins
        /// </summary>
        /// <param name="aid"></param>
        /// <param name="cvmLimits"></param>
        /// <returns></returns>
        public decimal GetCtlsCvmLimitByAid(string aid, Dictionary<string, decimal> cvmLimits)
        {
            // Return zero if aid is empty/null or too short
            if (String.IsNullOrEmpty(aid) || aid.Length < 6)
                return 0.00M;

            // Holds the "*" value once seen, so an AID with no prefix match gets the wildcard
            // limit, or 0.00 when the table has no "*".
            decimal result = 0.00M;

            // The first prefix that matches in enumeration order wins, so a specific key like
            // "A0000000033010" must come before the broader "A000000003". With the 0.00 / 25.00 /
            // "*" 50.00 default, aid "A0000000031010" gets 25.00 and "A0000001524010" gets 50.00.
            foreach (KeyValuePair<string, decimal> pair in cvmLimits)
            {
                if (pair.Key == "*")
                {
                    result = pair.Value;
                    continue;
                }

                // Comparing AIDs ignoring case
                if (aid.StartsWith(pair.Key, StringComparison.InvariantCultureIgnoreCase))
                    return pair.Value;
            }

            return result;
        }


        /// <summary>
        /// Gets CVM limit by BIN
        /// </summary>
        /// <param name="bin"></param>
        /// <returns></returns>
        public decimal GetCvmLimitByBin(string bin)
        {
            // Requires CvmByBin to be set by InitializeProcessorConfig. A BIN that is null or
            // shorter than six characters gets 0.00, even if the table has "*".
            decimal result = 0.00M;

            if (String.IsNullOrEmpty(bin) || bin.Length < 6)
                return result;

            foreach (KeyValuePair<string, decimal> pair in CvmByBin)
            {
                // A key without '-' is a prefix or wildcard; a key with '-' is treated as a
                // numeric range using its first two parts.
                var binRange = pair.Key.Split('-');
                if (binRange.Length == 1)
                {
                    var key = binRange[0].Trim();
                    // A key beginning with '*' only records the fallback value; it cannot match as
                    // a prefix, so the loop moves on.
                    if (key[0] == '*')
                        result = pair.Value;

                    if (bin.StartsWith(key))
                        return pair.Value;

                    continue;
                }
                // Range ends are compared by raw length before trimming; entries whose ends differ
                // in length are ignored.
                if (binRange[0].Length != binRange[1].Length)
                {
                    continue;
                }

                // binRange[0].Length == binRange[1].Length here
                var cmpLength = binRange[0].Length;
                // The range is compared against the BIN's leading digits of the same length. For
                // key "4000-4999" and bin "455555", "4555" is parsed and checked. A non-numeric
                // BIN prefix skips the range.
                if (Int32.TryParse(bin.Substring(0, cmpLength), out int binShorted))
                {
                    if (Int32.TryParse(binRange[0].Trim(), out int minBin) &&
                        Int32.TryParse(binRange[1].Trim(), out int maxBin))
                    {
                        // Both ends are inclusive, so "4000-4999" matches 4000 and 4999
                        // themselves.
                        if (binShorted >= minBin && binShorted <= maxBin)
                            return pair.Value;
                    }
                }
            }

            // No prefix or range matched: the "*" value if one was seen, otherwise 0.00.
            return result;
        }

        /// <summary>
        /// Default Processor Parameters
        /// </summary>
        private struct ProcessorDefaults
        {
            /// <summary>
            /// Fallbacks used only by InitializeProcessorConfig. Each string here uses the same
            /// format the corresponding INI key expects.
            /// </summary>
            public string[] CashbackAllowedForAIDDefault { get; set; }
            public string CtlsEmvCvmLimitsByAidDefault { get; set; }
            public string RequiredEmvTagsDefault { get; set; }
            public bool TipBeforeCardEntry { get; set; }
            /// <summary>
            /// Only one defaults set turns these two on; all other sets leave them false.
            /// </summary>
            public bool IsArcRequiredInCompletion { get; set; }
            public bool IsCashbackEnabledOnContactless { get; set; }
            public string[] CtlsMsdAllowedForAid { get; set; }
        }
    }
}
