/*
 * Holds one payment request as plain string fields and moves it between a request file and those
 * fields. Load records the file name, clears the fields and reads the text with two retry loops: a
 * normal read, then cUtilities.ReadLockedFileAllText, tuned by the four retry settings. It hands
 * non-empty text to FromXML, which clears again and pulls each value out by tag name, normalising
 * a few of them. ToXML writes the fields back under an XMLVPOS element, with hotel and charge
 * fields nested in a hotel element, and Save writes that text to disk. Every step logs through the
 * optional _Log delegate.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace VeldaTo {
    public class cXMLRequest {

        /// <summary>
        /// Each request value is kept as raw text, with no numeric or date parsing. Clear sets
        /// every one to an empty string, and both constructors reach Clear, so none starts out
        /// null.
        /// </summary>
        public string cardnumber;
        public string amount;
        public string expyear;
        public string expmonth;
        public string first_name;
        public string last_name;
        public string paymenttype;
        public string transtype;
        public string address;
        public string city;
        public string state;
        public string zip;
        public string country;
        public string phone;
        public string email;
        public string authcode;
        public string client_transref;
        public string cardpresent;
        public string allow_duplicates;
        public string allow_partial;
        public string businesscard;
        public string salestax;
        public string salestaxtype;
        public string surcharge;
        public string surchargeamount;
        public string po;
        public string shippingzip;
        public string gateid;
        public string printcopies;
        public string print_popup;
        public string siteid;
        public string blind_credit;

        // hotel fields
        public string chargetype;
        public string checkindate;
        public string checkintime;
        public string checkoutdate;
        public string checkouttime;
        public string folionumber;
        public string roomamount;
        public string roomrate;
        public string roomtax;
        public string roomratetax;
        public string roomnumber;
        public string noshow;
        public string days;

        // glcode data
        public string extraChargeRestaurant;
        public string extraChargeGiftShop;
        public string extraChargeMiniBar;
        public string extraChargeTelephone;
        public string extraChargeLaundry;
        public string extraChargeOther;
        public string prestigiousindicator;
        public string customercode;
        public string nonroomcharge;
        // InterMedia Configuration Items
        public string emv_enabled;
        public string contactless_mode;
        public string offer_cashback;
        public string pin_debit;
        public string confirm_totals;
        public string signature;

        // additional params

        public string autosubmit;
        public string requireEncryption;
        public string quickchip;
        // productid
        public string productid;

        /// <summary>
        /// Holds messages from the most recent request to read the file that failed to be read
        /// Is cleared to empty string on a successful read.
        /// </summary>
        public string last_load_exception = "";

        /// <summary>
        /// The Number of times that the read operation will 
        /// be attempted when there are errors in reading.
        /// </summary>
        public int ReadAttemptMax = 3;

        /// <summary>
        /// The delay between each consecutive read attempt following a file
        /// sharing voilation.
        /// </summary>
        public int ReadAttemptDelayInSeconds = 2;

        /// <summary>
        /// The Number of times that the no-lock read operation will 
        /// be attempted when there are errors in reading.
        /// </summary>
        public int ReadHundredthSecondsAttemptMax = 4;

        /// <summary>
        /// The delay, in hundredths of a second, between each consecutive
        /// no-lock read attempt.
        /// </summary>
        public int ReadHundredthSecondsAttemptDelay = 50;


        /// <summary>
        /// Set by Load before any reading, so Description can name the file even when the load
        /// fails. Clear does not reset it.
        /// </summary>
        public string XMLRequestFileName = "";

        /// <summary>
        /// Optional log sink; Log skips it when null, so the class works without logging.
        /// </summary>
        public delLog _Log = null;

        /// <summary>
        /// Overrides the retry defaults. readAttemptDelay is in seconds, while readAttemptDelay100
        /// is in hundredths of a second, so 50 means a 500 ms pause.
        /// </summary>
        public cXMLRequest(VeldaTo.delLog OnLog, int readAttemptMax, int readAttemptDelay,
                                                                 int readAttemptMax100, int readAttemptDelay100) {
            ReadAttemptMax = readAttemptMax;
            ReadAttemptDelayInSeconds = readAttemptDelay;
            ReadHundredthSecondsAttemptMax = readAttemptMax100;
            ReadHundredthSecondsAttemptDelay = readAttemptDelay100;
            this._Log = OnLog;
            Log("Request File Reading Configuration : max=" + readAttemptMax.ToString() +
                                                  " delay=" + readAttemptDelay.ToString() +
                                                  " nl_max=" + readAttemptMax100.ToString() +
                                                  " nl_delay=" + readAttemptDelay100.ToString());
            // Clear leaves every field as an empty string, so code reading an unloaded request
            // sees "" rather than null.
            this.Clear();
        }


        /// <summary>
        /// Parses the given text straight away through FromXML, which clears the fields itself;
        /// unlike the other constructor, it does not log the retry settings.
        /// </summary>
        public cXMLRequest(string xml,
                                 VeldaTo.delLog OnLog,
                                 int readAttemptMax, int readAttemptDelay,
                                 int readAttemptMax100, int readAttemptDelay100) {
            ReadAttemptMax = readAttemptMax;
            ReadAttemptDelayInSeconds = readAttemptDelay;
            ReadHundredthSecondsAttemptMax = readAttemptMax100;
            ReadHundredthSecondsAttemptDelay = readAttemptDelay100;
            this._Log = OnLog;
            this.FromXML(xml);
        }

        /// <summary>
        /// Every method logs through here so a null delegate is tolerated in one place.
        /// </summary>
        public void Log(string message) {
            if (_Log != null) {
                this._Log(message);
            }
        }

        /// <summary>
        /// Resets only the request values; XMLRequestFileName, last_load_exception and the retry
        /// settings keep their values.
        /// </summary>
        public void Clear() {
            Log("Calling XMLRequest.Clear()");
            this.cardnumber = "";
            this.amount = "";
            this.expyear = "";
            this.expmonth = "";
            this.first_name = "";
            this.last_name = "";
            this.paymenttype = "";
            this.transtype = "";
            this.address = "";
            this.city = "";
            this.state = "";
            this.zip = "";
            this.country = "";
            this.phone = "";
            this.email = "";
            this.authcode = "";
            this.client_transref = "";
            this.cardpresent = "";
            this.allow_duplicates = "";
            this.allow_partial = "";
            this.businesscard = "";
            this.salestax = "";
            this.salestaxtype = "";
            this.surcharge = "";
            this.surchargeamount = "";
            this.po = "";
            this.shippingzip = "";
            this.gateid = "";
            this.printcopies = "";
            this.print_popup = "";
            this.siteid = "";
            this.blind_credit = "";

            this.chargetype = "";
            this.checkindate = "";
            this.checkintime = "";
            this.checkoutdate = "";
            this.checkouttime = "";
            this.folionumber = "";
            this.roomamount = "";
            this.roomrate = "";
            this.roomtax = "";
            this.roomratetax = "";
            this.roomnumber = "";
            this.noshow = "";
            this.days = "";

            this.extraChargeRestaurant = "";
            this.extraChargeGiftShop = "";
            this.extraChargeMiniBar = "";
            this.extraChargeTelephone = "";
            this.extraChargeLaundry = "";
            this.extraChargeOther = "";
            this.prestigiousindicator = "";
            this.customercode = "";
            this.nonroomcharge = "";

            this.emv_enabled = "";
            this.contactless_mode = "";
            this.offer_cashback = "";
            this.pin_debit = "";
            this.confirm_totals = "";
            this.signature = "";

            this.autosubmit = "";
            this.requireEncryption = "";

            this.quickchip = "";

            this.productid = "";
        }


        /// <summary>
        /// Clears first, so any tag missing from the text leaves the previous value replaced rather
        /// than kept. Each value is looked up by tag name with an empty string as the third
        /// argument.
        /// </summary>
        public void FromXML(string xml) {
            Log("Calling XMLRequest.FromXML()");
            this.Clear();
            this.cardnumber = cUtilities.XMLExtract(xml, "cardnumber", "");
            // Every minus sign is stripped, so "-12.50" is stored as "12.50".
            this.amount = cUtilities.XMLExtract(xml, "amount", "").Replace("-", "");
            this.expyear = cUtilities.XMLExtract(xml, "expyear", "");
            this.expmonth = cUtilities.XMLExtract(xml, "expmonth", "");
            this.first_name = cUtilities.XMLExtract(xml, "first_name", "");
            this.last_name = cUtilities.XMLExtract(xml, "last_name", "");
            this.paymenttype = cUtilities.XMLExtract(xml, "paymenttype", "");
            this.transtype = cUtilities.XMLExtract(xml, "transtype", "");
            this.address = cUtilities.XMLExtract(xml, "address", "");
            this.city = cUtilities.XMLExtract(xml, "city", "");
            this.state = cUtilities.XMLExtract(xml, "state", "");
            this.zip = cUtilities.XMLExtract(xml, "zip", "");
            this.country = cUtilities.XMLExtract(xml, "country", "");
            this.phone = cUtilities.XMLExtract(xml, "phone", "");
            this.email = cUtilities.XMLExtract(xml, "email", "");
            this.authcode = cUtilities.XMLExtract(xml, "authcode", "");
            this.client_transref = cUtilities.XMLExtract(xml, "client_transref", "");
            this.cardpresent = cUtilities.XMLExtract(xml, "cardpresent", "");
            this.allow_duplicates = cUtilities.XMLExtract(xml, "allow_duplicates", "");
            this.allow_partial = cUtilities.XMLExtract(xml, "allow_partial", "");
            this.businesscard = cUtilities.XMLExtract(xml, "businesscard", "");
            this.salestax = cUtilities.XMLExtract(xml, "salestax", "");
            this.salestaxtype = cUtilities.XMLExtract(xml, "salestaxtype", "");
            this.surcharge = cUtilities.XMLExtract(xml, "surcharge", "");
            this.surchargeamount = cUtilities.XMLExtract(xml, "surchargeamount", "");
            this.po = cUtilities.XMLExtract(xml, "po", "");
            this.shippingzip = cUtilities.XMLExtract(xml, "shippingzip", "");
            this.gateid = cUtilities.XMLExtract(xml, "gateid", "");
            // gateid is kept only when it parses as an Int32. "12" stays, while "A1", "" or
            // "3000000000" become "".
            int test = 0;
            if (!Int32.TryParse(this.gateid, out test))
                this.gateid = "";
            // print_copies is preferred; printcopies is consulted only when that result is blank
            // or whitespace. ToXML always writes print_copies.
            this.printcopies = cUtilities.XMLExtract(xml, "print_copies", "");
            if (String.IsNullOrWhiteSpace(this.printcopies)) {
                this.printcopies = cUtilities.XMLExtract(xml, "printcopies", "");
            }
            this.print_popup = cUtilities.XMLExtract(xml, "print_popup", "");
            this.siteid = cUtilities.XMLExtract(xml, "siteid", "");
            this.blind_credit = cUtilities.XMLExtract(xml, "blind_credit", "");
            this.chargetype = cUtilities.XMLExtract(xml, "chargetype", "");
            this.checkindate = cUtilities.XMLExtract(xml, "checkindate", "");
            this.checkintime = cUtilities.XMLExtract(xml, "checkintime", "");
            this.checkoutdate = cUtilities.XMLExtract(xml, "checkoutdate", "");
            this.checkouttime = cUtilities.XMLExtract(xml, "checkouttime", "");
            this.folionumber = cUtilities.XMLExtract(xml, "folionumber", "");
            this.roomamount = cUtilities.XMLExtract(xml, "roomamount", "");
            this.roomrate = cUtilities.XMLExtract(xml, "roomrate", "");
            this.roomtax = cUtilities.XMLExtract(xml, "roomtax", "");
            this.roomratetax = cUtilities.XMLExtract(xml, "roomratetax", "");
            this.roomnumber = cUtilities.XMLExtract(xml, "roomnumber", "");
            this.noshow = cUtilities.XMLExtract(xml, "noshow", "");
            this.days = cUtilities.XMLExtract(xml, "days", "");

            this.productid = cUtilities.XMLExtract(xml, "productid", "");

            this.extraChargeRestaurant = cUtilities.XMLExtract(xml, "extraChargeRestaurant", "");
            this.extraChargeGiftShop = cUtilities.XMLExtract(xml, "extraChargeGiftShop", "");
            this.extraChargeMiniBar = cUtilities.XMLExtract(xml, "extraChargeMiniBar", "");
            this.extraChargeTelephone = cUtilities.XMLExtract(xml, "extraChargeTelephone", "");
            this.extraChargeLaundry = cUtilities.XMLExtract(xml, "extraChargeLaundry", "");
            this.extraChargeOther = cUtilities.XMLExtract(xml, "extraChargeOther", "");
            this.prestigiousindicator = cUtilities.XMLExtract(xml, "prestigiousindicator", "");
            this.customercode = cUtilities.XMLExtract(xml, "customercode", "");
            this.nonroomcharge = cUtilities.XMLExtract(xml, "nonroomcharge", "");

            this.emv_enabled = cUtilities.XMLExtract(xml, "cfg_emvEnabled", "");
            this.contactless_mode = cUtilities.XMLExtract(xml, "cfg_contactlessMode", "");
            // Compared case-insensitively: "No" becomes "", "YES" becomes "EMV", and any other
            // value, such as "EMV" itself, passes through unchanged.
            if (this.contactless_mode.ToLower() == "no") {
                this.contactless_mode = "";
            } else if (this.contactless_mode.ToLower() == "yes") {
                this.contactless_mode = "EMV";
            }
            this.offer_cashback = cUtilities.XMLExtract(xml, "cfg_cashback", "");
            this.pin_debit = cUtilities.XMLExtract(xml, "cfg_PINdebit", "");
            // Falls back to a tag spelled with a trailing colon, only when the first lookup
            // returned exactly "".
            if (this.pin_debit == "") this.pin_debit = cUtilities.XMLExtract(xml, "cfg_PINdebit:", "");
            this.confirm_totals = cUtilities.XMLExtract(xml, "cfg_totals", "");
            this.signature = cUtilities.XMLExtract(xml, "cfg_signature", "");

            this.autosubmit = cUtilities.XMLExtract(xml, "autosubmit", "");
            // Unless the autosubmit value converts to true (false by default), it is replaced by
            // the auto_submit value, even when that is empty. For example, autosubmit "false" with
            // auto_submit "1" ends as "1".
            if (!cUtilities.safe_str_to_bool(this.autosubmit, false)) {
                this.autosubmit = cUtilities.XMLExtract(xml, "auto_submit", "");
            }
            this.requireEncryption = cUtilities.XMLExtract(xml, "cfg_requireEncryption", "");
            this.quickchip = cUtilities.XMLExtract(xml, "cfg_quickchip", "");
        }


        /// <summary>
        /// Builds the text Save writes. Every inner element is built with encode false; only the
        /// hotel wrapper and the XMLVPOS root receive the encode argument. Tag names match what
        /// FromXML reads, so a Save then Load round trip keeps the values FromXML already
        /// normalised, such as a stripped minus sign or "EMV".
        /// </summary>
        public string ToXML(bool encode = true) {
            Log("Calling XMLRequest.ToXML()");
            return cUtilities.xml("XMLVPOS", 
                            "\r\n"
                                + cUtilities.xml("cardnumber", this.cardnumber, 1, 0, false) + "\r\n"
                                + cUtilities.xml("amount", this.amount, 1, 0, false) + "\r\n"
                                + cUtilities.xml("expyear", this.expyear, 1, 0, false) + "\r\n"
                                + cUtilities.xml("expmonth", this.expmonth, 1, 0, false) + "\r\n"
                                + cUtilities.xml("first_name", this.first_name, 1, 0, false) + "\r\n"
                                + cUtilities.xml("last_name", this.last_name, 1, 0, false) + "\r\n"
                                + cUtilities.xml("paymenttype", this.paymenttype, 1, 0, false) + "\r\n"
                                + cUtilities.xml("transtype", this.transtype, 1, 0, false) + "\r\n"
                                + cUtilities.xml("address", this.address, 1, 0, false) + "\r\n"
                                + cUtilities.xml("city", this.city, 1, 0, false) + "\r\n"
                                + cUtilities.xml("state", this.state, 1, 0, false) + "\r\n"
                                + cUtilities.xml("zip", this.zip, 1, 0, false) + "\r\n"
                                + cUtilities.xml("country", this.country, 1, 0, false) + "\r\n"
                                + cUtilities.xml("phone", this.phone, 1, 0, false) + "\r\n"
                                + cUtilities.xml("email", this.email, 1, 0, false) + "\r\n"
                                + cUtilities.xml("authcode", this.authcode, 1, 0, false) + "\r\n"
                                + cUtilities.xml("client_transref", this.client_transref, 1, 0, false) + "\r\n"
                                + cUtilities.xml("cardpresent", this.cardpresent, 1, 0, false) + "\r\n"
                                + cUtilities.xml("allow_duplicates", this.allow_duplicates, 1, 0, false) + "\r\n"
                                + cUtilities.xml("allow_partial", this.allow_partial, 1, 0, false) + "\r\n"
                                + cUtilities.xml("businesscard", this.businesscard, 1, 0, false) + "\r\n"
                                + cUtilities.xml("salestax", this.salestax, 1, 0, false) + "\r\n"
                                + cUtilities.xml("salestaxtype", this.salestaxtype, 1, 0, false) + "\r\n"
                                + cUtilities.xml("surcharge", this.surcharge, 1, 0, false) + "\r\n"
                                + cUtilities.xml("surchargeamount", this.surchargeamount, 1, 0, false) + "\r\n"
                                + cUtilities.xml("po", this.po, 1, 0, false) + "\r\n"
                                + cUtilities.xml("shippingzip", this.shippingzip, 1, 0, false) + "\r\n"
                                + cUtilities.xml("gateid", this.gateid, 1, 0, false) + "\r\n"
                                + cUtilities.xml("print_copies", this.printcopies, 1, 0, false) + "\r\n"
                                + cUtilities.xml("print_popup", this.print_popup, 1, 0, false) + "\r\n"
                                + cUtilities.xml("siteid", this.siteid, 1, 0, false) + "\r\n"
                                + cUtilities.xml("blind_credit", this.blind_credit, 1, 0, false) + "\r\n"
                                + cUtilities.xml("autosubmit", this.autosubmit, 1, 0, false) + "\r\n"
                                + cUtilities.xml("productid", this.productid, 1, 0, false) + "\r\n"
                                + cUtilities.xml("cfg_emvEnabled", this.emv_enabled, 1, 0, false) + "\r\n"
                                + cUtilities.xml("cfg_contactlessMode", this.contactless_mode, 1, 0, false) + "\r\n"
                                + cUtilities.xml("cfg_cashback", this.offer_cashback, 1, 0, false) + "\r\n"
                                + cUtilities.xml("cfg_PINdebit", this.pin_debit, 1, 0, false) + "\r\n"
                                + cUtilities.xml("cfg_totals", this.confirm_totals, 1, 0, false) + "\r\n"
                                + cUtilities.xml("cfg_signature", this.signature, 1, 0, false) + "\r\n"
                                + cUtilities.xml("cfg_requireEncryption", this.requireEncryption, 1, 0, false) + "\r\n"
                                + cUtilities.xml("cfg_quickchip", this.quickchip, 1, 0, false) + "\r\n"
                                + cUtilities.xml("hotel",
                                                   "\r\n"
                                                   + cUtilities.xml("chargetype", this.chargetype, 2, 0, false) + "\r\n"
                                                   + cUtilities.xml("checkindate", this.checkindate, 2, 0, false) + "\r\n"
                                                   + cUtilities.xml("checkintime", this.checkintime, 2, 0, false) + "\r\n"
                                                   + cUtilities.xml("checkoutdate", this.checkoutdate, 2, 0, false) + "\r\n"
                                                   + cUtilities.xml("checkouttime", this.checkouttime, 2, 0, false) + "\r\n"
                                                   + cUtilities.xml("folionumber", this.folionumber, 2, 0, false) + "\r\n"
                                                   + cUtilities.xml("roomamount", this.roomamount, 2, 0, false) + "\r\n"
                                                   + cUtilities.xml("roomrate", this.roomrate, 2, 0, false) + "\r\n"
                                                   + cUtilities.xml("roomtax", this.roomtax, 2, 0, false) + "\r\n"
                                                   + cUtilities.xml("roomratetax", this.roomratetax, 2, 0, false) + "\r\n"
                                                   + cUtilities.xml("roomnumber", this.roomnumber, 2, 0, false) + "\r\n"
                                                   + cUtilities.xml("noshow", this.noshow, 2, 0, false) + "\r\n"
                                                   + cUtilities.xml("days", this.days, 2, 0, false) + "\r\n"
                                                   + cUtilities.xml("extraChargeRestaurant", this.extraChargeRestaurant, 2, 0, false) + "\r\n"
                                                   + cUtilities.xml("extraChargeGiftShop", this.extraChargeGiftShop, 2, 0, false) + "\r\n"
                                                   + cUtilities.xml("extraChargeMiniBar", this.extraChargeMiniBar, 2, 0, false) + "\r\n"
                                                   + cUtilities.xml("extraChargeTelephone", this.extraChargeTelephone, 2, 0, false) + "\r\n"
                                                   + cUtilities.xml("extraChargeLaundry", this.extraChargeLaundry, 2, 0, false) + "\r\n"
                                                   + cUtilities.xml("extraChargeOther", this.extraChargeOther, 2, 0, false) + "\r\n"
                                                   + cUtilities.xml("prestigiousindicator", this.prestigiousindicator, 2, 0, false) + "\r\n"
                                                   + cUtilities.xml("customercode", this.customercode, 2, 0, false) + "\r\n"
                                                   + cUtilities.xml("nonroomcharge", this.nonroomcharge, 2, 0, false) + "\r\n"
                                                   , 1, 0, encode)
                                , 0, 0, encode);
        }


        /// <summary>
        /// One-line summary for logs built from the file name and a few identifying fields; it
        /// leaves out cardnumber and the other values.
        /// </summary>
        public string Description() {
            return "XMLRequest (" + XMLRequestFileName
                           + ", " + this.paymenttype
                           + ", " + this.transtype
                           + ", " + this.amount
                           + ", " + this.gateid
                           + ", " + this.client_transref
                           + ")";
        }

        /// <returns>
        /// An empty string if the data was read.  A non-zero lenth string if there
        /// is a problem with the file.
        /// </returns>
        public string Load(string filename) {
            // The returned string doubles as the result: empty means success, and any text is the
            // accumulated error.
            string errors = "";
            // Recorded before reading so the name is available even when every attempt fails.
            this.XMLRequestFileName = filename;
            Log("Calling XMLRequest.Load(" + filename + ")");
            // Clearing up front means a failed load leaves every field empty rather than holding
            // data from an earlier request.
            this.Clear();
            string contents = "";
            // attempt counts failures only and is reset before the second loop, which has its own
            // limit.
            int attempt = 0;
            bool success = false;
            try {
                // A missing file skips both loops; contents stays empty, and the result becomes
                // "Xml Contents Are Blank ()".
                if (File.Exists(filename)) {
                    Log("File Exists");
                    // The do-while makes at least one attempt even if ReadAttemptMax is zero or
                    // less. With the defaults of 3 attempts and a 2 second delay, three failures
                    // cost 6 seconds of sleep, because the delay also follows the last failure.
                    do {
                        Log("REQ Read Attempt #" + (attempt + 1).ToString());
                        try {
                            contents = File.ReadAllText(filename);
                            Log("Read complete without Exception");
                            success = true;
                            // A successful read wipes any error recorded by an earlier failed
                            // attempt.
                            this.last_load_exception = "";
                            errors = "";
                        }
                        catch (Exception ex) {
                            contents = "";
                            errors = ex.Message + " (1)";
                            this.last_load_exception = "Exception During XmlRequest Load : " + ex.Message;
                            Log(this.last_load_exception);
                            attempt++;
                            if (this.ReadAttemptDelayInSeconds > 0) {
                                Log("Sleeping for " + ReadAttemptDelayInSeconds.ToString() + " seconds before next attempt");
                                Thread.Sleep(this.ReadAttemptDelayInSeconds * 1000);
                            }
                        }
                    } while (!success && (attempt < this.ReadAttemptMax));

                    // Runs only when every normal read failed, switching to
                    // cUtilities.ReadLockedFileAllText with its own retry count and delay.
                    if (!success) {
                        Log("No-Lock Req Read Failed " + attempt.ToString() + " Times.  Attempting To Bypass Other Process's File Lock");
                        attempt = 0;
                        // With the defaults of 4 attempts and a delay of 50, each failure sleeps
                        // 50 × 10 = 500 ms, so four failures cost 2 seconds.
                        do {
                            Log("REQ Read Attempt #" + (attempt + 1).ToString());
                            try {
                                contents = cUtilities.ReadLockedFileAllText(filename);
                                Log("No-Lock Read complete without Exception");
                                success = true;
                                this.last_load_exception = "";
                                errors = "";
                            }
                            catch (Exception ex) {
                                contents = "";
                                errors = ex.Message + " (1b)";
                                this.last_load_exception = "Exception During Req Load (NoLock) : " + ex.Message;
                                Log(this.last_load_exception);
                                attempt++;
                                if (this.ReadHundredthSecondsAttemptDelay > 0) {
                                    Log("Sleeping for " + ReadAttemptDelayInSeconds.ToString() + " seconds before next attempt");
                                    Thread.Sleep(this.ReadHundredthSecondsAttemptDelay * 10);
                                }
                            }
                        } while (!success && (attempt < this.ReadHundredthSecondsAttemptMax));
                    }
                    // The note is appended, so the message from the last failed attempt is kept in
                    // front of it.
                    if (!success) {
                        errors = errors + " File cannot be read";
                    }
                }

                // A file that was read but is empty is treated like an unreadable one. FromXML
                // runs only on non-empty text, so the fields stay cleared otherwise.
                if (contents.Length > 0) {
                    this.FromXML(contents);
                }
                else {
                    errors = "Xml Contents Are Blank (" + errors + ")";
                }
            }
            catch (Exception ex) {
                errors = ex.Message + " (2)";
                this.last_load_exception = "Exception During Request.Load(x) : " + ex.Message;
            }
            // Logs True only when errors is empty or whitespace, matching how callers should read
            // the return value.
            Log("XMLRequest.Load() returning "+ (String.IsNullOrWhiteSpace(errors) ? "True" : "False : "+errors));
            return errors;
        }

        /// <summary>
        /// Writes ToXML(false), so neither the hotel wrapper nor the root is encoded. WriteAllText
        /// replaces an existing file, and write failures are not caught here but reach the caller.
        /// </summary>
        public void Save(string filename) {
            Log("XMLRequest.Save() called.");
            Log("Writing XML Contents to " + filename);
            string contents = this.ToXML(false);
            File.WriteAllText(filename, contents);
            Log("XML Contents Written");
        }
    }
}
