/*
 * Request and option types a host hands to a device plug-in for a sale. DeviceTransactionRequest
 * can be built empty, with its strings set to "", its ints at 0 and an empty industry_specifics.
 * It can also be copied from another request, and the copy gets its own dictionary. Both public
 * config classes get their starting values from ConfigDefaults.Set, which uses reflection, and
 * DeviceTransactionConfig can be copied member by member. InternalDeviceTransactionConfig combines
 * the options of both kinds of sale and has no constructor, so its values start as null.
 * DeviceDeferredAmountRequest carries amounts that are sent after a sale has begun.
 */
using System.Collections.Generic;

namespace NorlaZa
{
    /// <summary>
    /// A sale or other transaction a host asks the device to run. Every member holds a value (strings
    /// start empty), as Converters.FromObjectToDictionary reads each one.
    /// </summary>
    public class DeviceTransactionRequest
    {
        public string username { get; set; }
        public string password { get; set; }
        public string key { get; set; }
        public string product { get; set; }
        public string version { get; set; }
        public string deviceid { get; set; }
        public string transtype { get; set; }
        public string amount { get; set; }
        public string gratuity { get; set; }
        public string surcharge { get; set; }
        public string conveniencefee { get; set; }
        public string salestax { get; set; }
        public string salestaxtype { get; set; }
        public string allow_duplicates { get; set; }
        public string allow_partial { get; set; }
        public string authcode { get; set; }
        public string clerkname { get; set; }
        public string clienttransref { get; set; }
        public string comment { get; set; }
        public string company { get; set; }
        public string corporatecard { get; set; }
        public string po { get; set; }
        public string postype { get; set; }
        public string emvmode { get; set; }
        public string firstname { get; set; }
        public string lastname { get; set; }
        public string address { get; set; }
        public string city { get; set; }
        public string state { get; set; }
        public string zip { get; set; }
        public string country { get; set; }
        public string email { get; set; }
        public string phone { get; set; }
        /// <summary>
        /// The four ints are not set by the default constructor and so start at 0.
        /// </summary>
        public int clientid { get; set; }
        public int siteid { get; set; }
        public int priceid { get; set; }
        public int gateid { get; set; }
        /// <summary>
        /// The default constructor creates this empty and the copy constructor copies it, so a
        /// request built through either constructor never holds null here unless a caller assigns
        /// null.
        /// </summary>
        public Dictionary<string, string> industry_specifics { get; set; }

        /// <summary>
        /// Every string property is set to "" here, so any string property added to the class must
        /// also be added here, or it starts as null.
        /// </summary>
        public DeviceTransactionRequest()
        {
            username = "";
            password = "";
            key = "";
            product = "";
            version = "";
            deviceid = "";
            transtype = "";
            amount = "";
            gratuity = "";
            surcharge = "";
            conveniencefee = "";
            salestax = "";
            salestaxtype = "";
            allow_duplicates = "";
            allow_partial = "";
            authcode = "";
            clerkname = "";
            clienttransref = "";
            comment = "";
            company = "";
            corporatecard = "";
            po = "";
            postype = "";
            emvmode = "";
            firstname = "";
            lastname = "";
            address = "";
            city = "";
            state = "";
            zip = "";
            country = "";
            email = "";
            phone = "";
            industry_specifics = new Dictionary<string, string>();
        }

        /// <summary>
        /// Copies each member from source, which must not be null. Strings and ints can be shared
        /// as they are because strings are immutable. Any new property has to be added here as
        /// well, or the copy leaves it at null or 0.
        /// </summary>
        public DeviceTransactionRequest(DeviceTransactionRequest source)
        {
            username = source.username;
            password = source.password;
            key = source.key;
            product = source.product;
            version = source.version;
            deviceid = source.deviceid;
            transtype = source.transtype;
            amount = source.amount;
            gratuity = source.gratuity;
            surcharge = source.surcharge;
            conveniencefee = source.conveniencefee;
            salestax = source.salestax;
            salestaxtype = source.salestaxtype;
            allow_duplicates = source.allow_duplicates;
            allow_partial = source.allow_partial;
            authcode = source.authcode;
            clerkname = source.clerkname;
            clienttransref = source.clienttransref;
            comment = source.comment;
            company = source.company;
            corporatecard = source.corporatecard;
            po = source.po;
            postype = source.postype;
            emvmode = source.emvmode;
            firstname = source.firstname;
            lastname = source.lastname;
            address = source.address;
            city = source.city;
            state = source.state;
            zip = source.zip;
            country = source.country;
            email = source.email;
            phone = source.phone;
            clientid = source.clientid;
            siteid = source.siteid;
            priceid = source.priceid;
            gateid = source.gateid;
            // The entries are copied into a new dictionary, so adding or removing entries on the
            // copy leaves source unchanged. This throws ArgumentNullException when
            // source.industry_specifics is null.
            industry_specifics = new Dictionary<string, string>(source.industry_specifics);
        }
    }

    /// <summary>
    /// Options of a card-present sale: "1"/"0" switches, modes and thresholds, as text.
    /// </summary>
    public class DeviceTransactionConfig
    {
        /// <summary>
        /// Switches are held as strings such as "1" or "0" rather than as bool values, so readers
        /// compare them as text.
        /// </summary>
        public string cfg_credit { get; set; }
        public string cfg_gift { get; set; }
        public string cfg_loyalty { get; set; }
        public string cfg_EBT { get; set; }
        public string cfg_FoodStamps { get; set; }
        public string cfg_WIC { get; set; }
        public string cfg_tip { get; set; }
        public string cfg_surcharge { get; set; }
        public string cfg_convenienceFee { get; set; }
        public string cfg_convenienceFeeLabel { get; set; }
        public string cfg_totals { get; set; }
        public string cfg_signature { get; set; }
        public string cfg_receipt { get; set; }
        public string cfg_requireEncryption { get; set; }
        public string cfg_NOCVM_SignatureThreshold { get; set; }
        public string cfg_swipeReceiptThreshold { get; set; }
        public string cfg_PINdebit { get; set; }
        public string cfg_emvEnabled { get; set; }
        public string cfg_swipeEnabled { get; set; }
        public string cfg_contactlessMode { get; set; }
        public string cfg_cashback { get; set; }
        public string cfg_deferredAmount { get; set; }
        public string cfg_quickchip { get; set; }
        public string cfg_emvConnectivityStatus { get; set; }
        public string cfg_emvMerchantDecision { get; set; }

        public DeviceTransactionConfig()
        {
            // For example, cfg_credit becomes "0", cfg_EBT and cfg_contactlessMode become "None",
            // and cfg_convenienceFeeLabel becomes "".
            ConfigDefaults.Set(this);
        }

        /// <summary>
        /// Copies each of the 25 options straight from source without applying defaults first, so
        /// an option that is null in source is also null in the copy.
        /// </summary>
        public DeviceTransactionConfig(DeviceTransactionConfig source)
        {
            cfg_credit = source.cfg_credit;
            cfg_gift = source.cfg_gift;
            cfg_loyalty = source.cfg_loyalty;
            cfg_EBT = source.cfg_EBT;
            cfg_FoodStamps = source.cfg_FoodStamps;
            cfg_WIC = source.cfg_WIC;
            cfg_tip = source.cfg_tip;
            cfg_surcharge = source.cfg_surcharge;
            cfg_convenienceFee = source.cfg_convenienceFee;
            cfg_convenienceFeeLabel = source.cfg_convenienceFeeLabel;
            cfg_totals = source.cfg_totals;
            cfg_signature = source.cfg_signature;
            cfg_receipt = source.cfg_receipt;
            cfg_requireEncryption = source.cfg_requireEncryption;
            cfg_NOCVM_SignatureThreshold = source.cfg_NOCVM_SignatureThreshold;
            cfg_swipeReceiptThreshold = source.cfg_swipeReceiptThreshold;
            cfg_PINdebit = source.cfg_PINdebit;
            cfg_emvEnabled = source.cfg_emvEnabled;
            cfg_swipeEnabled = source.cfg_swipeEnabled;
            cfg_contactlessMode = source.cfg_contactlessMode;
            cfg_cashback = source.cfg_cashback;
            cfg_deferredAmount = source.cfg_deferredAmount;
            cfg_quickchip = source.cfg_quickchip;
            cfg_emvConnectivityStatus = source.cfg_emvConnectivityStatus;
            cfg_emvMerchantDecision = source.cfg_emvMerchantDecision;
        }
    }

    /// <summary>
    /// Options of a keyed (card not present) sale.
    /// </summary>
    public class DeviceKeyedTransactionConfig
    {
        public string cfg_credit { get; set; }
        public string cfg_gift { get; set; }
        public string cfg_loyalty { get; set; }
        public string cfg_EBT { get; set; }
        public string cfg_FoodStamps { get; set; }
        public string cfg_WIC { get; set; }
        public string cfg_tip { get; set; }
        public string cfg_surcharge { get; set; }
        public string cfg_convenienceFee { get; set; }
        public string cfg_convenienceFeeLabel { get; set; }
        public string cfg_totals { get; set; }
        public string cfg_signature { get; set; }
        public string cfg_receipt { get; set; }
        public string cfg_requireEncryption { get; set; }
        public string cfg_NOCVM_SignatureThreshold { get; set; }
        public string cfg_swipeReceiptThreshold { get; set; }
        public string cfg_addressprompt { get; set; }
        public string cfg_zipprompt { get; set; }
        public string cfg_cvv2prompt { get; set; }

        public DeviceKeyedTransactionConfig()
        {
            // This sets the same defaults as the other config, so the three prompt options
            // cfg_addressprompt, cfg_zipprompt and cfg_cvv2prompt also start at "0".
            ConfigDefaults.Set(this);
        }
    }

    /// <summary>
    /// What a host leaves unset is off: switches and thresholds "0", modes "None", labels empty.
    /// </summary>
    internal static class ConfigDefaults
    {
        /// <summary>
        /// Uses config.GetType() rather than a declared type, so one method serves both config
        /// classes. Every public property of the object must be a writable string, because SetValue
        /// throws for a property with no setter or of another type. Adding a non-string property to
        /// either config class would therefore make its constructor throw.
        /// </summary>
        internal static void Set(object config)
        {
            foreach (var property in config.GetType().GetProperties())
            {
                // The two exact-name checks come before the Label suffix test. A name ending in
                // "Label" gets "", and every other name gets "0". The trailing null is the index
                // argument, which is null because these properties are not indexers.
                property.SetValue(config, property.Name == "cfg_EBT" || property.Name == "cfg_contactlessMode" ? "None"
                    : property.Name.EndsWith("Label") ? "" : "0", null);
            }
        }
    }

    /// <summary>
    /// The options of either kind of sale in one object, as a plug-in runs them.
    /// </summary>
    public class InternalDeviceTransactionConfig
    {
        /// <summary>
        /// Holds the 25 options of DeviceTransactionConfig, the three prompt options of the keyed
        /// config and cfg_manualEnabled. It has no constructor and does not use ConfigDefaults, so
        /// each option is null until it is copied in or set.
        /// </summary>
        public string cfg_credit { get; set; }
        public string cfg_gift { get; set; }
        public string cfg_loyalty { get; set; }
        public string cfg_EBT { get; set; }
        public string cfg_FoodStamps { get; set; }
        public string cfg_WIC { get; set; }
        public string cfg_tip { get; set; }
        public string cfg_surcharge { get; set; }
        public string cfg_convenienceFee { get; set; }
        public string cfg_convenienceFeeLabel { get; set; }
        public string cfg_totals { get; set; }
        public string cfg_signature { get; set; }
        public string cfg_receipt { get; set; }
        public string cfg_requireEncryption { get; set; }
        public string cfg_NOCVM_SignatureThreshold { get; set; }
        public string cfg_swipeReceiptThreshold { get; set; }
        public string cfg_PINdebit { get; set; }
        public string cfg_emvEnabled { get; set; }
        public string cfg_swipeEnabled { get; set; }
        public string cfg_contactlessMode { get; set; }
        public string cfg_cashback { get; set; }
        public string cfg_deferredAmount { get; set; }
        public string cfg_quickchip { get; set; }
        public string cfg_emvConnectivityStatus { get; set; }
        public string cfg_emvMerchantDecision { get; set; }
        public string cfg_addressprompt { get; set; }
        public string cfg_zipprompt { get; set; }
        public string cfg_cvv2prompt { get; set; }
        /// <summary>
        /// This is the only option that appears in neither public config class.
        /// </summary>
        public string cfg_manualEnabled { get; set; }
    }

    /// <summary>
    /// The amount a host sends once it is known, while the device already reads the card.
    /// </summary>
    public class DeviceDeferredAmountRequest
    {
        /// <summary>
        /// The amounts are text and start as null, because the class has no constructor.
        /// </summary>
        public string amount { get; set; }
        public string gratuity { get; set; }
        public string surcharge { get; set; }
        public string conveniencefee { get; set; }
        public string conveniencefee_label { get; set; }
        /// <summary>
        /// The three switches are bool values rather than text and default to false, so a tip,
        /// surcharge or fee is not applied unless the host turns it on.
        /// </summary>
        public bool doTip { get; set; }
        public bool doSurcharge { get; set; }
        public bool doConvenienceFee { get; set; }
    }
}
