/*
 * Enumerations describe how card data was entered, which chip decision a merchant requests, option
 * support states, and receipt and signature capture status. EntryMode, ReceiptStatus and
 * SignatureStatus add uppercase alias members that reuse an earlier member's value and Description
 * text, so both names convert to the same number.
 */
using System.ComponentModel;

namespace NorlaZa
{
    /// <summary>
    /// Entry mode for payment card data
    /// </summary>
    public enum EntryMode
    {
        [Description("Keyed")]
        Keyed = 0,

        [Description("Swiped")]
        Swiped = 1,

        [Description("Chip Read")]
        ChipRead = 2,

        [Description("Contactless Chip")]
        ContactlessChip = 3,

        [Description("Contactless MSR")]
        ContactlessMSR = 4,

        [Description("Fallback Swiped")]
        FallbackSwiped = 5,

        [Description("Fallback Keyed")]
        FallbackKeyed = 6,
        /// <summary>
        /// Aliases share the underlying value, so Enum.ToString on such a value may return either
        /// name, while matching Description text keeps the displayed label the same.
        /// </summary>
        [Description("Keyed")]
        KEYED = Keyed,
        [Description("Swiped")]
        MSR = Swiped,
        [Description("Chip Read")]
        ICC = ChipRead,
        [Description("Contactless Chip")]
        CTLS = ContactlessChip,
        [Description("Contactless MSR")]
        CTLS_MSR = ContactlessMSR,
    }

    /// <summary>
    /// With no explicit values, members take 0, 1 and 2 in declaration order, so reordering them
    /// changes the stored numbers.
    /// </summary>
    public enum MerchantDecision
    {
        RequestChipApproval,
        RequestOnlineTransaction,
        RequestChipDecline,
    }

    /// <summary>
    /// Support and enabled states for options
    /// </summary>
    public enum OptionState
    {
        /// <summary>
        /// NotSupported is -1 so that the default value 0 means Disabled.
        /// </summary>
        NotSupported = -1,
        Disabled = 0,
        Enabled = 1,
        AlwaysOn = 2,
        Unknown = 3,
        NotUsed = 4,
        Optional = 5,
        Required = 6,
    }

    /// <summary>
    /// Status of receipt capture
    /// </summary>
    public enum ReceiptStatus
    {
        [Description("NotNeeded")]
        NotNeeded = 0,

        [Description("Needed")]
        Needed = 1,

        [Description("Printed")]
        Printed = 2,
        [Description("Printed")]
        SUCCESS = Printed,
    }

    /// <summary>
    /// Status of signature capture
    /// </summary>
    public enum SignatureStatus
    {
        [Description("NotNeeded")]
        NotNeeded = 0,

        [Description("Needed")]
        Needed = 1,

        [Description("Captured")]
        Captured = 2,

        [Description("NotSupported")]
        NotSupported = 3,
        /// <summary>
        /// NONE, DELAYED and PRESENT equal 0, 1 and 2 respectively.
        /// </summary>
        [Description("NotNeeded")]
        NONE = NotNeeded,
        [Description("Needed")]
        DELAYED = Needed,
        [Description("Captured")]
        PRESENT = Captured,
    }
}
