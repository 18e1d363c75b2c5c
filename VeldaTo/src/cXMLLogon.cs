/*
 * Holds one logon and terminal configuration record read from an XML file as public string fields,
 * and converts it between XML text, those fields and the file on disk. Load reads the file with
 * retries and a locked-file fallback, caches the raw text, can delete the file, and then parses it
 * through FromXML; Save writes the fields back with ToXML. FromXML and UsernameFromXML both apply
 * the same ADMIN rule to username and clientid. The static CredentialsMatch and
 * NewTrxHasSameCrentialsAsPreviousTrx compare the credentials in a new file with those of an
 * earlier transaction, using LoadUsernameOnly so the full record is not parsed.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace VeldaTo
{
    /// <summary>
    /// One instance carries the parsed fields plus load state (FullXMLContents, Exists,
    /// last_loaded_filename, last_load_exception) that later Load and Save calls on the same
    /// instance depend on.
    /// </summary>
    public class cXMLLogon
    {
        #region Properties
        /// <summary>
        /// Every setting is kept as raw text; Clear resets all of them to empty except
        /// delete_on_load, which goes back to "0".
        /// </summary>
        public string username = "";
        public string clientid = "";
        public string siteid = "";
        public string password = "";
        public string relogon = "";
        public string autoscan = "";
        public string autominimize = "";
        public string autosubmit = "";
        public string print_copies = "";
        public string print_popup = "";
        public string scansubfolder = "";
        public string infile_ext = "";
        public string outfile_ext = "";
        public string emv_enabled = "";
        public string contactless_mode = "";
        public string offer_cashback = "";
        public string pin_debit = "";
        public string confirm_totals = "";
        public string signature = "";
        public string encryptionRequired = "";
        public string show_confirmation = "";
        public string delete_on_load = "0"; // Defaults to 0
        public string quickchip = "";
        public string productid = "";
        /// <summary>
        /// Set from Load's read result only; the constructor that takes XML leaves it false.
        /// </summary>
        public bool Exists = false; // Set it True If we had to load it. 
        public string FullXmlLogonFilename = ""; // Filled in from Load() 
        public string FullPathToScans = ""; // Filled in from Calling program
        /// <summary>
        /// Acts as a cache: once it is non-empty, Load never reads a file again and reparses this
        /// text instead.
        /// </summary>
        public string FullXMLContents = ""; // Filled in from Load()
        /// <summary>
        /// Optional callback; Log does nothing when this is null.
        /// </summary>
        public delLog _Log = null;
        /// <summary>
        /// Shared by Load, LoadUsernameOnly and Delete; every successful step sets it back to
        /// empty, so it only describes the most recent failure.
        /// </summary>
        public string last_load_exception = "";
        /// <summary>
        /// Shared by Load, LoadUsernameOnly and Delete. The retry loops are do-while, so even a
        /// value of 0 or less still makes one attempt.
        /// </summary>
        public int ReadAttemptMax = 3;
        /// <summary>
        /// With the defaults of 3 attempts and 2 seconds, a file that stays unreadable costs about
        /// 6 seconds before the locked-file fallback runs, because the sleep also follows the last
        /// failed attempt.
        /// </summary>
        public int ReadAttemptDelayInSeconds = 2;
        // Support returning Last Loaded Filename for better error logging in caller if load fails
        public string last_loaded_filename = "";
        #endregion Properties

        #region CTOR and Public Methods
        public cXMLLogon(delLog OnLog)
        {
            // _Log must be assigned before Clear, because Clear writes to the log.
            _Log = OnLog;
            Clear(); // This will call log
        }

        // Create From provided XML
        public cXMLLogon(string xml , delLog OnLog)
        {
            // FromXML calls Clear itself, so the fields start from empty defaults here too.
            _Log = OnLog;
            FromXML(xml);
        }

        public void Log(string message)
        {
            if(_Log != null)
            {
                // The false flag is passed on every message sent through this wrapper.
                _Log(message, false); // Callers may or may not want us to echo to TaldeToFileProcessor logs
            }
        }

        // Clear
        public void Clear()
        {
            // Called at the start of FromXML and of Load, so each parse starts from the defaults
            // rather than from values of an earlier record.
            this.Log("Calling XMLLogon.Clear()");
            username = "";
            clientid = "";
            siteid = "";
            password = "";
            relogon = "";
            autoscan = "";
            autominimize = "";
            autosubmit = "";
            print_copies = "";
            print_popup = "";
            scansubfolder = "";
            infile_ext = "";
            outfile_ext = "";
            emv_enabled = "";
            contactless_mode = "";
            offer_cashback = "";
            pin_debit = "";
            confirm_totals = "";
            signature = "";
            encryptionRequired = "";
            show_confirmation = "";
            delete_on_load = "0";
            quickchip = "";
            productid = "";
        }

        // Added for create temp scan file name
        public string UsernameOrClientId(string username, string clientid)
        {
            // Works only on the arguments, not on the fields. The check ignores case and
            // surrounding spaces, so " admin " also returns clientid.
            if (username.ToUpper().Trim() == "ADMIN") {
                return clientid;
            }
            else {
                return username;
            }
        }

        // Extracts only the credentials from the XML
        public void UsernameFromXML(string xml, out string username, out string clientid)
        {
            // The password is masked before logging, because the whole XML text is written out.
            this.Log("Calling UsernameFromXML, xml=" + MaskPassword(xml));
            clientid = cUtilities.XMLExtract(xml, "clientid", "");
            username = cUtilities.XMLExtract(xml, "username", "");
            this.Log("UsernameFromXML - username=" + username + ", clientid=" + clientid);
            // The ADMIN account takes its identity from clientid. For example, username "admin"
            // with clientid "1234" gives username "1234" and clientid "1234", while clientid "abc"
            // gives username "abc" and clientid "".
            if (username.ToUpper().Trim() == "ADMIN")
            {
                username = clientid;
                int i = 0;
                if (!Int32.TryParse(clientid, out i)) clientid = "";
            }
            this.Log("UsernameFromXML (adjusted) - username=" + username + ", clientid=" + clientid);
        }
        /// <summary>
        /// Builds a tblXMLLogon element with one child per field, each on its own line. Several
        /// fields are written under cfg_ tag names (emv_enabled as cfg_emvEnabled, for example),
        /// and these are the same names FromXML reads. Passing include_password = false leaves the
        /// password element out entirely.
        /// </summary>
        public string ToXML(bool include_password = true)
        {
            this.Log("Calling XMLLogon.ToXML()");
            return (cUtilities.xml("tblXMLLogon",
                    "\r\n" + cUtilities.xml("username", username, 1) +
                    "\r\n" + cUtilities.xml("clientid", clientid, 1) +
                    "\r\n" + cUtilities.xml("siteid", siteid, 1) + "\r\n" +
                    ((include_password)?cUtilities.xml("password", password, 1) + "\r\n" : "") +
                    cUtilities.xml("relogon", relogon, 1) + "\r\n" +
                    cUtilities.xml("autoscan", autoscan, 1,0,true) + "\r\n" +
                    cUtilities.xml("autominimize", autominimize, 1) + "\r\n" +
                    cUtilities.xml("autosubmit", autosubmit, 1) + "\r\n" +
                    cUtilities.xml("print_copies", print_copies, 1) + "\r\n" +
                    cUtilities.xml("print_popup", print_popup, 1) + "\r\n" +
                    cUtilities.xml("scansubfolder", scansubfolder, 1) + "\r\n" +
                    cUtilities.xml("infile_ext", infile_ext, 1) + "\r\n" +
                    cUtilities.xml("outfile_ext", outfile_ext, 1) + "\r\n" +
                    cUtilities.xml("cfg_emvEnabled", emv_enabled, 1) + "\r\n" +
                    cUtilities.xml("cfg_contactlessMode", contactless_mode, 1) + "\r\n" +
                    cUtilities.xml("cfg_cashback", offer_cashback, 1) + "\r\n" +
                    cUtilities.xml("cfg_PINdebit", pin_debit, 1) + "\r\n" +
                    cUtilities.xml("cfg_totals", confirm_totals, 1) + "\r\n" +
                    cUtilities.xml("cfg_signature", signature, 1) + "\r\n" +
                    cUtilities.xml("cfg_encryptionRequired", encryptionRequired, 1) + "\r\n" +
                    cUtilities.xml("show_confirmation", show_confirmation, 1) + "\r\n" +
                    cUtilities.xml("delete_on_load", delete_on_load,1) + "\r\n" +
                    cUtilities.xml("quickchip", quickchip,1) + "\r\n" +
                    cUtilities.xml("productid",productid,1)+
                    "\r\n")
                    + "\r\n");  // Terminator ends up at the end of tblXMLLogon 
        }

        public void FromXML(string xml)
        {
            this.Log("Calling XMLLogon.FromXML()");
            // Resets the fields first, so any tag the loop below does not fill keeps its Clear
            // default rather than a stale value.
            Clear();
            username = cUtilities.XMLExtract(xml, "username", "");
            clientid = cUtilities.XMLExtract(xml, "clientid", "");
            siteid = cUtilities.XMLExtract(xml, "siteid", "");
            password = cUtilities.XMLExtract(xml, "password", "");
            relogon = cUtilities.XMLExtract(xml, "relogon", "");
            autoscan = cUtilities.XMLExtract(xml, "autoscan", "");
            autominimize = cUtilities.XMLExtract(xml, "autominimize", "");
            autosubmit = cUtilities.XMLExtract(xml, "autosubmit", "");
            // When the autosubmit tag does not read as true, the value is replaced by the
            // auto_submit tag's value. That replaces a "0" or "false" read from autosubmit even
            // when auto_submit holds nothing.
            if(!cUtilities.safe_str_to_bool(autosubmit, false))
            {
                autosubmit = cUtilities.XMLExtract(xml, "auto_submit", "");
            }
            print_copies = cUtilities.XMLExtract(xml, "print_copies", "");
            print_popup = cUtilities.XMLExtract(xml, "print_popup", "");
            scansubfolder = cUtilities.XMLExtract(xml, "scansubfolder", "");
            infile_ext = cUtilities.XMLExtract(xml, "infile_ext", "");
            outfile_ext = cUtilities.XMLExtract(xml, "outfile_ext", "");
            emv_enabled = cUtilities.XMLExtract(xml, "cfg_emvEnabled", "");
            contactless_mode = cUtilities.XMLExtract(xml, "cfg_contactlessMode", "");
            productid = cUtilities.XMLExtract(xml, "productid", ""); // Not always populated
            // Normalises the yes/no form without regard to case: "No" becomes empty, "YES" becomes
            // "EMV", and any other value such as "EMV" is kept as written.
            if (contactless_mode.ToLower() == "no")
            {
                contactless_mode = "";
            }
            else if (contactless_mode.ToLower() == "yes")
            {
                contactless_mode = "EMV";
            }
            offer_cashback = cUtilities.XMLExtract(xml, "cfg_cashback", "");
            pin_debit = cUtilities.XMLExtract(xml, "cfg_PINdebit", "");
            // The second tag name is read only when the first one gives an empty result.
            if (pin_debit == "")
                pin_debit = cUtilities.XMLExtract(xml, "cfg_PINdebit:", "");  // Typo in some XMLLogon files
            confirm_totals = cUtilities.XMLExtract(xml, "cfg_totals", "");
            signature = cUtilities.XMLExtract(xml, "cfg_signature", "");
            encryptionRequired = cUtilities.XMLExtract(xml, "cfg_encryptionRequired", "");
            show_confirmation = cUtilities.XMLExtract(xml, "show_confirmation", "");
            delete_on_load = cUtilities.XMLExtract(xml, "delete_on_load", "");
            quickchip = cUtilities.XMLExtract(xml, "quickchip", "");
            // Same ADMIN rule as UsernameFromXML, so a full parse and a credentials-only parse
            // give the same username and clientid.
            if (username.ToUpper().Trim() == "ADMIN")
            {
                username = clientid;
                int i = 0;
                if (!Int32.TryParse(clientid, out i)) clientid = "";
            }
        }

        // This will Set "Exists" if the file could be read.
        public bool Load(string filename, bool DeleteAfterLoading)
        {
            string XMLContents = "";
            int ReadAttemptCounter = 0;
            bool Success = false;
            // Reports whether a cached copy exists, because when one does no file is read at all.
            this.Log("Calling XMLLogon.Load(" + filename + ", " + ((DeleteAfterLoading) ? "True" : "False") + ") - Cached copy " + ((FullXMLContents == "") ? "Does not exist" : "Exists, using cached copy"));

            // Load always clears first, and FromXML clears again at the end, so on a failed read
            // the fields finish at their defaults.
            Clear();
            // Use cached copy already existing so as not to double load, because for some reason, doing
            // Load from two places cause us to be able to add a config to a Transaction twice!
            if (FullXMLContents == "" && System.IO.File.Exists(filename))
            {
                this.Log("File Exists");
                // Do attempts until we get it or ReadAttemptMax is reached with failure
                do
                {
                    // Each attempt re-reads the whole file. The loop stops on the first success or
                    // after ReadAttemptMax failures.
                    this.Log("XMLLogon Read Attempt #" + (ReadAttemptCounter + 1).ToString());
                    try
                    {
                        XMLContents = System.IO.File.ReadAllText(filename);
                        this.Log("Read complete without Exception");
                        Success = true;
                        last_load_exception = "";
                    }
                    catch (Exception ex)
                    {
                        last_load_exception = "Exception During XmlLogon Load : " + ex.Message;
                        this.Log(last_load_exception);
                        ReadAttemptCounter += 1;
                        if (ReadAttemptDelayInSeconds > 0)
                        {
                            this.Log("Sleeping for " + ReadAttemptDelayInSeconds.ToString() + " seconds before next attempt");
                            Thread.Sleep(ReadAttemptDelayInSeconds * 1000);
                        }
                    }
                } while (Success == false && ReadAttemptCounter < ReadAttemptMax);
                // Runs only after every ordinary read has failed. It is a single attempt, and its
                // counter increment and sleep do not lead to any further retry.
                if (!Success)
                {
                    this.Log("XMLLogon Read Failed " + ReadAttemptCounter.ToString() + " Times.  Attempting To Bypass Other Process's File Lock");
                    try
                    {
                        XMLContents = cUtilities.ReadLockedFileAllText(filename);
                        this.Log("No-Lock Read complete without Exception");
                        Success = true;
                        last_load_exception = "";
                    }
                    catch (Exception ex)
                    {
                        last_load_exception = "Exception During XmlLogon Load (NoLock) : " + ex.Message;
                        this.Log(last_load_exception);
                        ReadAttemptCounter += 1;
                        if (ReadAttemptDelayInSeconds > 0)
                        {
                            Thread.Sleep(ReadAttemptDelayInSeconds * 1000);
                        }
                    }
                }
                // Exists reflects only whether the text was read, and is set before any deletion,
                // so a failed delete does not clear it.
                Exists = Success;
                if (Success)
                {
                    last_loaded_filename = filename; // Record for output endpoint processors 
                    // These values are recorded only on success; Save with no filename relies on
                    // last_loaded_filename.
                    FullXmlLogonFilename = filename;
                    FullXMLContents = XMLContents;
                    this.Log("XMLLogon:\r\n" + MaskPassword(XMLContents));
                    // delete_on_load is still "0" from Clear() here, because FromXML has not run
                    // yet, so the setting is read straight from the file contents.
                    if ((DeleteAfterLoading)||(cUtilities.safe_str_to_bool(cUtilities.XMLExtract(XMLContents, "delete_on_load", ""), false)))
                    {
                        // The method's result becomes the result of the delete, so Load returns
                        // false when the file was read but could not be removed.
                        Success = Delete(filename);
                    }
                    else
                    {
                        // Just leave it
                    }
                }
            }
            else
            {
                // The file is not read on this branch, so Exists, FullXmlLogonFilename and
                // last_loaded_filename keep whatever they held before.
                if (FullXMLContents != "")
                {
                    XMLContents = FullXMLContents;
                }
            }
            // Parse Contents either way. 
            FromXML(XMLContents);
            this.Log("XMLLogon.Load() returning " + ((Success) ? "True" : "False"));
            return Success;
        }

        /// <summary>
        /// Uses the same retry and locked-file fallback as Load but only extracts username and
        /// clientid. It writes no cache and sets neither Exists nor last_loaded_filename. If the
        /// file is missing or every read fails, both out values are empty.
        /// </summary>
        public void LoadUsernameOnly(string filename, out string username, out string clientid)
        {
            username = "";
            clientid = "";
            int ReadAttemptCounter = 0;
            bool Success = false;
            if (System.IO.File.Exists(filename))
            {
                do
                {
                    try
                    {
                        // Parsing happens inside the try, so an exception raised during extraction
                        // is also counted as a failed attempt and retried.
                        UsernameFromXML(System.IO.File.ReadAllText(filename), out username, out clientid);
                        Success = true;
                        last_load_exception = "";
                    }
                    catch (Exception ex)
                    {
                        last_load_exception = "Exception During XmlLogon LoadUsernameOnly : " + ex.Message;
                        ReadAttemptCounter += 1;
                        if (ReadAttemptDelayInSeconds > 0)
                        {
                            Thread.Sleep(ReadAttemptDelayInSeconds * 1000);
                        }
                    }
                } while (Success == false && ReadAttemptCounter < ReadAttemptMax);
                if (!Success)
                {
                    try
                    {
                        UsernameFromXML(cUtilities.ReadLockedFileAllText(filename), out username, out clientid);
                        Success = true;
                        last_load_exception = "";
                    }
                    catch (Exception ex)
                    {
                        last_load_exception = "Exception During XmlLogon LoadUsername (NoLock) : " + ex.Message;
                        ReadAttemptCounter += 1;
                        if (ReadAttemptDelayInSeconds > 0)
                        {
                            Thread.Sleep(ReadAttemptDelayInSeconds * 1000);
                        }
                    }
                }
            }
        }

        // Hide the password element's value when the XML is written to the log
        private static string MaskPassword(string xml)
        {
            if (string.IsNullOrEmpty(xml)) return xml;
            // Singleline lets the lazy .*? match a value that spans lines, and it stops at the
            // first closing tag, so each password element is masked separately. For example
            // <password>abc</password> becomes <password>****</password>. The \b keeps tags that
            // only start with "password" from matching.
            return Regex.Replace(xml, @"(<password\b[^>]*>).*?(</password\s*>)", "$1****$2", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        }

        // Remove white space for content comparison
        public static string Prep4Compare(string xml)
        {
            // Null, empty or whitespace-only input is returned unchanged, so "  " stays "  "
            // rather than becoming "".
            string compare = xml;
            if (!string.IsNullOrWhiteSpace(xml))
            {
                // For example "<a> 1 </a>\r\n" becomes "<a>1</a>". Spaces inside values are
                // removed as well, so "a b" and "ab" compare as equal.
                compare = compare.Replace("\t", ""); // Tabs
                compare = compare.Replace(" ", ""); // Spaces
                compare = compare.Replace("\r", ""); // Carriage Returns
                compare = compare.Replace("\n", ""); // Newlines
            }
            return compare;
        }

        /// <summary>
        /// Returns true when the file is already absent. Otherwise it retries with the read
        /// settings (ReadAttemptMax and ReadAttemptDelayInSeconds), and a failed delete leaves its
        /// message in last_load_exception.
        /// </summary>
        public bool Delete(string filename)
        {
            this.Log("Attempting to delete the loaded XmlLogon file : " + filename);
            bool Success = true;
            if (System.IO.File.Exists(filename))
            {
                int AttemptCounter = 0;
                Success = false;
                do
                {
                    this.Log("Deletion Attempt #" + (AttemptCounter + 1).ToString());
                    try
                    {
                        System.IO.File.Delete(filename);
                        this.Log("Deletion complete without Exception");
                        Success = true;
                        last_load_exception = "";
                    }
                    catch (Exception ex)
                    {
                        last_load_exception = "Exception During XmlLogon Delete : " + ex.Message;
                        this.Log(last_load_exception);
                        AttemptCounter += 1;
                        if (ReadAttemptDelayInSeconds > 0)
                        {
                            this.Log("Sleeping for " + ReadAttemptDelayInSeconds.ToString() + " seconds before next attempt");
                            Thread.Sleep(ReadAttemptDelayInSeconds * 1000);
                        }
                    }
                } while (Success == false && AttemptCounter < ReadAttemptMax);
            }
            return Success;
        }

        // Support Save to File
        public void Save(string filename="")
        {
            this.Log("XMLLogon.Save() called.");
            // If caller did not specify a filename, use the last loaded file name
            if(String.IsNullOrWhiteSpace(filename))
            {
                // last_loaded_filename is set only by a successful file read in Load, so an
                // instance built from an XML string has no fallback name here.
                filename = last_loaded_filename;
            }
            // Writes the full record, password included, because ToXML is called with its default
            // argument.
            if(!String.IsNullOrWhiteSpace(filename))
            {
                this.Log("Writing XML Contents to "+filename);
                // Reserialize internal fields as XML
                string xml = this.ToXML();
                // Write to file, overwriting previous contents if it exists.
                System.IO.File.WriteAllText(filename, xml);
                this.Log("XML Contents Written");
            }
            else
            {
                // Nothing is written when both the argument and the last loaded name are blank.
                throw new Exception("Attempted to Save XMLLogon to Null Filename");
            }
        }

        /*
         Data interface protection! Don't allow config merge to new transaction
         if the new transaction credentials do not match the previous transaction
        */
        public static bool CredentialsMatch(string oldInstanceUserName, string oldInstanceClientId, string newInstanceUsername, string newInstanceClientId, delLog Log) 
        {
            bool credentialsMatch = true;
            if (Log != null)
            {
                Log("oldInstanceClientID=" + oldInstanceClientId + ", oldInstanceUserName=" + oldInstanceUserName + ", newInstanceClientID=" + newInstanceClientId + ", newInstanceUserName=" + newInstanceUsername, false);
            }
            // Usernames must be equal ignoring case; String.Equals treats two nulls as equal.
            // Client ids are compared only when both are non-blank. For example, old "ACME"/""
            // against new "acme"/"42" matches, but old "ACME"/"7" against new "acme"/"42" does
            // not.
            credentialsMatch = (
                String.Equals(oldInstanceUserName, newInstanceUsername, StringComparison.CurrentCultureIgnoreCase)
                &&
                (!(!String.IsNullOrWhiteSpace(oldInstanceClientId) && !String.IsNullOrWhiteSpace(newInstanceClientId)) || String.Equals(oldInstanceClientId, newInstanceClientId, StringComparison.CurrentCultureIgnoreCase))
                );
            if (Log != null)
            {
                if (credentialsMatch)
                {
                    Log("The previous trx username [" + oldInstanceUserName + "] and the new trx username ["+ newInstanceUsername + "] match", false);
                    Log("and the previous trx clientid [" + oldInstanceClientId + "] and the new trx client [" + newInstanceClientId + "] match. ", false);
                }
                else
                {
                    Log("Either the previous trx username [" + oldInstanceUserName + "] does not match the new trx username [" + newInstanceUsername + "]", false);
                    Log("or the previous trx clientid [" + oldInstanceClientId + "] does not match the new trx client [" + newInstanceClientId + "]. ", false);
                }
            }
            return credentialsMatch;
        }

        // Load New XMLFile In Current Directory to catch cross-talk
        public static bool NewTrxHasSameCrentialsAsPreviousTrx(string XMLLogon_Filename, string oldInstanceClientId, string oldInstanceUserName, delLog Log)
        {
            string NewInstanceClientId = "";
            string NewInstanceUsername = "";
            if (System.IO.File.Exists(XMLLogon_Filename))
            {

                // A new instance is used so the caller's fields, cache and load state are left
                // untouched.
                cXMLLogon NewXMLLogon = new cXMLLogon(Log);
                NewXMLLogon.LoadUsernameOnly(XMLLogon_Filename, out NewInstanceUsername, out NewInstanceClientId);
            }
            else
            {
                // When the file is missing, both new values stay empty. The match then succeeds
                // only if the old username is also an empty string, because a blank client id is
                // skipped in the comparison.
                if (Log!=null) Log("NewTrxHasSameCrentialsAsPreviousTrx - New XMLLogon File : " + XMLLogon_Filename + " does not exist", false);
            }
            return CredentialsMatch(oldInstanceUserName, oldInstanceClientId, NewInstanceUsername, NewInstanceClientId, Log);
        }
        #endregion CTOR and Public Methods
    }
}
