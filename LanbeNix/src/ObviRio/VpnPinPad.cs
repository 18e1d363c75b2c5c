/*
 * Holds one pin pad record as thirty-seven string fields, each exposed through a property that
 * reads and writes its backing field with no check or conversion. Arrays of these records reach
 * GetClientVpnPinPadsReply.VpnPinPads when that reply's DataBlock setter hands its text to
 * ResponseParser.ParseVpnPinPads. The reply's DataBlock getter always returns an empty string, so
 * parsed pads can only be read back through VpnPinPads. The DebuggerDisplay string names id,
 * DLLclass, clientid and vpn_id as member names inside a string, so renaming any of those four
 * does not break the build; the debugger shows an evaluation error instead.
 */
namespace ObviRio
{
    /// <summary> Maps to the function in the client VPN pin pads web service </summary> 
    [System.Diagnostics.DebuggerDisplay("Id: {id,nq}; DllClass: {DLLclass,nq}; ClientId: {clientid,nq}; VpnId: {vpn_id,nq}")]  
    public class VpnPinPad
    {
        /// <summary>
        /// Every field starts as null and stays null until its setter runs, so a record filled
        /// without a value for some key returns null, not an empty string, from that property.
        /// </summary>
        private string _id;
        /// <summary>
        /// Kept as text like every other field, so any yes/no or numeric reading of it has to be
        /// parsed by the caller; no member here converts it.
        /// </summary>
        private string _alive;
        private string _pinpad_aliasname;
        private string _clientid   ;
        private string _siteid      ;
        private string _owners_username ;
        /// <summary>
        /// Has the same string type as GetClientVpnPinPadsRequest.vpn_id, so the two can be matched
        /// with ==, which compares ordinally and is case-sensitive.
        /// </summary>
        private string _vpn_id      ;
        private string _DLLclass    ;
        /// <summary>
        /// Stored as text, so a caller that needs a number must parse it, and an empty or
        /// non-numeric value only fails at that parse, not when the record is filled.
        /// </summary>
        private string _port        ;
        /// <summary>
        /// No boolean parse happens here, so whatever spelling the source used passes through
        /// unchanged and each caller must decide how to read it.
        /// </summary>
        private string _ssl;
        /// <summary>
        /// The cfg_ fields from here through _cfg_quickchip are plain text settings; nothing in
        /// this class groups, defaults or validates them, and an unset one reads as null.
        /// </summary>
        private string _cfg_tip     ;
        private string _cfg_PINdebit;
        private string _cfg_credit;
        private string _cfg_gift    ;
        private string _cfg_loyalty ;
        private string _cfg_cashback;
        private string _cfg_surcharge;
        private string _cfg_convenienceFee  ;
        private string _cfg_totals          ;
        private string _cfg_signature   ;
        private string _cfg_receipt     ;
        private string _cfg_emvEnabled  ;
        private string _cfg_swipeEnabled;
        private string _cfg_contactlessMode;
        private string _cfg_emvMerchantDecision;
        private string _cfg_emvConnectivityStatus   ;
        /// <summary>
        /// Held as a string, so comparing it with another string is ordinal, not numeric: "9" sorts
        /// after "10". Convert it to a number before using it in any amount comparison.
        /// </summary>
        private string _cfg_swipeReceiptThreshold   ;
        private string _cfg_cvv2prompt  ;
        private string _cfg_zipprompt    ;
        private string _cfg_addressprompt  ;
        private string _cfg_requireEncryption   ;
        private string _cfg_emvRefundEnabled        ;
        /// <summary>
        /// The same rule applies as for the swipe receipt threshold: parse the text to a number
        /// before comparing it as an amount.
        /// </summary>
        private string _cfg_NOCVM_SignatureThreshold;
        private string _cfg_EBT         ;
        private string _cfg_FoodStamps  ;
        private string _cfg_WIC         ;
        /// <summary>
        /// Adding a setting takes a field plus a matching property. Because the DebuggerDisplay
        /// string lists only four members, no setting field, this one included, appears in the
        /// debugger summary.
        /// </summary>
        private string _cfg_quickchip   ;

        /// <summary> id </summary> 
        public string id { get { return _id; } set { _id = value; } }

        /// <summary> alive </summary> 
        public string alive { get { return _alive; } set { _alive = value; } }

        /// <summary> pinpad_aliasname </summary> 
        public string pinpad_aliasname { get { return _pinpad_aliasname; } set { _pinpad_aliasname = value; } }

        /// <summary> clientid </summary> 
        public string clientid { get { return _clientid; } set { _clientid = value; } }

        /// <summary> siteid </summary> 
        public string siteid { get { return _siteid; } set { _siteid = value; } }

        /// <summary> owners_username </summary> 
        public string owners_username { get { return _owners_username; } set { _owners_username = value; } }

        /// <summary> vpn_id </summary> 
        public string vpn_id { get { return _vpn_id; } set { _vpn_id = value; } }

        /// <summary> DLLclass </summary> 
        public string DLLclass { get { return _DLLclass; } set { _DLLclass = value; } }

        /// <summary> port </summary> 
        public string port { get { return _port; } set { _port = value; } }

        /// <summary> ssl </summary> 
        public string ssl { get { return _ssl; } set { _ssl = value; } }

        /// <summary> cfg_tip </summary> 
        public string cfg_tip { get { return _cfg_tip; } set { _cfg_tip = value; } }

        /// <summary> cfg_PINdebit </summary> 
        public string cfg_PINdebit { get { return _cfg_PINdebit; } set { _cfg_PINdebit = value; } }

        /// <summary> cfg_credit </summary> 
        public string cfg_credit { get { return _cfg_credit; } set { _cfg_credit = value; } }

        /// <summary> cfg_gift </summary> 
        public string cfg_gift { get { return _cfg_gift; } set { _cfg_gift = value; } }

        /// <summary> cfg_loyalty </summary> 
        public string cfg_loyalty { get { return _cfg_loyalty; } set { _cfg_loyalty = value; } }

        /// <summary> cfg_cashback </summary> 
        public string cfg_cashback { get { return _cfg_cashback; } set { _cfg_cashback = value; } }

        /// <summary> cfg_surcharge </summary> 
        public string cfg_surcharge { get { return _cfg_surcharge; } set { _cfg_surcharge = value; } }

        /// <summary> cfg_convenienceFee </summary> 
        public string cfg_convenienceFee { get { return _cfg_convenienceFee; } set { _cfg_convenienceFee = value; } }

        /// <summary> cfg_totals </summary> 
        public string cfg_totals { get { return _cfg_totals; } set { _cfg_totals = value; } }

        /// <summary> cfg_signature </summary> 
        public string cfg_signature { get { return _cfg_signature; } set { _cfg_signature = value; } }

        /// <summary> cfg_receipt </summary> 
        public string cfg_receipt { get { return _cfg_receipt; } set { _cfg_receipt = value; } }

        /// <summary> cfg_emvEnabled </summary> 
        public string cfg_emvEnabled { get { return _cfg_emvEnabled; } set { _cfg_emvEnabled = value; } }

        /// <summary> cfg_swipeEnabled </summary> 
        public string cfg_swipeEnabled { get { return _cfg_swipeEnabled; } set { _cfg_swipeEnabled = value; } }

        /// <summary> cfg_contactlessMode </summary> 
        public string cfg_contactlessMode { get { return _cfg_contactlessMode; } set { _cfg_contactlessMode = value; } }

        /// <summary> cfg_emvMerchantDecision </summary> 
        public string cfg_emvMerchantDecision { get { return _cfg_emvMerchantDecision; } set { _cfg_emvMerchantDecision = value; } }

        /// <summary> cfg_emvConnectivityStatus </summary> 
        public string cfg_emvConnectivityStatus { get { return _cfg_emvConnectivityStatus; } set { _cfg_emvConnectivityStatus = value; } }

        /// <summary> cfg_swipeReceiptThreshold </summary> 
        public string cfg_swipeReceiptThreshold { get { return _cfg_swipeReceiptThreshold; } set { _cfg_swipeReceiptThreshold = value; } }

        /// <summary> cfg_cvv2prompt </summary> 
        public string cfg_cvv2prompt { get { return _cfg_cvv2prompt; } set { _cfg_cvv2prompt = value; } }

        /// <summary> cfg_zipprompt </summary> 
        public string cfg_zipprompt { get { return _cfg_zipprompt; } set { _cfg_zipprompt = value; } }

        /// <summary> cfg_addressprompt </summary> 
        public string cfg_addressprompt { get { return _cfg_addressprompt; } set { _cfg_addressprompt = value; } }

        /// <summary> cfg_requireEncryption </summary> 
        public string cfg_requireEncryption { get { return _cfg_requireEncryption; } set { _cfg_requireEncryption = value; } }

        /// <summary> cfg_emvRefundEnabled </summary> 
        public string cfg_emvRefundEnabled { get { return _cfg_emvRefundEnabled; } set { _cfg_emvRefundEnabled = value; } }

        /// <summary> cfg_NOCVM_SignatureThreshold </summary> 
        public string cfg_NOCVM_SignatureThreshold { get { return _cfg_NOCVM_SignatureThreshold; } set { _cfg_NOCVM_SignatureThreshold = value; } }

        /// <summary> cfg_EBT </summary> 
        public string cfg_EBT { get { return _cfg_EBT; } set { _cfg_EBT = value; } }

        /// <summary> cfg_FoodStamps </summary> 
        public string cfg_FoodStamps { get { return _cfg_FoodStamps; } set { _cfg_FoodStamps = value; } }

        /// <summary> cfg_WIC </summary> 
        public string cfg_WIC { get { return _cfg_WIC; } set { _cfg_WIC = value; } }

        /// <summary> cfg_quickchip </summary> 
        public string cfg_quickchip { get { return _cfg_quickchip; } set { _cfg_quickchip = value; } }
    }
}
