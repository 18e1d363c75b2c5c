/*
 * Defines the terminal's EMV message family 33 as classes derived from CommandEMV, one class per
 * MESSAGE_ID. Each constructor passes its message id, a boolean flag and a CommandDirection to the
 * base. It then fills RequestParameterList with fixed control values plus caller data, or
 * ResponseParameterList with entries that carry only a PARAMETER_ID and wait for values. EMVStatus
 * also turns single-character status fields of a filled response into booleans, finding each field
 * by id. The two tag-data classes fill both lists in one constructor.
 */
using RBA_SDK;
using System.Collections.Generic;
using System.Linq;

namespace RaldaRio.Commands
{
    /// <summary>
    /// One class covers both directions of the 33.01 status message: the two-argument constructor
    /// builds an outgoing request, and the parameterless one builds a template for an incoming
    /// status that the properties below read.
    /// </summary>
    public class EMVStatus : CommandEMV
    {
        /// <summary>
        /// Only emvUpdateSteps and emvSuspendSteps come from the caller and go into P451 and P452
        /// unchanged, with no check of format, length or null; stepping control "00" and the two
        /// "0" flags are always sent as shown.
        /// </summary>
        public EMVStatus(string emvUpdateSteps, string emvSuspendSteps) : base(MESSAGE_ID.M33_01_EMV_STATUS, false, CommandDirection.ToDevice)
        {
            this.RequestParameterList = new List<CommandParameter>
            {
                new CommandParameter{ParameterId = PARAMETER_ID.P448_STEPPING_CONTROL, Value = "00"},
                new CommandParameter{ParameterId = PARAMETER_ID.P449_OPTIONS, Value = "0"},
                new CommandParameter{ParameterId = PARAMETER_ID.P450_HALT_ON_NEW_DISPLAY, Value = "0"},
                new CommandParameter{ParameterId = PARAMETER_ID.P451_EMV_UPDATE_STEPS, Value = emvUpdateSteps},
                new CommandParameter{ParameterId = PARAMETER_ID.P452_EMV_SUSPEND_STEPS, Value = emvSuspendSteps}
            };
        }

        /// <summary>
        /// Adds one entry for each id from P454 through P490, 37 in all, each with an id and no
        /// value. The properties below look entries up by ParameterId rather than by position, so
        /// the order here does not change what they return.
        /// </summary>
        public EMVStatus() : base(MESSAGE_ID.M33_01_EMV_STATUS, false, CommandDirection.FromDevice)
        {
            this.ResponseParameterList = new List<CommandParameter>
            {
                new CommandParameter {ParameterId = PARAMETER_ID.P454_TIMEOUT},
                new CommandParameter {ParameterId = PARAMETER_ID.P455_OPTIONS},
                new CommandParameter {ParameterId = PARAMETER_ID.P456_ORIGINAL_STEP},
                new CommandParameter {ParameterId = PARAMETER_ID.P457_ANSWER_OPTIONS},
                new CommandParameter {ParameterId = PARAMETER_ID.P458_ANSWER},
                new CommandParameter {ParameterId = PARAMETER_ID.P459_FILL},
                new CommandParameter {ParameterId = PARAMETER_ID.P460_TRANSACTION_STATUS},
                new CommandParameter {ParameterId = PARAMETER_ID.P461_FILL},
                new CommandParameter {ParameterId = PARAMETER_ID.P462_1ST_STEP},
                new CommandParameter {ParameterId = PARAMETER_ID.P463_2ND_STEP},
                new CommandParameter {ParameterId = PARAMETER_ID.P464_3RD_STEP},
                new CommandParameter {ParameterId = PARAMETER_ID.P465_FILL},
                new CommandParameter {ParameterId = PARAMETER_ID.P466_4TH_STEP},
                new CommandParameter {ParameterId = PARAMETER_ID.P467_5TH_STEP},
                new CommandParameter {ParameterId = PARAMETER_ID.P468_6TH_STEP},
                new CommandParameter {ParameterId = PARAMETER_ID.P469_FILL},
                new CommandParameter {ParameterId = PARAMETER_ID.P470_7TH_STEP},
                new CommandParameter {ParameterId = PARAMETER_ID.P471_8TH_STEP},
                new CommandParameter {ParameterId = PARAMETER_ID.P472_9TH_STEP},
                new CommandParameter {ParameterId = PARAMETER_ID.P473_FILL},
                new CommandParameter {ParameterId = PARAMETER_ID.P474_10TH_STEP},
                new CommandParameter {ParameterId = PARAMETER_ID.P475_11TH_STEP},
                new CommandParameter {ParameterId = PARAMETER_ID.P476_12TH_STEP},
                new CommandParameter {ParameterId = PARAMETER_ID.P477_FILL},
                new CommandParameter {ParameterId = PARAMETER_ID.P478_13TH_STEP},
                new CommandParameter {ParameterId = PARAMETER_ID.P479_14TH_STEP},
                new CommandParameter {ParameterId = PARAMETER_ID.P480_15TH_STEP},
                new CommandParameter {ParameterId = PARAMETER_ID.P481_FILL},
                new CommandParameter {ParameterId = PARAMETER_ID.P482_16TH_STEP},
                new CommandParameter {ParameterId = PARAMETER_ID.P483_17TH_STEP},
                new CommandParameter {ParameterId = PARAMETER_ID.P484_18TH_STEP},
                new CommandParameter {ParameterId = PARAMETER_ID.P485_19TH_STEP},
                new CommandParameter {ParameterId = PARAMETER_ID.P486_20TH_STEP},
                new CommandParameter {ParameterId = PARAMETER_ID.P487_FILL},
                new CommandParameter {ParameterId = PARAMETER_ID.P488_21TH_STEP},
                new CommandParameter {ParameterId = PARAMETER_ID.P489_22ND_STEP},
                new CommandParameter {ParameterId = PARAMETER_ID.P490_23RD_STEP},
            };
        }

        /// <summary>
        /// Every property below calls First, which throws InvalidOperationException if the list has
        /// no entry with that id, and a Value still null throws NullReferenceException on Equals.
        /// Build the instance with the parameterless constructor and fill it before reading. Here
        /// any P460 value except "-" counts as completed.
        /// </summary>
        public bool TransactionCompleted => this.ResponseParameterList.First(x => x.ParameterId == PARAMETER_ID.P460_TRANSACTION_STATUS).Value.Equals("-") ? false : true;
        /// <summary>
        /// string.Equals is ordinal and case-sensitive, so only an exact "A" matches. Example: a
        /// status of "D" makes TransactionCompleted and TransactionIsDeclined true and the other
        /// status checks false, while "-" makes all six false.
        /// </summary>
        public bool TransactionIsApproved => this.ResponseParameterList.First(x => x.ParameterId == PARAMETER_ID.P460_TRANSACTION_STATUS).Value.Equals("A") ? true : false;
        public bool TransactionIsCompleted => this.ResponseParameterList.First(x => x.ParameterId == PARAMETER_ID.P460_TRANSACTION_STATUS).Value.Equals("C") ? true : false;
        public bool TransactionIsDeclined => this.ResponseParameterList.First(x => x.ParameterId == PARAMETER_ID.P460_TRANSACTION_STATUS).Value.Equals("D") ? true : false;
        public bool TransactionIsError => this.ResponseParameterList.First(x => x.ParameterId == PARAMETER_ID.P460_TRANSACTION_STATUS).Value.Equals("E") ? true : false;
        public bool TransactionIsFallback => this.ResponseParameterList.First(x => x.ParameterId == PARAMETER_ID.P460_TRANSACTION_STATUS).Value.Equals("F") ? true : false;
        /// <summary>
        /// The "-" test marks a step as not reached: any other value in P462, even an unlisted
        /// letter, reads as selected.
        /// </summary>
        public bool ApplicationSelected => this.ResponseParameterList.First(x => x.ParameterId == PARAMETER_ID.P462_1ST_STEP).Value.Equals("-") ? false : true;
        /// <summary>
        /// P463 feeds two properties: "-" makes both false, "A" makes both true, and any other
        /// value gives confirmed but not accepted.
        /// </summary>
        public bool ApplicationConfirmed => this.ResponseParameterList.First(x => x.ParameterId == PARAMETER_ID.P463_2ND_STEP).Value.Equals("-") ? false : true;
        public bool ApplicationAccepted => this.ResponseParameterList.First(x => x.ParameterId == PARAMETER_ID.P463_2ND_STEP).Value.Equals("A") ? true : false;
        /// <summary>
        /// Same pattern on P466 as the application pair above: "A" sets both amount properties, "-"
        /// clears both, and any other value only confirms.
        /// </summary>
        public bool AmountConfirmed => this.ResponseParameterList.First(x => x.ParameterId == PARAMETER_ID.P466_4TH_STEP).Value.Equals("-") ? false : true;
        public bool AmountAccepted => this.ResponseParameterList.First(x => x.ParameterId == PARAMETER_ID.P466_4TH_STEP).Value.Equals("A") ? true : false;
        /// <summary>
        /// True for any P467 value other than "-"; no particular letter is checked.
        /// </summary>
        public bool LastPINTry => this.ResponseParameterList.First(x => x.ParameterId == PARAMETER_ID.P467_5TH_STEP).Value.Equals("-") ? false : true;
        /// <summary>
        /// P468 is checked for exactly "P" here and "B" on the next line; "-" or any other value
        /// leaves both false, so the two can never be true together.
        /// </summary>
        public bool OfflinePINEntered => this.ResponseParameterList.First(x => x.ParameterId == PARAMETER_ID.P468_6TH_STEP).Value.Equals("P") ? true : false;
        public bool OfflinePINBypassed => this.ResponseParameterList.First(x => x.ParameterId == PARAMETER_ID.P468_6TH_STEP).Value.Equals("B") ? true : false;
        /// <summary>
        /// Reads the P473_FILL entry, not a numbered step, and counts any value other than "-" as
        /// cancelled.
        /// </summary>
        public bool TransactionCancelled => this.ResponseParameterList.First(x => x.ParameterId == PARAMETER_ID.P473_FILL).Value.Equals("-") ? false : true;
        /// <summary>
        /// P474 drives this and FallbackAllowed: "I" makes both true, another non-dash value makes
        /// only UnreadableCard true, and "-" makes both false.
        /// </summary>
        public bool UnreadableCard => this.ResponseParameterList.First(x => x.ParameterId == PARAMETER_ID.P474_10TH_STEP).Value.Equals("-") ? false : true;
        public bool FallbackAllowed => this.ResponseParameterList.First(x => x.ParameterId == PARAMETER_ID.P474_10TH_STEP).Value.Equals("I") ? true : false;
        /// <summary>
        /// True for any P475 value other than "-".
        /// </summary>
        public bool CardOrApplicationBlocked => this.ResponseParameterList.First(x => x.ParameterId == PARAMETER_ID.P475_11TH_STEP).Value.Equals("-") ? false : true;
        /// <summary>
        /// P476 works like P474: "X" sets both ErrorDetected and ApplictionIsExpired, other
        /// non-dash values set only ErrorDetected.
        /// </summary>
        public bool ErrorDetected => this.ResponseParameterList.First(x => x.ParameterId == PARAMETER_ID.P476_12TH_STEP).Value.Equals("-") ? false : true;
        public bool ApplictionIsExpired => this.ResponseParameterList.First(x => x.ParameterId == PARAMETER_ID.P476_12TH_STEP).Value.Equals("X") ? true : false;
        /// <summary>
        /// Reads the P477_FILL entry and treats any value other than "-" as a premature removal.
        /// </summary>
        public bool PrematureCardRemoval => this.ResponseParameterList.First(x => x.ParameterId == PARAMETER_ID.P477_FILL).Value.Equals("-") ? false : true;
        /// <summary>
        /// True for any P478 value other than "-".
        /// </summary>
        public bool CardNoSupported => this.ResponseParameterList.First(x => x.ParameterId == PARAMETER_ID.P478_13TH_STEP).Value.Equals("-") ? false : true;
        /// <summary>
        /// SignatureRequested and the two properties after it all read P481_FILL.
        /// </summary>
        public bool SignatureRequested => this.ResponseParameterList.First(x => x.ParameterId == PARAMETER_ID.P481_FILL).Value.Equals("-") ? false : true;
        /// <summary>
        /// False when P481 is "-" or "S" and true for any other value. Example: "R" gives true here
        /// and also makes SignatureRequestIsPaper true, while "S" gives SignatureRequested true but
        /// this false.
        /// </summary>
        public bool SignatureRequestCompleted
        {
            get
            {
                string kk = this.ResponseParameterList.First(x => x.ParameterId == PARAMETER_ID.P481_FILL).Value;
                if (kk.Equals("-") || kk.Equals("S"))
                    return false;
                else
                    return true;
            }
        }
        public bool SignatureRequestIsPaper => this.ResponseParameterList.First(x => x.ParameterId == PARAMETER_ID.P481_FILL).Value.Equals("R") ? true : false;
        /// <summary>
        /// Only the exact text "1" in P483 means suspended; "-", "0" or anything else reads as not
        /// suspended.
        /// </summary>
        public bool EMVFlowSuspended => this.ResponseParameterList.First(x => x.ParameterId == PARAMETER_ID.P483_17TH_STEP).Value.Equals("1") ? true : false;
        /// <summary>
        /// The seven online PIN properties each test P484 for a different single letter (R, A, B,
        /// C, E, I, D), so at most one is true. "-" or an unlisted value makes all of them false.
        /// </summary>
        public bool OnlinePINRequested => this.ResponseParameterList.First(x => x.ParameterId == PARAMETER_ID.P484_18TH_STEP).Value.Equals("R") ? true : false;
        public bool OnlinePINAccepted => this.ResponseParameterList.First(x => x.ParameterId == PARAMETER_ID.P484_18TH_STEP).Value.Equals("A") ? true : false;
        public bool OnlinePINBypassed => this.ResponseParameterList.First(x => x.ParameterId == PARAMETER_ID.P484_18TH_STEP).Value.Equals("B") ? true : false;
        public bool OnlinePINCancelled => this.ResponseParameterList.First(x => x.ParameterId == PARAMETER_ID.P484_18TH_STEP).Value.Equals("C") ? true : false;
        public bool OnlinePINError => this.ResponseParameterList.First(x => x.ParameterId == PARAMETER_ID.P484_18TH_STEP).Value.Equals("E") ? true : false;
        public bool OnlinePINInvalid => this.ResponseParameterList.First(x => x.ParameterId == PARAMETER_ID.P484_18TH_STEP).Value.Equals("I") ? true : false;
        public bool OnlinePINDeclined => this.ResponseParameterList.First(x => x.ParameterId == PARAMETER_ID.P484_18TH_STEP).Value.Equals("D") ? true : false;
        /// <summary>
        /// Returns the raw P485 text without decoding, so callers may see "-" or any device value.
        /// It is the only EMVStatus property that is not a boolean.
        /// </summary>
        public string CurrentStep => this.ResponseParameterList.First(x => x.ParameterId == PARAMETER_ID.P485_19TH_STEP).Value;
        /// <summary>
        /// P488 is tested for "R" here and "C" on the next line; any other value, "-" included,
        /// makes both false.
        /// </summary>
        public bool CashbackRequested => this.ResponseParameterList.First(x => x.ParameterId == PARAMETER_ID.P488_21TH_STEP).Value.Equals("R") ? true : false;
        public bool CashbackCompleted => this.ResponseParameterList.First(x => x.ParameterId == PARAMETER_ID.P488_21TH_STEP).Value.Equals("C") ? true : false;
    }

    /// <summary>
    /// Incoming only: the class adds no properties, so callers read P493 from ResponseParameterList
    /// themselves after the values are filled.
    /// </summary>
    public class EMVTrack2EquivalentData : CommandEMV
    {
        public EMVTrack2EquivalentData() : base(MESSAGE_ID.M33_02_EMV_TRACK_2_EQUIVALENT_DATA, false, CommandDirection.FromDevice)
        {
            this.ResponseParameterList = new List<CommandParameter>
            {
                new CommandParameter {ParameterId = PARAMETER_ID.P491_TIMEOUT},
                new CommandParameter {ParameterId = PARAMETER_ID.P492_OPTIONS},
                new CommandParameter {ParameterId = PARAMETER_ID.P493_TRACK_2_EQUIVALENT_DATA}
            };
        }
    }

    /// <summary>
    /// Incoming only, like the track-2 class; the authorization payload arrives in P497 and is left
    /// for the caller to read.
    /// </summary>
    public class EMVAuthorizationRequest : CommandEMV
    {
        public EMVAuthorizationRequest() : base(MESSAGE_ID.M33_03_EMV_AUTHORIZATION_REQUEST, false, CommandDirection.FromDevice)
        {
            this.ResponseParameterList = new List<CommandParameter>
            {
                new CommandParameter {ParameterId = PARAMETER_ID.P495_TIMEOUT},
                new CommandParameter {ParameterId = PARAMETER_ID.P496_OPTIONS},
                new CommandParameter {ParameterId = PARAMETER_ID.P497_ONLINE_IST_DATA}
            };
        }
    }

    public class EMVAuthorizationResponse : CommandEMV
    {
        /// <summary>
        /// Unlike the other classes, this one passes the caller's emvTags to the base constructor
        /// together with the message id. All three request parameters are fixed: "00" for stepping
        /// control and "0" for both P500 and P501.
        /// </summary>
        public EMVAuthorizationResponse(List<EMVTag> emvTags) : base(MESSAGE_ID.M33_04_EMV_AUTHORIZATION_RESPONSE, emvTags, false, CommandDirection.ToDevice)
        {
            this.RequestParameterList = new List<CommandParameter>
            {
                new CommandParameter{ParameterId = PARAMETER_ID.P499_STEPPING_CONTROL, Value = "00"},
                new CommandParameter{ParameterId = PARAMETER_ID.P500_OPTIONS, Value = "0"},
                new CommandParameter{ParameterId = PARAMETER_ID.P501_ONLINE_IST_DATA, Value = "0"}
            };
        }
    }

    /// <summary>
    /// Incoming only; the confirmation code lands in P508 and no helper property reads it.
    /// </summary>
    public class EMVAuthorizationConfirmationResponse : CommandEMV
    {
        public EMVAuthorizationConfirmationResponse() : base(MESSAGE_ID.M33_05_EMV_AUTHORIZATION_CONFIRMATION_RESPONSE, false, CommandDirection.FromDevice)
        {
            this.ResponseParameterList = new List<CommandParameter>
            {
                new CommandParameter {ParameterId = PARAMETER_ID.P506_TIMEOUT},
                new CommandParameter {ParameterId = PARAMETER_ID.P507_OPTIONS},
                new CommandParameter {ParameterId = PARAMETER_ID.P508_CONFIRMATION_CODE}
            };
        }
    }

    public class EMVTerminalCapabilities : CommandEMV
    {
        /// <summary>
        /// Outgoing form: the caller's tag string goes unchanged into P519; the other three values
        /// are fixed.
        /// </summary>
        public EMVTerminalCapabilities(string tag) : base(MESSAGE_ID.M33_07_EMV_TERMINAL_CAPABILITIES, false, CommandDirection.ToDevice)
        {
            this.RequestParameterList = new List<CommandParameter>
            {
                new CommandParameter{ParameterId = PARAMETER_ID.P516_STEPPING_CONTROL, Value = "00"},
                new CommandParameter{ParameterId = PARAMETER_ID.P517_OPTIONS, Value = "0"},
                new CommandParameter{ParameterId = PARAMETER_ID.P518_INF, Value = "0"},
                new CommandParameter{ParameterId = PARAMETER_ID.P519_TERMINAL_CAPABILITIES, Value = tag}
            };
        }

        /// <summary>
        /// Incoming form of the same message, expecting the device's terminal capabilities back in
        /// P522.
        /// </summary>
        public EMVTerminalCapabilities() : base(MESSAGE_ID.M33_07_EMV_TERMINAL_CAPABILITIES, false, CommandDirection.FromDevice)
        {
            this.ResponseParameterList = new List<CommandParameter>
            {
                new CommandParameter {ParameterId = PARAMETER_ID.P520_TIMEOUT},
                new CommandParameter {ParameterId = PARAMETER_ID.P521_OPTIONS},
                new CommandParameter {ParameterId = PARAMETER_ID.P522_TERMINAL_CAPABILITIES}
            };
        }
    }

    public class EMVSetVariables : CommandEMV
    {
        public EMVSetVariables() : base(MESSAGE_ID.M33_08_EMV_SET_VARIABLES, false, CommandDirection.ToDevice)
        {
            throw new System.NotImplementedException($"'{nameof(EMVSetVariables)}' [{nameof(MESSAGE_ID)}.{MESSAGE_ID.M33_08_EMV_SET_VARIABLES}].");
        }
    }

    public class EMVSetTagData : CommandEMV
    {
        /// <summary>
        /// Chains to the two-argument constructor with null for the tag list, so both overloads
        /// build the same two parameter lists.
        /// </summary>
        public EMVSetTagData(EMVCommandType emvCommandType) : this(emvCommandType, null)
        {
        }

        /// <summary>
        /// Fills the request and the expected response in one instance, so the same object is both
        /// sent and read back. The base flag is true here, as it is for EMVGetTagData.
        /// </summary>
        public EMVSetTagData(EMVCommandType emvCommandType, List<EMVTag> emvTags) : base(MESSAGE_ID.M33_09_EMV_SET_TAG_DATA, true, CommandDirection.ToDevice)
        {
            this.RequestParameterList = new List<CommandParameter>
            {
                new CommandParameter{ParameterId = PARAMETER_ID.P533_STEPPING_CONTROL, Value = "00"},
                new CommandParameter{ParameterId = PARAMETER_ID.P534_OPTIONS, Value = "0"},
                new CommandParameter{ParameterId = PARAMETER_ID.P535_INF, Value = "0"},
                new CommandParameter{ParameterId = PARAMETER_ID.P536_EMV_COMMAND, Value = emvCommandType.ToString()}
            };

            this.ResponseParameterList = new List<CommandParameter>
            {
                new CommandParameter {ParameterId = PARAMETER_ID.P538_TIMEOUT},
                new CommandParameter {ParameterId = PARAMETER_ID.P539_OPTIONS},
                new CommandParameter {ParameterId = PARAMETER_ID.P540_EMV_COMMAND}
            };
        }
    }

    public class EMVGetTagData : CommandEMV
    {
        /// <summary>
        /// The tags string goes into P545 exactly as given, with no splitting or validation. The
        /// requested data is expected back in P549, next to the command echo in P548.
        /// </summary>
        public EMVGetTagData(EMVCommandType emvCommandType, string tags) : base(MESSAGE_ID.M33_10_EMV_GET_TAG_DATA, true, CommandDirection.ToDevice)
        {
            this.RequestParameterList = new List<CommandParameter>
            {
                new CommandParameter{ParameterId = PARAMETER_ID.P541_STEPPING_CONTROL, Value = "00"},
                new CommandParameter{ParameterId = PARAMETER_ID.P542_OPTIONS, Value = "0"},
                new CommandParameter{ParameterId = PARAMETER_ID.P543_INF, Value = "0"},
                new CommandParameter{ParameterId = PARAMETER_ID.P544_EMV_COMMAND, Value = emvCommandType.ToString()},
                new CommandParameter{ParameterId = PARAMETER_ID.P545_TAGS, Value = tags}
            };

            this.ResponseParameterList = new List<CommandParameter>
            {
                new CommandParameter {ParameterId = PARAMETER_ID.P546_TIMEOUT},
                new CommandParameter {ParameterId = PARAMETER_ID.P547_OPTIONS},
                new CommandParameter {ParameterId = PARAMETER_ID.P548_EMV_COMMAND},
                new CommandParameter {ParameterId = PARAMETER_ID.P549_TAGS}
            };
        }
    }
}
