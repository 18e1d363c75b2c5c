/*
 * Holds one transaction answer as flat string fields and moves it between four forms: XML text, a
 * gateway request and reply, a device request and reply, and a file on disk. Clear sets every
 * field to an empty string, except approved, which becomes "U". FromXML and Load start from that
 * cleared state. The two transaction fill methods skip Clear and overwrite only the fields they
 * touch, so values from an earlier fill can survive. Both fill the request side first and the
 * reply side after, then set the receipt status, and on the gateway path also the signature
 * status, from the approved flag, the approved amount against a threshold, and whether a receipt
 * was printed or a signature captured. ToXML nests most fields under a datablock inside a reply
 * element, and Save writes that text to a side file before moving it over the target.
 */
using System;
using System.Linq;
using System.IO;
using NorlaZa;

namespace VeldaTo
{
    public class cXMLAnswer
    {
        /// <summary>
        /// ToXML writes response through responseurl directly under reply; every field from
        /// authcode on goes inside datablock.
        /// </summary>
        public string response;
        public string responsecode;
        public string description;
        public string responseurl;
        public string authcode;
        /// <summary>
        /// A blank value is always replaced by "U" in FromXML and in both transaction fill methods,
        /// and only a case-insensitive "Y" drives the status logic.
        /// </summary>
        public string approved;
        public string cvv2reply;
        public string avsreply;
        public string gateid;
        public string bankid;
        public string corporatecardindicator;
        public string invoiceno;
        public string firstname;
        public string lastname;
        /// <summary>
        /// After either transaction fill with a non-empty reply card type, this holds only its
        /// first character, while cardname keeps the full text.
        /// </summary>
        public string cardtype;
        public string last4;
        public string expmonth;
        public string expyear;
        public string processor_token;
        public string approvedhsaamt;
        public string approvedamt;
        public string bal;
        public string first_name; // from original request to help reconcile
        public string last_name; // from original request to help reconcile
        // new in V75
        public string transtype; // from original request to help reconcile
        public string cardname; // from reply, because transaction decision may change the card type
        public string first6; // from original request to help reconcile
        public string keyed; // from original request to help reconcile and generate data block
        public string entrymode; // from original request to help reconcile and generate data block
        public string pindebit; // from original request to help reconcile and generate data block
        // new in V123
        public string tip; // from original request to help reconcile and generate data block
        public string amount; // from original request to help reconcile and generate data block
        public string address; // from original request to help reconcile and generate data block
        public string city; // from original request to help reconcile and generate data block
        public string state; // from original request to help reconcile and generate data block
        public string zip; // from original request to help reconcile and generate data block
        public string country; // from original request to help reconcile and generate data block
        public string phone; // from original request to help reconcile and generate data block
        public string email; // from original request to help reconcile and generate data block
        public string declinestr; // from reply
        // new in V134
        public string cashback; // from reply
        public string signaturestatus; // no signature required, pending or signed
        public string receiptstatus; // no receipt required, pending or printed
        // new in 1005
        public string returncheckservicecharge; // from reply

        /// <summary>
        /// Starts from the cleared state, so approved reads "U" and every other field is an empty
        /// string rather than null.
        /// </summary>
        public cXMLAnswer()
        {
            Clear();
        }

        /// <summary>
        /// FromXML runs Clear before reading, so this constructor reaches the same starting state
        /// as the parameterless one before any tag is read.
        /// </summary>
        public cXMLAnswer(string xml)
        {
            FromXML(xml);
        }

        /// <summary>
        /// Empty strings rather than null let FromProcessTransaction call ToLower on pindebit and
        /// ToUpper on approved without null checks.
        /// </summary>
        public void Clear()
        {
            this.response = "";
            this.responsecode = "";
            this.description = "";
            this.responseurl = "";
            this.authcode = "";
            this.approved = "U";  // V127 - unknown instead of false
            this.cvv2reply = "";
            this.avsreply = "";
            this.gateid = "";
            this.bankid = "";
            this.corporatecardindicator = "";
            this.invoiceno = "";
            this.firstname = "";
            this.lastname = "";
            this.cardtype = "";
            this.last4 = "";
            this.expmonth = "";
            this.expyear = "";
            this.processor_token = "";
            this.approvedhsaamt = "";
            this.approvedamt = "";
            this.bal = "";
            this.first_name = ""; 
            this.last_name = ""; 
            // new in V75
            this.transtype = "";
            this.cardname = "";
            this.first6 = "";
            this.keyed = "";
            this.pindebit = "";
            this.entrymode = "";
            this.tip = "";
            this.amount = "";
            this.address = "";
            this.city = "";
            this.state = "";
            this.zip = "";
            this.country = "";
            this.phone = "";
            this.email = "";
            this.declinestr = "";
            // new in V134
            this.cashback = "";
            this.signaturestatus = "";
            this.receiptstatus = "";
            this.returncheckservicecharge = "";
        }

        /// <summary>
        /// Each field is read from the tag with the same name that ToXML writes. A tag renamed in
        /// one method must be renamed in the other, or that field is lost in the round trip through
        /// Save and Load.
        /// </summary>
        public void FromXML(string xml)
        {
            Clear();

            this.response = cUtilities.XMLExtract(xml, "response"); 
            this.responsecode = cUtilities.XMLExtract(xml, "responsecode"); 
            this.description = cUtilities.XMLExtract(xml, "description"); 
            this.responseurl = cUtilities.XMLExtract(xml, "responseurl"); 
            this.authcode = cUtilities.XMLExtract(xml, "authcode"); 
            this.approved = cUtilities.XMLExtract(xml, "approved"); 
            this.cvv2reply = cUtilities.XMLExtract(xml, "cvv2reply"); 
            this.avsreply = cUtilities.XMLExtract(xml, "avsreply"); 
            this.gateid = cUtilities.XMLExtract(xml, "gateid"); 
            this.bankid = cUtilities.XMLExtract(xml, "bankid"); 
            this.corporatecardindicator = cUtilities.XMLExtract(xml, "corporatecardindicator"); 
            this.invoiceno = cUtilities.XMLExtract(xml, "invoiceno"); 
            this.firstname = cUtilities.XMLExtract(xml, "firstname"); 
            this.lastname = cUtilities.XMLExtract(xml, "lastname"); 
            this.cardtype = cUtilities.XMLExtract(xml, "cardtype"); 
            this.last4 = cUtilities.XMLExtract(xml, "last4"); 
            this.expmonth = cUtilities.XMLExtract(xml, "expmonth"); 
            this.expyear = cUtilities.XMLExtract(xml, "expyear"); 
            this.processor_token = cUtilities.XMLExtract(xml, "processor_token"); 
            this.approvedhsaamt = cUtilities.XMLExtract(xml, "approvedhsaamt"); 
            this.approvedamt = cUtilities.XMLExtract(xml, "approvedamt"); 
            this.bal = cUtilities.XMLExtract(xml, "bal"); 
            this.first_name = cUtilities.XMLExtract(xml, "first_name"); 
            this.last_name = cUtilities.XMLExtract(xml, "last_name");
            // new in V75
            this.transtype = cUtilities.XMLExtract(xml, "transtype");
            this.cardname = cUtilities.XMLExtract(xml, "cardname");
            this.first6 = cUtilities.XMLExtract(xml, "first6");
            this.keyed = cUtilities.XMLExtract(xml, "keyed");
            this.pindebit = cUtilities.XMLExtract(xml, "pindebit");
            this.entrymode = cUtilities.XMLExtract(xml, "entrymode");
            this.tip = cUtilities.XMLExtract(xml, "tip");
            this.amount = cUtilities.XMLExtract(xml, "amount");
            this.address = cUtilities.XMLExtract(xml, "address");
            this.city = cUtilities.XMLExtract(xml, "city");
            this.state = cUtilities.XMLExtract(xml, "state");
            this.zip = cUtilities.XMLExtract(xml, "zip");
            this.country = cUtilities.XMLExtract(xml, "country");
            this.phone = cUtilities.XMLExtract(xml, "phone");
            this.email = cUtilities.XMLExtract(xml, "email");
            this.declinestr = cUtilities.XMLExtract(xml, "declinestr");
            // new in V134
            this.cashback = cUtilities.XMLExtract(xml, "cashback");
            this.signaturestatus = cUtilities.XMLExtract(xml, "signaturestatus");
            this.receiptstatus = cUtilities.XMLExtract(xml, "receiptstatus");
            // new in V1005
            this.returncheckservicecharge = cUtilities.XMLExtract(xml, "returncheckservicecharge");

            // A missing or blank approved tag gets the same unknown marker that Clear sets, so a
            // partial reply still reads "U".
            if (String.IsNullOrWhiteSpace(this.approved))
            {
                this.approved = "U";
            }
        }

        /// <summary>
        /// Either argument may be null, and that half is then skipped, leaving its fields as they
        /// were. The threshold is compared with the approved amount. receiptPrinted and
        /// signatureCaptured take precedence over it, but only for approved answers.
        /// </summary>
        public void FromProcessTransaction(TaldeTo.Transact.ProcessTransactionRequest req, TaldeTo.Transact.ProcessTransactionReply reply,
            bool receiptPrinted, bool signatureCaptured, double receiptThreshold)
        {
            if (req != null)
            {
                this.transtype = req.transtype;
                // Track data means the card was swiped, and a PIN block in either field marks it
                // as PIN debit. Example: trackdata set and pinblockdata set gives keyed "No" and
                // pindebit "Yes".
                if (req.trackdata.Length > 0)
                {
                    this.keyed = "No";
                    if (req.pinblock.Length > 0 || req.pinblockdata.Length > 0) this.pindebit = "Yes";
                    else this.pindebit = "No";
                    this.entrymode = Converters.FromEnumToString(EntryMode.Swiped);
                }
                else
                {
                    // In the keyed branch pindebit is never assigned. keyed becomes "Yes" only
                    // when a card number or a nonzero gateid was sent; otherwise both keep their
                    // earlier values.
                    if (req.cardnumber.Length > 0 || req.gateid != 0) this.keyed = "Yes";
                    this.entrymode = Converters.FromEnumToString(EntryMode.Keyed);
                }
                this.tip = req.gratuity;
                this.amount = req.amount;
                this.address = req.address;
                this.city = req.city;
                this.state = req.state;
                this.zip = req.zip;
                this.country = req.country;
                this.phone = req.phone;
                this.email = req.email;
                this.first_name = req.firstname;
                this.last_name = req.lastname;
                // This needs at least seven characters. Example: cardnumber "1234567890" gives
                // first6 "123456", while a six-character number leaves first6 unchanged.
                if(req.cardnumber != "" && req.cardnumber.Length > 6) this.first6 = req.cardnumber.Substring(0, 6);
            }
            if (reply != null)
            {
                this.response = reply.response;
                this.responsecode = reply.responsecode;
                this.description = reply.description;
                this.responseurl = reply.responseurl;
                this.authcode = reply.authcode;
                this.approved = String.IsNullOrWhiteSpace(reply.approved) ? "U" : reply.approved;  // V127 - unknown instead of false
                this.cvv2reply = reply.cvv2reply;
                this.avsreply = reply.avsreply;
                this.gateid = reply.gateid;
                this.bankid = reply.bankid;
                this.corporatecardindicator = reply.corporatecardindicator;
                this.invoiceno = reply.invoiceno;
                this.firstname = reply.firstname;
                this.lastname = reply.lastname;
                this.cardtype = reply.cardtype;
                this.expmonth = reply.expmonth;
                this.expyear = reply.expyear;
                this.processor_token = reply.processor_token;
                this.approvedhsaamt = reply.approvedhsaamt;
                this.approvedamt = reply.approvedamt;
                this.bal = reply.bal;
                // declinestr is filled from the reply's description, not from a separate reply
                // field, so both elements carry the same text.
                this.declinestr = reply.description;
                // new in V75
                this.last4 = reply.last4;
                this.cardname = reply.cardtype;
                // Example: a reply card type of "Visa" leaves cardname "Visa" and cardtype "V". An
                // empty reply card type leaves cardtype as the empty value copied a few lines
                // above.
                if (reply.cardtype.Length > 0) this.cardtype = reply.cardtype.Substring(0, 1);
                // v134 capturing of signature and receipt statuses
                bool doSignature = false;
                bool doReceipt = false;
                // Reads the pindebit value set from the request above, so the request block must
                // run first. With a null request it keeps whatever value the object already held,
                // which is "" after Clear. A PIN debit sale never asks for a signature, and
                // doReceipt stays false for it, so its receipt can never be Needed.
                if(this.pindebit.ToLower() == "yes")
                {
                    doSignature = false;
                }
                else
                {
                    // The approved amount is parsed with 0 passed as the fallback. Example: with
                    // threshold 25.00, an approvedamt of "30.00" sets both flags true and "24.99"
                    // sets both false. With a threshold of 0, every non-PIN sale whose amount
                    // parses to zero or more needs both.
                    double amt = cUtilities.safe_str_to_double(reply.approvedamt, 0);
                    doSignature = doReceipt = (amt >= receiptThreshold);
                }
                this.cashback = reply.cashback;
                this.returncheckservicecharge = reply.returncheckservicecharge;
                // Only "Y" in either case counts as approved. Declined and unknown ("U") answers
                // get NotNeeded for both statuses, whatever was printed or captured.
                if (this.approved.ToUpper() == "Y")
                {
                    // Captured or printed wins over the threshold, so a small sale that was still
                    // signed reads Captured, not NotNeeded.
                    if (signatureCaptured) this.signaturestatus = Converters.FromEnumToString(SignatureStatus.Captured);
                    else if (doSignature) this.signaturestatus = Converters.FromEnumToString(SignatureStatus.Needed);
                    else this.signaturestatus = Converters.FromEnumToString(SignatureStatus.NotNeeded);

                    if (receiptPrinted) this.receiptstatus = Converters.FromEnumToString(ReceiptStatus.Printed);
                    else if (doReceipt) this.receiptstatus = Converters.FromEnumToString(ReceiptStatus.Needed);
                    else this.receiptstatus = Converters.FromEnumToString(ReceiptStatus.NotNeeded);
                }
                else
                {
                    this.signaturestatus = Converters.FromEnumToString(SignatureStatus.NotNeeded);
                    this.receiptstatus = Converters.FromEnumToString(ReceiptStatus.NotNeeded);
                }
            }
        }

        /// <summary>
        /// On this device path, keyed, pindebit, first6 and entrymode come from the reply, not from
        /// request fields. With no signature parameter, signaturestatus is taken from the reply as
        /// it stands.
        /// </summary>
        public void FromHardwareProcessTransaction(DeviceTransactionRequest req, DeviceTransactionReply reply,
            bool receiptPrinted, double receiptThreshold)
        {
            if (req != null)
            {
                this.transtype = req.transtype;
                this.tip = req.gratuity;
                this.amount = req.amount;
                this.address = req.address;
                this.city = req.city;
                this.state = req.state;
                this.zip = req.zip;
                this.country = req.country;
                this.phone = req.phone;
                this.email = req.email;
                this.first_name = req.firstname;
                this.last_name = req.lastname;
            }
            if (reply != null)
            {
                this.response = reply.response;
                this.responsecode = reply.responsecode;
                this.description = reply.description;
                this.responseurl = reply.responseurl;
                this.authcode = reply.authcode;
                this.approved = String.IsNullOrWhiteSpace(reply.approved) ? "U" : reply.approved;  // V127 - unknown instead of false
                this.cvv2reply = reply.cvv2reply;
                this.avsreply = reply.avsreply;
                this.gateid = reply.gateid;
                this.bankid = reply.bankid;
                this.corporatecardindicator = reply.corporatecardindicator;
                this.invoiceno = reply.invoiceno;
                this.firstname = reply.firstname;
                this.lastname = reply.lastname;
                this.cardtype = reply.cardtype;
                this.expmonth = reply.expmonth;
                this.expyear = reply.expyear;
                this.processor_token = reply.processor_token;
                this.approvedhsaamt = reply.approvedhsaamt;
                this.approvedamt = reply.approvedamt;
                this.bal = reply.bal;
                this.declinestr = reply.description;
                this.keyed = reply.keyed;
                this.pindebit = reply.pindebit;
                this.first6 = reply.first6;
                this.last4 = reply.last4;
                this.entrymode = reply.entrymode;
                this.cardname = reply.cardtype;
                if (reply.cardtype.Length > 0) this.cardtype = reply.cardtype.Substring(0, 1);
                this.cashback = reply.cashback;
                this.signaturestatus = reply.signaturestatus;
                this.receiptstatus = reply.receiptstatus;
                // The receipt status is worked out here only when the device reply left it blank.
                // A value supplied by the device is kept even if receiptPrinted disagrees.
                if(String.IsNullOrWhiteSpace(this.receiptstatus))
                {
                    bool doReceipt = false;
                    // Unlike the gateway path, there is no PIN debit exception here, so any
                    // approved amount at or above the threshold leaves the receipt Needed until
                    // it is printed.
                    double amt = cUtilities.safe_str_to_double(reply.approvedamt, 0);
                    doReceipt = (amt >= receiptThreshold);
                    // Example: approved "y", amount "50.00", threshold 20 and no printed receipt
                    // gives Needed. The same amount with approved "N" gives NotNeeded.
                    if (this.approved.ToUpper() == "Y")
                    { 
                        if (receiptPrinted) this.receiptstatus = Converters.FromEnumToString(ReceiptStatus.Printed);
                        else if (doReceipt) this.receiptstatus = Converters.FromEnumToString(ReceiptStatus.Needed);
                        else this.receiptstatus = Converters.FromEnumToString(ReceiptStatus.NotNeeded);
                    }
                    else
                    {
                        this.receiptstatus = Converters.FromEnumToString(ReceiptStatus.NotNeeded);
                    }
                }
            }
        }

        /// <summary>
        /// structured adds CRLF breaks between elements, and encode is passed to every field call.
        /// The datablock and reply calls pass false because their content is already built markup
        /// and must not be encoded a second time.
        /// </summary>
        public string ToXML(bool structured = true, bool encode = true)
        {
            string nl = structured ? "\r\n" : "";

            string result = nl +
				cUtilities.xml("response", this.response, 1, 0, encode) + nl +
				cUtilities.xml("responsecode", this.responsecode, 1, 0, encode) + nl +
				cUtilities.xml("description", this.description, 1, 0, encode) + nl +
				cUtilities.xml("responseurl", this.responseurl, 1, 0, encode) + nl +
				cUtilities.xml("datablock", nl +
							   cUtilities.xml("authcode", this.authcode, 2, 0, encode) + nl +
							   cUtilities.xml("approved", this.approved, 2, 0, encode) + nl +
							   cUtilities.xml("cvv2reply", this.cvv2reply, 2, 0, encode) + nl +
							   cUtilities.xml("avsreply", this.avsreply, 2, 0, encode) + nl +
							   cUtilities.xml("gateid", this.gateid, 2, 0, encode) + nl +
							   cUtilities.xml("bankid", this.bankid, 2, 0, encode) + nl +
							   cUtilities.xml("corporatecardindicator", this.corporatecardindicator, 2, 0, encode) + nl +
							   cUtilities.xml("invoiceno", this.invoiceno, 2, 0, encode) + nl +
							   cUtilities.xml("firstname", this.firstname, 2, 0, encode) + nl +
							   cUtilities.xml("lastname", this.lastname, 2, 0, encode) + nl +
							   cUtilities.xml("cardtype", this.cardtype, 2, 0, encode) + nl +
							   cUtilities.xml("last4", this.last4, 2, 0, encode) + nl +
							   cUtilities.xml("expmonth", this.expmonth, 2, 0, encode) + nl +
							   cUtilities.xml("expyear", this.expyear, 2, 0, encode) + nl +
							   cUtilities.xml("processor_token", this.processor_token, 2, 0, encode) + nl +
							   cUtilities.xml("approvedhsaamt", this.approvedhsaamt, 2, 0, encode) + nl +
							   cUtilities.xml("approvedamt", this.approvedamt, 2, 0, encode) + nl +
							   cUtilities.xml("bal", this.bal, 2, 0, encode) + nl +
							   cUtilities.xml("first_name", this.first_name, 2, 0, encode) + nl +
							   cUtilities.xml("last_name", this.last_name, 2, 0, encode) + nl +
							   cUtilities.xml("transtype", this.transtype, 2, 0, encode) + nl +
							   cUtilities.xml("cardname", this.cardname, 2, 0, encode) + nl +
							   cUtilities.xml("first6", this.first6, 2, 0, encode) + nl +
							   cUtilities.xml("keyed", this.keyed, 2, 0, encode) + nl +
							   cUtilities.xml("pindebit", this.pindebit, 2, 0, encode) + nl +
							   cUtilities.xml("entrymode", this.entrymode, 2, 0, encode) + nl +
							   cUtilities.xml("tip", this.tip, 2, 0, encode) + nl +
							   cUtilities.xml("amount", this.amount, 2, 0, encode) + nl +
							   cUtilities.xml("address", this.address, 2, 0, encode) + nl +
							   cUtilities.xml("city", this.city, 2, 0, encode) + nl +
							   cUtilities.xml("state", this.state, 2, 0, encode) + nl +
							   cUtilities.xml("zip", this.zip, 2, 0, encode) + nl +
							   cUtilities.xml("country", this.country, 2, 0, encode) + nl +
							   cUtilities.xml("phone", this.phone, 2, 0, encode) + nl +
							   cUtilities.xml("email", this.email, 2, 0, encode) + nl +
							   cUtilities.xml("declinestr", this.declinestr, 2, 0, encode) + nl +
							   cUtilities.xml("cashback", this.cashback, 2, 0, encode) + nl +
							   cUtilities.xml("signaturestatus", this.signaturestatus, 2, 0, encode) + nl +
							   cUtilities.xml("receiptstatus", this.receiptstatus, 2, 0, encode) + nl +
							   cUtilities.xml("returncheckservicecharge", this.returncheckservicecharge, 2, 0, encode) + nl
							   ,
							   1, 1, false) + nl;
            
            // The tab strip runs over the whole string, field values included, so any tab
            // character inside a value is dropped in the unstructured form.
            if (!structured) result = result.Replace("\t", "");

            // The reply wrapper is added after the tab strip, so only the text inside it has been
            // stripped.
            return cUtilities.xml("reply", result, 0, 0, false) + nl;
        }

        /// <summary>
        /// A missing file is not reported. FromXML then gets an empty string, and the
        /// blank-approved rule leaves approved at "U".
        /// </summary>
        public void Load(string filename)
        {
            Clear();

            string xml = "";

            if (File.Exists(filename))
            {
                xml = File.ReadAllText(filename);
            }

            FromXML(xml);
        }

        /// <summary>
        /// Save always writes the structured, encoded form. Example: for "answer.xml" the text
        /// first goes to "answer.TMP" in the same folder, so a failed write leaves the previous
        /// file untouched.
        /// </summary>
        public void Save(string filename)
        {
            string xml = this.ToXML();

            string tempFile = Path.ChangeExtension(filename, "TMP");

            // A side file left from an earlier run is removed before the new text is written.
            if (File.Exists(tempFile))
            {
                File.Delete(tempFile);
            }

            File.WriteAllText(tempFile, xml);

            // File.Move on this framework fails if the destination exists, so the old file has to
            // be removed before the rename, once the side file is written.
            if (File.Exists(filename))
            {
                File.Delete(filename);
            }

            // Between the delete above and this move, no file exists at filename. If the process
            // stops in that gap, only the TMP file holds the answer.
            File.Move(tempFile, filename);
        }

    }
}
