/*
 * Reply types returned by a device plug-in, each derived from the abstract DeviceReply so that
 * every reply has response, responsecode and description. Most of them add nothing beyond that
 * shared base. DeviceConnectReply adds the device make and model, and DeviceTransactionReply holds
 * a transaction's outcome entirely as strings. Capabilities are kept in static fields of a nested
 * class rather than on a reply instance.
 */
namespace NorlaZa
{
    /// <summary>
    /// What every device reply carries: response ("Success", "Error", ...), its code and a description.
    /// </summary>
    public abstract class DeviceReply
    {
        /// <summary>
        /// All three are strings with no initial value, so they stay null until a plug-in sets
        /// them.
        /// </summary>
        public string response { get; set; }
        public string responsecode { get; set; }
        public string description { get; set; }
    }

    public class DeviceConnectReply : DeviceReply
    {
        public string deviceMake { get; set; }
        public string deviceModel { get; set; }
    }

    public class DeviceDisconnectReply : DeviceReply { }

    public class DeviceResetReply : DeviceReply { }

    public class DeviceRebootReply : DeviceReply { }

    public class DeviceDataReply : DeviceReply { }

    public class DevicePassThroughReply : DeviceReply { }

    public class DeviceTransactionCancelReply : DeviceReply { }

    /// <summary>
    /// Derives from DeviceFormReplyBase rather than directly from DeviceReply, so it can be passed
    /// to the Action&lt;DeviceFormReplyBase&gt; form callback alongside DeviceFormReply.
    /// </summary>
    public class DeviceFormLineItemReply : DeviceFormReplyBase { }

    /// <summary>
    /// Adds no instance members, so an instance carries only the base reply fields.
    /// </summary>
    public class DeviceCapabilitiesReply : DeviceReply
    {
        /// <summary>
        /// The capabilities of the connected device, as the host last read them.
        /// </summary>
        public static class DeviceCaps
        {
            /// <summary>
            /// These are static fields, so the process holds one set shared by every reply and
            /// caller, and each write replaces the value that all readers see.
            /// </summary>
            public static OptionState _credit, _debit, _gift, _loyalty, _checks;
            public static OptionState _keyed, _swiped, _emv, _PIN, _contactlessmsr, _contactlessemv;
            public static OptionState _surcharge, _tip, _cashback, _tax, _signature, _receipt;
            public static OptionState _customform, _customprompt, _customsignature;
            /// <summary>
            /// Null until set.
            /// </summary>
            public static string _carddata;
        }
    }

    public class DeviceTransactionReply : DeviceReply
    {
        /// <summary>
        /// Every result is a string, so amounts such as approvedamt stay as text and have to be
        /// parsed by the reader.
        /// </summary>
        public string approved { get; set; }
        public string approvedamt { get; set; }
        public string approvedhsaamt { get; set; }
        public string authcode { get; set; }
        public string avsreply { get; set; }
        public string bal { get; set; }
        public string bankid { get; set; }
        public string cardtype { get; set; }
        public string cashback { get; set; }
        public string conveniencefee { get; set; }
        public string conveniencefee_label { get; set; }
        public string corporatecardindicator { get; set; }
        public string cvv2reply { get; set; }
        public string entrymode { get; set; }
        public string expmonth { get; set; }
        public string expyear { get; set; }
        public string first6 { get; set; }
        public string firstname { get; set; }
        public string lastname { get; set; }
        public string gateid { get; set; }
        public string invoiceno { get; set; }
        public string keyed { get; set; }
        public string last4 { get; set; }
        public string pindebit { get; set; }
        public string processor_token { get; set; }
        public string receiptstatus { get; set; }
        public string signaturestatus { get; set; }
        public string responseurl { get; set; }
        public string surcharge { get; set; }
        public string tip { get; set; }
    }
}
