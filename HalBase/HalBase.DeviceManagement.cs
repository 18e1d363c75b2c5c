using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using TaldeTo;
using NorlaZa;
using DeviceFramework;
using DeviceFramework.CommonTypes;
using DeviceFramework.Data;

namespace FenviLin
{
    public abstract partial class HalBase : ITaldeToDevice, IDisposable
    {
        public void DeviceUpdateURLs(bool debug, string statsUrl, string transUrl, bool useDefaultProxy = false, IWebProxy proxy = null)
        {
            // The stored configuration is updated first, so the settings survive even if the
            // clients below are rebuilt later.
            Config.CommConfig.UpdateUrls(transUrl, statsUrl, new CommConfig.ProxySettings { UseDefaultProxy = useDefaultProxy, Proxy = proxy });

            // The clients are created lazily on the first call. Later calls change the existing
            // objects in place, so references to them stay valid.
            if (Processing == null)
            {
                // The debug flag comes from the configuration, not from the debug parameter.
                Processing = new Transact(transUrl, statsUrl, Config.IsDebug);
            }
            else
            {
                Processing.transURL = transUrl;
                Processing.statsURL = statsUrl;
            }
            // The proxy settings are applied whether the client was just created or reused. A null
            // proxy clears any earlier one.
            Processing.Proxy = proxy;
            Processing.UsePreconfigProxy = useDefaultProxy;

            // The reporting client gets the same URLs and proxy as processing, so the two never
            // point at different hosts.
            if (Reporting == null)
            {
                Reporting = new Reports(transUrl, statsUrl, Config.IsDebug);
            }
            else
            {
                Reporting.transURL = transUrl;
                Reporting.statsURL = statsUrl;
            }
            Reporting.Proxy = proxy;
            Reporting.UsePreconfigProxy = useDefaultProxy;

            // Only whether a proxy is present is logged, never its details.
            Log.Write($"DeviceUpdateURLs: Updated to: TransURL: '{transUrl}', StatsURL: '{statsUrl}', Proxy: '{(proxy != null ? "Present" : "N/A")}', Use default Proxy: {useDefaultProxy}.");
        }

        public DeviceResetReply Reset()
        {
            // Any running form session is ended before the restart, because the restart drops the
            // connection.
            FinalizeFormProcessIfRunning();

            if (DeviceApi == null)
            {
                return new DeviceResetReply
                {
                    response = "Error",
                    responsecode = "2",
                    description = "Cannot reset device, the device is not connected."
                };
            }

            try
            {
                // The device API chooses what a reset restarts (the whole terminal or only the
                // payment app).
                var result = DeviceApi.Restart();

                if (result.IsNotCompleted)
                {
                    throw new ApplicationException(result.Message);
                }

                Log.Write("Reset: Restarting device app.");

                return new DeviceResetReply
                {
                    responsecode = "0",
                    response = "Success",
                    description = "Restarting the app."
                };
            }
            catch (Exception ex)
            {
                Log.Write("Reset: Error. Failed to restart the device app. Exception: " + ex.Message);
                return new DeviceResetReply
                {
                    responsecode = "2",
                    response = "Error",
                    description = "Cannot reset. " + ex.Message
                };
            }
            finally
            {
                // Once the device was found connected, this disconnects on success and failure
                // alike. After the call the host must reconnect before any further use.
                DeviceDisconnect();
            }
        }
        public DeviceRebootReply Reboot()
        {
            // Any running form session is ended before the reboot, as with Reset.
            FinalizeFormProcessIfRunning();

            if (DeviceApi == null)
            {
                return new DeviceRebootReply
                {
                    response = "Error",
                    responsecode = "2",
                    description = "Cannot reboot device, the device is not connected."
                };
            }

            try
            {
                // Unlike Reset, this always restarts the whole terminal, whatever the model or
                // forms setting.
                var result = DeviceApi.Reboot();

                if (result.IsNotCompleted)
                {
                    throw new ApplicationException(result.Message);
                }

                Log.Write("Reset: Rebooting device.");

                return new DeviceRebootReply
                {
                    responsecode = "0",
                    response = "Success",
                    description = "Rebooting the terminal."
                };
            }
            catch (Exception ex)
            {
                Log.Write("Reset: Error. Failed to reboot the device. Exception: " + ex.Message);
                return new DeviceRebootReply
                {
                    responsecode = "2",
                    response = "Error",
                    description = "Cannot reboot device. " + ex.Message
                };
            }
            finally
            {
                // This disconnects on both success and failure, so callers must reconnect after a
                // reboot attempt.
                DeviceDisconnect();
            }
        }

        public void DeviceConfigure(string xml, Action<DeviceDataReply> responseCallback, Action<string> statusCallback)
        {
            var executionTime = new ExecutionTime();

            // Null callbacks become no-ops, so the body can call them without checking.
            if (statusCallback == null)
            {
                statusCallback = msg => { };
            }

            if (responseCallback == null)
            {
                responseCallback = reply => { };
            }

            // The counter advances only after a successful Send, so it always names the command
            // being run. The exception log uses it to point at the failing command.
            int commandNumber = 1;

            try
            {
                if (DeviceApi == null)
                {
                    statusCallback("Error. The device is not connected");
                    Log.Write("DeviceConfigure: Error. Device is not connected.");
                    responseCallback(new DeviceDataReply
                    {
                        responsecode = "2",
                        response = "Error",
                        description = "The device is not connected."
                    });
                    return;
                }


                statusCallback("Validating XML");
                var configDoc = new System.Xml.XmlDocument();
                try
                {
                    configDoc.LoadXml(xml);
                }
                catch (Exception ex)
                {
                    // Parse errors are rethrown with context. The outer catch turns them into an
                    // error reply.
                    throw new ApplicationException("Failed to load configuration XML. " + ex.Message);
                }

                // The root element must be TaldeToTerminalConfig with a child named by the device make. A config
                // for another device family is rejected here.
                var make = Config.DeviceConfig.DeviceMake;
                var commandset = configDoc.SelectSingleNode("/TaldeToTerminalConfig/" + make);
                if (commandset == null)
                {
                    throw new ApplicationException($"No 'TaldeToTerminalConfig/{make}' section found in the configuration XML.");
                }

                var commands = commandset.SelectSingleNode("Commands");
                if (commands == null)
                {
                    throw new ApplicationException($"No 'TaldeToTerminalConfig/{make}/Commands' section found in the configuration XML.");
                }

                var cmdNodes = commands.SelectNodes("Command");
                // An empty Commands element is an error rather than a successful no-op.
                if (cmdNodes == null || cmdNodes.Count == 0)
                {
                    throw new ApplicationException($"No 'TaldeToTerminalConfig/{make}/Commands/Command' nodes found in the configuration XML.");
                }

                statusCallback("Processing configuration");

                // Commands run strictly in document order. The first failure stops the run, so
                // earlier commands stay applied.
                foreach (System.Xml.XmlNode cmdNode in cmdNodes)
                {
                    if (cmdNode.Attributes == null)
                    {
                        throw new ApplicationException("'Command' node has no attributes, 'action' attribute must be present.");
                    }
                    var action = cmdNode.Attributes["action"];
                    if (action == null)
                    {
                        throw new ApplicationException("'Command' node has no 'action' attribute.");
                    }

                    switch (action.Value)
                    {
                        case "Send":
                        {
                            statusCallback($"Sending command #{commandNumber}");
                            // The command body is hex text. Text that does not parse aborts the
                            // whole configuration through the outer catch.
                            if (!cmdNode.InnerText.TryParseHex(out var cmdData))
                            {
                                throw new ApplicationException($"Command data parsing failed for the command #{commandNumber}.");
                            }

                            // A response is always requested for configured commands, but its
                            // content is ignored here. Only the completion status counts.
                            var result = DeviceApi.Passthrough(cmdData, true, false, 0);
                            if (result.Result.IsCompleted)
                            {
                                statusCallback($"Command #{commandNumber}. Success");
                                ++commandNumber;
                            }
                            else
                            {
                                var errMsg = "Error. " + result.Result.Message;
                                statusCallback(errMsg);
                                responseCallback(new DeviceDataReply
                                {
                                    responsecode = "2",
                                    response = "Error",
                                    description = errMsg
                                });
                                return;
                            }
                        }
                            break;
                        // Reboot ends processing at once, on success or failure. Any commands
                        // after it in the XML are never sent, and the summary log below is
                        // skipped.
                        case "Reboot":
                        {
                            var result = DeviceApi.Reboot();
                            if (!result.IsNotCompleted)
                            {
                                statusCallback("Rebooting. Success");
                                responseCallback(new DeviceDataReply
                                {
                                    responsecode = "0",
                                    response = "Success"
                                });
                                return;
                            }

                            statusCallback("Error. Rebooting device failed");
                            responseCallback(new DeviceDataReply
                            {
                                responsecode = "2",
                                response = "Error",
                                description = "Failed to reboot the device."
                            });
                            return;
                        }
                        // An unknown action stops the run. Commands already sent are not rolled
                        // back.
                        default:
                        {
                            statusCallback("Error. Action not supported");
                            responseCallback(new DeviceDataReply
                            {
                                responsecode = "2",
                                response = "Error",
                                description = $"The action '{action.Value}' is not supported."
                            });
                            return;
                        }
                    }
                }

                // This is reached only when every command was a successful Send.
                Log.Write("DeviceConfigure: Commands executed. Commands count #" + cmdNodes.Count);
                statusCallback("Done. Success");
                responseCallback(new DeviceDataReply
                {
                    responsecode = "0",
                    response = "Success"
                });
            }
            catch (Exception ex)
            {
                // The reply text carries only the exception message. The command number appears
                // only in the log.
                Log.Write($"DeviceConfigure: Error. Failed to execute commands, the command #{commandNumber} failed with exception: {ex.Message}");
                statusCallback("Error. Commands failed");
                responseCallback(new DeviceDataReply
                {
                    responsecode = "2",
                    response = "Error",
                    description = "Error. Commands failed. " + ex.Message
                });
            }
            finally
            {
            }
        }

        public void DeviceDownload(byte[] data, Action<DeviceDataReply> responseCallback, Action<string> statusCallback)
        {
            var responseCallbackTask = new CallbackAsTask<DeviceDataReply>(responseCallback);
            var statusCallbackTask = new CallbackAsTask<string>(statusCallback);

            // Status messages get this prefix, while the reply descriptions carry the bare
            // message.
            const string errorPrefix = "Error. ";

            if (DeviceApi == null)
            {
                var msg = "Cannot perform device download, the device is not connected.";
                statusCallbackTask.Invoke(errorPrefix + msg);
                responseCallbackTask.Invoke(new DeviceDataReply
                {
                    response = "Error",
                    responsecode = "2",
                    description = msg
                });
                return;
            }

            // At least two bytes are needed to read the length prefix. A buffer holding only the
            // prefix passes this check, and the next check decides whether it is valid.
            if (data == null || data.Length < 2)
            {
                var msg = "Upload data is null or empty.";
                statusCallbackTask.Invoke(errorPrefix + msg);
                responseCallbackTask.Invoke(new DeviceDataReply
                {
                    response = "Error",
                    responsecode = "2",
                    description = msg
                });
                return;
            }

            ushort dataFileNameLength;

            try
            {
                // The first two bytes hold the file name length, most significant byte first. They
                // are reversed because BitConverter reads in the host's byte order, which this
                // code takes to be little-endian. For example, bytes 0x01 0x02 become 0x0102,
                // which is 258.
                dataFileNameLength = BitConverter.ToUInt16(data.SubArray(0, 2).Reverse().ToArray(), 0);
            }
            catch (Exception ex)
            {
                var msg = "Failed to convert the file path size to ushort. " + ex.Message;
                statusCallbackTask.Invoke(errorPrefix + msg);
                responseCallbackTask.Invoke(new DeviceDataReply
                {
                    response = "Error",
                    responsecode = "2",
                    description = msg
                });
                return;
            }

            // The header is 2 bytes plus the name, so a name length of 10 needs at least 12 bytes.
            // The length is widened to int before the addition, so 65535 + 2 cannot wrap.
            if (data.Length < dataFileNameLength + 2)
            {
                var msg = "The size of the file name is greater than the data provided.";
                statusCallbackTask.Invoke(errorPrefix + msg);
                responseCallbackTask.Invoke(new DeviceDataReply
                {
                    response = "Error",
                    responsecode = "2",
                    description = msg
                });
                return;
            }

            // The name bytes are decoded as UTF-8, so the length prefix counts bytes, not
            // characters.
            var fileName = Encoding.UTF8.GetString(data.SubArray(2, dataFileNameLength));

            byte[] dataToUpload;

            // If the buffer holds exactly the header and the name, the name is taken as a path on
            // this host and that file's contents are uploaded. Any bytes past the name are
            // uploaded as the file body instead.
            if (data.Length
                == dataFileNameLength + 2) // If the only data provided is the file name - uploading the file that this device has.
            {
                // This path is checked on the host running this code, not on the terminal.
                if (!File.Exists(fileName))
                {
                    var msg = $"The file '{fileName}' doesn't exist.";
                    statusCallbackTask.Invoke(errorPrefix + msg);
                    responseCallbackTask.Invoke(new DeviceDataReply
                    {
                        response = "Error",
                        responsecode = "2",
                        description = msg
                    });
                    return;
                }

                try
                {
                    dataToUpload = File.ReadAllBytes(fileName);
                }
                catch (Exception ex)
                {
                    var msg = $"Unable to open the file '{fileName}'. {ex.Message}";
                    statusCallbackTask.Invoke(errorPrefix + msg);
                    responseCallbackTask.Invoke(new DeviceDataReply
                    {
                        response = "Error",
                        responsecode = "2",
                        description = msg
                    });
                    return;
                }
            }
            else
            {
                // The payload starts right after the 2-byte length and the name bytes.
                dataToUpload = data.SubArray(dataFileNameLength + 2, -1);
            }

            statusCallbackTask.Invoke("Uploading");

            ResultType result;

            try
            {
                // The file is stored on the terminal under the same name that was supplied. The
                // progress callback reports percentage status while the transfer runs.
                result = DeviceApi.UploadFile(fileName, dataToUpload, null, (cur, total) =>
                {
                    // The multiplication is done in decimal so that cur * 100 cannot overflow int
                    // on large files. For example, cur 50 and total 200 give 25. A total of zero
                    // reports 0 and shows no percentage, which also avoids dividing by zero.
                    int percent = (total != 0) ? (int) (((decimal) cur * 100) / total) : 0;
                    statusCallback(total != 0 ? $"Uploading '{fileName}': {percent:N0}%" : "Uploading");
                });
            }
            catch (Exception ex)
            {
                // Exceptions and unsuccessful results both become the same error reply shape. They
                // differ only in the detail that is appended.
                var msg = $"Failed to upload the file '{fileName} '. {ex.Message}";
                statusCallbackTask.Invoke(errorPrefix + msg);
                responseCallbackTask.Invoke(new DeviceDataReply
                {
                    response = "Error",
                    responsecode = "2",
                    description = msg
                });
                return;
            }

            if (result.IsNotCompleted)
            {
                var msg = $"Failed to upload the file '{fileName} '. {result}";
                statusCallbackTask.Invoke(errorPrefix + msg);
                responseCallbackTask.Invoke(new DeviceDataReply
                {
                    response = "Error",
                    responsecode = "2",
                    description = msg
                });
                return;
            }

            statusCallbackTask.Invoke("Success. File uploaded.");
            // The success reply goes straight to the caller's callback, not through the wrapper
            // used elsewhere in this method.
            responseCallback?.Invoke(new DeviceDataReply
            {
                responsecode = "0",
                response = "Success",
                description = "File uploaded."
            });
        }

        // Not implemented.
        public DeviceCapabilitiesReply DeviceGetCapabilities()
        {
            Log.Write("DeviceGetCapabilities: Error. This method is not implemented.");
            return new DeviceCapabilitiesReply
            {
                responsecode = "2",
                response = "Error",
                description = "Device capabilities is not implemented."
            };
        }
        /// <summary>
        /// The command format is "1,&lt;data&gt;" when a response is expected and "0,&lt;data&gt;"
        /// when none is. The data part is an escaped string turned into raw bytes.
        /// </summary>
        public DevicePassThroughReply DevicePassThrough(string command, Action<string> callback)
        {
            var executionTime = new ExecutionTime();
            try
            {
                // A null callback becomes a no-op, so a response can be read and dropped.
                if (callback == null)
                {
                    callback = reply => { };
                }


                if (DeviceApi == null)
                {
                    throw new ApplicationException("The device is not connected.");
                }

                // A null or empty command is rejected before the prefix is checked.
                if (string.IsNullOrEmpty(command))
                {
                    throw new ApplicationException("The provided command is not valid.");
                }

                bool responseExpected;
                if (command.StartsWith("1,"))
                {
                    responseExpected = true;
                }
                else if (command.StartsWith("0,"))
                {
                    responseExpected = false;
                }
                else
                {
                    throw new ApplicationException(
                        "The provided command does not start from '1,' or '0,' that should indicate the presence or absence of the response.");
                }

                // The two-character prefix is stripped, so "1," alone gives empty command data.
                var commandData = DataConverters.EscapedStringToByteArray(command.Substring(2));

                if (commandData == null)
                {
                    throw new ApplicationException("The command data cannot be parsed.");
                }

                var result = DeviceApi.Passthrough(commandData, responseExpected, false, 0);
                // A device failure is turned into an exception so that one catch builds every
                // error reply.
                if (result.Result.IsNotCompleted)
                {
                    throw new ApplicationException(result.Result.Message);
                }

                // The response is delivered only through the callback, in escaped form. The
                // returned reply carries only the status.
                if (responseExpected)
                {
                    callback(DataConverters.ToEscapedString(result.Response));
                }

                // At most the first 6 command bytes are logged, followed by "..." when the command
                // is longer.
                var strSample = commandData.Length > 6
                    ? DataConverters.ToEscapedString(commandData.SubArray(0, 6)) + "..."
                    : DataConverters.ToEscapedString(commandData);
                Log.Write(
                    $"DevicePassThrough: Command {(responseExpected ? "with response" : "without response")} '{strSample}' successfully executed.");
                return new DevicePassThroughReply
                {
                    responsecode = "0",
                    response = "Success"
                };
            }
            catch (Exception ex)
            {
                // Every failure, including argument errors, becomes responsecode "2" with the
                // exception message as the description.
                Log.Write("DevicePassThrough: Error. " + ex.Message);
                return new DevicePassThroughReply
                {
                    responsecode = "2",
                    response = "Error",
                    description = ex.Message
                };
            }
            finally
            {
               }
        }

        // An older twin of the DefineLocale in HalBase.Locale.cs, which is the one built.
#if PRILARO_FENVILIN_LOCALE
        /// <summary>
        /// Only the "en" locale is defined. Prompts split lines with '\n'.
        /// </summary>
        private void DefineLocale()
        {
            // Form names carry a {DeviceModel} placeholder, so one table serves every model.
            Locale.Define(new[] { new Locale { LocaleId = "en",
                Welcome = "WELCOME\nPlease wait for cashier",
                EnterPin = "ENTER PIN",
                EnterPinCanBypass = "ENTER PIN OR PRESS ENTER TO CONTINUE",
                EnterPinLast = "ENTER PIN, LAST TRY",
                EnterPinLastCanBypass = "ENTER PIN OR PRESS ENTER TO CONTINUE, LAST TRY",
                EnterPinProcessing = "",
                ConfirmSale = "Sale",
                ConfirmAuth = "Auth",
                ConfirmVoid = "Void",
                ConfirmRefund = "Refund",
                LoadCardEntry = "",
                ConfirmTotalPrompt = "Confirm Total?",
                ConfirmSurchargePrompt = "Accept Surcharge?",
                ProcessingTransaction = "AUTHORIZING\nPLEASE WAIT",
                RemoveCard = "",
                ApprovedMessage = "APPROVED",
                ApprovedPartiallyMessage = "APPROVED\nPARTIALLY",
                DeclinedMessage = "DECLINED",
                DeclinedAppBlocked = "BLOCKED\nCARD", 
                ReversalApproved = "APPROVED\nVOID",
                ReversalDeclined = "DECLINED\nVOID",
                InvalidPin = "INVALID PIN",
                InvalidPinDecline = "DECLINED\nINVALID PIN",
                PinTryLimitExceeded = "DECLINED\nPIN TRY LIMIT\nEXCEEDED",
                TotalRejected = "TOTAL REJECTED\nTRANSACTION\nCANCELLED",
                ChipDecline = "DECLINED\nBY CHIP",
                TransactionError = "TRANSACTION\nERROR",
                VoiceReferralDecline = "DECLINED\nVOICE\nREFERRAL",
                ConnectionErrorDecline = "DECLINED\nCONNECTION\nERROR",
                SignatureTimeout = "TRANSACTION\nCANCELLED\nSIGNATURE\nTIMED OUT",
                SignatureError = "DECLINED\nSIGNATURE\nERROR",
                ConnectionTimeoutError = "TRANSACTION\nERROR\nCONNECTION\nTIMEOUT",
                TransactionCancelled = "TRANSACTION\nCANCELLED",
                TransactionCancelledByAttendant = "TRANSACTION\nCANCELLED",
                PinEntryTimeout = "TRANSACTION\nCANCELLED\nPIN ENTRY\nTIMED OUT",
                KeyedFormsPromptForPan = "ENTER CARD NUMBER",
                KeyedFormsPromptForExpDate = "ENTER EXPIRY DATE",
                KeyedFormsPromptForCvv = "ENTER CVV NUMBER",
                AllCardTypesDisabled = "CARD\nNOT SUPPORTED",
                SwipeNotSupported = "ERROR\nSWIPING\nDISABLED",
                InsertionNotSupported = "ERROR\nINSERTING\nDISABLED",
                TapNotSupported = "ERROR\nCONTACTLESS\nDISABLED",
                OtherTipAmount = "OTHER AMOUNT",
                NoTip = "NO TIP",
                TipAskPrompt = "Add Tip?",
                AdditionalTipAskPrompt = "Additional Tip?",
                TipEntryPrompt = "Enter Tip",
                CashbackAskPrompt = "Would you like\nCashback?", 
                CashbackEntryPrompt = "Enter Cashback",
                AcceptSurcharge = "Accept?",
                AcceptTotal = "Accept?",
                CashbackNotSupported = "CANCELLED\nCASHBACK\nNOT SUPPORTED",
                SignatureRequired = "SIGNATURE\nREQUIRED",
                TapNotAccepted = "TAP NOT\nACCEPTED\nINSERT OR SWIPE",
                EmvTapNotSupported = "TAP NOT\nACCEPTED\nINSERT OR SWIPE",
                SurchargeNotSupported = "CANCELLED\nSURCHARGE\nNOT SUPPORTED",
                EnterZipPrompt = "ENTER ZIP",
                InsertPrompt = "Insert Card",
                SwipePrompt = "Swipe Card",
                TapPrompt = "Tap Card",
                InsertSwipePrompt = "Insert or Swipe\nCard",
                InsertTapPrompt = "Tap or Insert\nCard",
                SwipeTapPrompt = "Tap or Swipe\nCard", 
                InsertSwipeTapPrompt = "Tap, Insert\nOr Swipe Card",
                ButtonOtherAmount = "OTHER",
                ButtonDebit = "DEBIT",
                ButtonCredit = "CREDIT",
                ButtonLoyalty = "REWARDS",
                ButtonGift = "GIFT",
                CashbackSelectPrompt = "Please Select\nCashback Amount",
                TipSelectPrompt = "Please Select\nTip Amount",
                CardTypeSelectPrompt = "Please Select\nCard Type",
                ChipError = "DECLINED\nCHIP ERROR",
                WaitCashier = "PLEASE WAIT\nFOR CASHIER",
                BadCard = "BAD CARD",
                TooManyBadSwipes = "TOO MANY\nBAD SWIPES",
                CardRemoved = "CARD REMOVED",
                TimeoutError = "TIMEOUT",
                CandidatesListEmpty = "CANDIDATES\nLIST EMPTY",
                CardNotSupported = "CARD\nNOT SUPPORTED",
                CardExpired = "CARD\nEXPIRED",
                PosProcessing = "Authorizing",
                PosPinEntry = "PIN Entry",
                PosPinReentry = "PIN Reentry",
                PosPinReentryLastTry = "PIN Reentry, Last Try",
                PosPinInvalid = "Invalid PIN",
                PosPinOnline = "PIN Entered",
                PosPinOffline = "PIN OK",
                PosPinBypassed = "PIN Bypassed",
                PosPinError = "PIN Error",
                PosApproved = "Approved", 
                PosApprovedPartially = "Approved Partially",
                PosDeclined = "Declined",
                PosDeclinedByChip = "Declined by Chip",
                PosDeclinedPinTryLimit = "Declined. PIN Try Limit Exceeded",
                PosDeclinedBadPin = "Declined. Invalid PIN",
                PosDeclinedConnectionError = "Declined. Connection Error",
                PosDeclinedReferral = "Declined. Voice Referral",
                PosSignatureEntry = "Signature",
                PosCardTypeEntry = "Card type entry",
                PosKeyedCardEntry = "Keyed card entry",
                PosZipEntry = "ZIP entry",
                PosSwipeFallbackTech = "Swipe Card, Fallback Tech",
                PosSwipeFallbackMsr = "Swipe Card, Fallback MSR",
                PosConfirmTotal = "Confirm Total",
                PosConfirmSurcharge = "Confirm Surcharge",
                PosCashbackEntry = "Cashback Entry",
                PosTipEntry = "Tip Entry",
                PosRemoveCard = "Remove Card",
                PosCompletingTransaction = "Completing Transaction",
                PosChipError = "Declined, Chip Error",
                PosPinEntryTimeout = "PIN Entry Timeout",
                PosWaitCashier = "Waiting for the Amount",
                PosInitiateTransaction = "Reading Card",
                PosDeclinedAppBlocked = "Card application blocked",
                PosBadCard = "Bad card",
                PosTooManyBadSwipes = "Too many bad swipes",
                PosCardRemoved = "Card removed",
                PosTimeoutError = "Timeout",
                PosCandidatesListEmpty = "Candidates list empty",
                PosTransactionCancelled = "Transaction cancelled",
                PosCardNotSupported = "Card not supported",
                PosCardExpired = "Card expired",
                FormCancelYesNoAsk = "{DeviceModel}_OBBEBEX_YES_NO_CANCEL",
                FormSelectButtons = "{DeviceModel}_OBBEBEX_BTN_SELECT",
                FormAmountEntry = "{DeviceModel}_OBBEBEX_AMT_ENTRY",
                FormConfirmAmount = "{DeviceModel}_OBBEBEX_CONFIRM",
                FormConfirmTotalAmount = "{DeviceModel}_OBBEBEX_TOTAL_CONFIRM",
                FormSignature = "{DeviceModel}_OBBEBEX_FASIGN",
                FormSingleLine = "FORM_2LINE20_{DeviceModel}",
                FormFourLines = "FORM_4LINE20_{DeviceModel}",
                FormWelcome = "{DeviceModel}_OBBEBEX_WELCOME",
                FormStartup = "{DeviceModel}_OBBEBEX_STARTUP"
            } });
        }
#endif

        /// <summary>
        /// Assigning a new session always disposes the previous one first. Dispose errors are
        /// swallowed so that the replacement still happens. Assigning null ends the current
        /// session.
        /// </summary>
        private ResponseSession FormSession
        {
            get => _formSession;
            set
            {
                try
                {
                    _formSession?.Dispose();
                }
                catch {}

                _formSession = value;
            }
        }

        private Action<DeviceFormReplyBase> FormResponseCallback { get; set; }

        /// <summary>
        /// All checks and the session setup run under _formSessionLock, so two form starts cannot
        /// overlap.
        /// </summary>
        public void DeviceProcessFormStart(DeviceFormRequest req, Action<DeviceFormReplyBase> responseCallback)
        {
            var executionTime = new ExecutionTime();
            try
            {
                lock (_formSessionLock)
                {
                    // Failures before the session is created leave the current session and
                    // callback as they are.
                    if (DeviceApi == null)
                    {
                        Log.Write("DeviceProcessFormStart: Error. The device is not connected.");
                        responseCallback(new DeviceFormReply {responsecode = "2", response = "Error", description = "The device is not connected." });
                        return;
                    }

                    // A zero timeout makes this a non-blocking test of the event. An unsignalled
                    // event means a transaction is running, so forms are refused rather than
                    // queued.
                    if (!NoTransactionInProgress.WaitOne(0))
                    {
                        Log.Write("DeviceProcessFormStart: Error. Trying to start form process while a transaction is in process.");
                        responseCallback(new DeviceFormReply { responsecode = "2", response = "Error", description = "Cannot start forms process while a transaction is in process." });
                        return;
                    }


                    // This is a non-blocking probe of the cancellation semaphore. It is released
                    // at once if it was free, so it is only tested, never held.
                    if (DeviceTransactionCancelEnabled.WaitOne(0))
                    {
                        DeviceTransactionCancelEnabled.ReleaseOne();
                    }
                    else
                    {
                        Log.Write("DeviceProcessFormStart: Error. Trying to start form process while transaction cancellation is in process.");
                        responseCallback(new DeviceFormReply { responsecode = "2", response = "Error", description = "Cannot start forms process while a transaction cancellation is in process." });
                        return;
                    }


                    // The callback is stored before the session is created, so events raised
                    // through ProcessFormEvent already have a target to reach.
                    FormResponseCallback = responseCallback;
                    // This replaces, and so disposes, any session left over from an earlier form
                    // start.
                    FormSession = DeviceApi.CreateFormSession(ProcessFormEvent);

                    ResultType result;
                    string controlData;

                    // The update properties are built from the request before either display path.
                    // Both paths send the same set.
                    var properties = GetUpdateProperties(req);


                    try
                    {
                        // Signature capture is used only when the first input is a signature. Any
                        // later inputs never choose this path.
                        if (req.Inputs != null && req.Inputs.Length >= 1 && req.Inputs[0].IsSignature)
                        {
                            var res = DeviceApi.FormUpdatePropertiesCaptureSignature(
                                req.FormName,
                                properties.ToArray());

                            result = res.Result;
                            controlData = res.Data;

                            Log.Write($"DeviceProcessFormStart: Form '{req.FormName}' with the signature capture successfully displayed.");
                        }
                        else
                        {
                            // The form is shown without waiting for a response. Input arrives
                            // later as events through ProcessFormEvent.
                            var res = DeviceApi.DisplayForm(req.FormName, FormResponseType.None,
                                properties.ToArray());
                            result = res.Result;
                            controlData = res.ControlData;

                            Log.Write($"DeviceProcessFormStart: Form '{req.FormName}' successfully displayed.");
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed display tears down the session and the stored callback, so no
                        // stale form events reach the caller.
                        Log.Write("DeviceProcessFormStart: Error. Form process failed with an exception. Disposing the Form Session. Exception: " + ex.Message);
                        FormSession = null;
                        FormResponseCallback = null;
                        // This reply uses "ERROR" in upper case, unlike the other error replies.
                        responseCallback(new DeviceFormReply { responsecode = "2", response = "ERROR", description = "Request failed. " +  ex.Message });
                        return;
                    }

                    // This runs while _formSessionLock is still held, so the callback must not
                    // call back into form start or end on another thread and wait for it.
                    InvokeCallback(nameof(DeviceProcessFormStart), req.FormName, result, controlData, responseCallback);
                }
            }
            finally
            {
               
            }
        }

        public void DeviceProcessFormEnd()
        {
            var executionTime = new ExecutionTime();

            // The same lock as form start is taken, so ending a form cannot interleave with
            // setting up a new session.
            lock (_formSessionLock)
            {
                try
                {
                    // When the device is not connected, the screen is not cleared and no callback
                    // is made, but the finally block still drops the session.
                    if (DeviceApi == null)
                    {
                        Log.Write("DeviceProcessFormEnd: Error. The device is not connected.");
                        return;
                    }



                    // The screen is cleared before the session is released, so the terminal does
                    // not keep showing the form.
                    var clearScreenResult = DeviceApi.ClearScreen();

                    Log.Write(
                        clearScreenResult.IsCompleted
                            ? "DeviceProcessFormEnd: Form Session ended. The device screen successfully cleared."
                            : "DeviceProcessFormEnd: Error. Failed to clear the device screen. " + clearScreenResult);

                    // The control data passed along is "1" when the screen was cleared and "0"
                    // when it was not. The stored form callback is used, so the reply goes to
                    // whoever started the form.
                    InvokeCallback(nameof(DeviceProcessFormEnd), "ClearScreen", clearScreenResult, clearScreenResult.IsCompleted ? "1" : "0", FormResponseCallback);
                }
                finally
                {
                    // This runs on every path, including the not-connected return, so the session
                    // and callback are always released.
                    FormSession = null;
                    FormResponseCallback = null;
                }
            }
        }
    }
}
