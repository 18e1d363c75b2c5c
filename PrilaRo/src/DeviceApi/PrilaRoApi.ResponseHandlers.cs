/*
 * Turns the parsed replies of a payment terminal into results on the pending command objects. Each
 * handler runs as an event callback. It calls GetMessageTemplateFromResponse to get both the reply
 * and the command it answers, checks the reply id, reads a result code, builds a typed response,
 * passes it to AddResponse with true, and then calls SetFinalized. Every failure becomes a
 * ResultException; any other exception is wrapped as InternalFailure. The command is finalized
 * with that status, or the error is only logged when no command could be resolved. The XDAT
 * handler can return without finalizing, so the command stays open for later packets.
 */
using System;
using System.Diagnostics;
using System.Linq;
using DeviceFramework.BinaryParser;
using DeviceFramework.CommonTypes;
using DeviceFramework.Data;

namespace PrilaRo.DeviceApi
{
    public partial class PrilaRoApi
    {
        // command C32 for performing EMV transaction with PIN entry.
        #region C32 Response
        private void OnC32Response(Object sender, EventArgs e)
        {
            // Declared outside the try so the catch block can still report to the command; it
            // stays null if GetMessageTemplateFromResponse throws before resolving it.
            ICommand iCmd = null;
            // Starts as Error and is overwritten once the response code is mapped, so the catch
            // block reports either the mapped result or Error when parsing failed earlier.
            CardReadResultType cardReadResult = CardReadResultType.Error;
            try
            {
                #region Validate the command and parse the response xml
                // get commaned from response.
                MessageTemplate arg = GetMessageTemplateFromResponse(sender, out iCmd);

                // load the response.
                if (arg.Id != "C33" && arg.Id != "C33_PIN")
                {
                    // Both "C33" and "C33_PIN" are accepted as replies to C32; any other id ends
                    // the command as InvalidResponse.
                    throw new ResultException(CommandStatusType.InvalidResponse, string.Format("The id of the response '{0}' does not match the the expected 'C33'/'C33_PIN'. Not a standard response.", arg.Id));
                }
                #endregion Validate the command and parse the response xml

                // get the response code.
                #region Check the command result
                string respCode = arg.RootNode.GetVariableNodeValueRef<string>("ResponseCode", isRequired: true);

                // The three checks below run in order, and cardReadResult is already set when they
                // throw, so the failure response carries the real card result, e.g. TimedOut
                // rather than Error.
                cardReadResult = ResultCodes.GetCardEntryResultC31(respCode);

                // if we did not receive PIN before timeout.
                if (cardReadResult == CardReadResultType.TimedOut)
                {
                    // A PIN timeout is reported as InvalidResponse, not Rejected, while chip and
                    // other card errors below are Rejected.
                    throw new ResultException(CommandStatusType.InvalidResponse, "PIN Timed out");
                }

                // chip error, info is already programmed or configuration problem.
                if (cardReadResult == CardReadResultType.ChipError)
                {
                    throw new ResultException(CommandStatusType.Rejected, "Chip read error");
                }

                // if the EMV processing was not successful.
                if (cardReadResult != CardReadResultType.Success)
                {
                    // Every mapped result other than Success, TimedOut and ChipError ends here,
                    // with the text from GetMessageC31 for the raw code appended.
                    throw new ResultException(CommandStatusType.Rejected, "Card processing error. " + ResultCodes.GetMessageC31(respCode));
                }

                int pinResultValue;
                // PinResult is required and arrives as a string, so it is parsed by hand below
                // rather than read as an int.
                var pinResultString = arg.RootNode.GetVariableNodeValueRef<string>("PinResult", isRequired: true);

                if (!int.TryParse(pinResultString, out pinResultValue))
                {
                    // A non-numeric value such as "A" fails TryParse and ends the command as
                    // InvalidResponse before any response is built.
                    throw new ResultException(CommandStatusType.InvalidResponse, string.Format("The value '{0}' of the variable node id 'PinResult' cannot be converted to int.", pinResultString));
                }

                // load
                var tags = arg.RootNode.GetTlvParamsList("TlvTag");
                #endregion Check the command result

                #region Process and report the response
                // TVR, TSI and CID are the first TLV entries with ids 95, 9B and 9F27, and an
                // empty array when the tag is absent. A tag value that is not a byte array throws
                // on the cast and falls to the catch as InternalFailure. The PIN result goes
                // through a byte cast, so in an unchecked context 256 would become 0.
                iCmd.AddResponse(new EmvTransactionResponse()
                {
                    Result = ResultType.Completed,
                    ResponseCode = cardReadResult,
                    SignatureFlag = arg.RootNode.GetVariableNodeValue<int>("SignatureFlag", isRequired: true).Value == 1,
                    LanguageCode = arg.RootNode.GetVariableNodeValueRef<string>("LanguageCode", isRequired: true),
                    TVR = tags.Where(tag => tag.Id == "95").Select(tag => (Byte[])tag.Value).FirstOrDefault() ?? new byte[0],
                    TSI = tags.Where(tag => tag.Id == "9B").Select(tag => (Byte[])tag.Value).FirstOrDefault() ?? new byte[0],
                    CID = tags.Where(tag => tag.Id == "9F27").Select(tag => (Byte[])tag.Value).FirstOrDefault() ?? new byte[0],
                    PinResult = (PinResultType)(byte)pinResultValue,
                    Tags = tags,
                }, true);

                // command completed
                iCmd.SetFinalized(CommandStatusType.Completed, null);
                #endregion Process and report the response
            }
            catch (Exception ex)
            {
                // check if custom exception, set reported status and values to report.
                var resultEx = ex as ResultException ?? new ResultException(CommandStatusType.InternalFailure, ex.Message);

                // iCmd can be null if error occurred early in the command process
                if (iCmd != null)
                {
                    // On failure only Result and ResponseCode are filled; the other EMV fields
                    // keep their defaults.
                    iCmd.AddResponse(new EmvTransactionResponse()
                    {
                        Result = resultEx.Result,
                        ResponseCode = cardReadResult
                    }, true);

                    // Code and Message come from the ResultException, so the final status matches
                    // the one thrown above, or InternalFailure for unexpected exceptions.
                    iCmd.SetFinalized(resultEx.Code, resultEx.Message);
                }
                else
                {
                    // Without a command there is nothing to finalize, so the error is only logged.
                    Log.Write("PrilaRoApi.OnC32Response: Error. " + resultEx);
                }
            }
            finally
            {
            }
        }

        #endregion
        // command F32 for performing EMV transaction with PIN entry.

        private void OnF32Response(object sender, EventArgs e)
        {
            ICommand iCmd = null;
            CardReadResultType cardReadResult = CardReadResultType.Error;
            try
            {
                #region Validate the command and parse the response xml
                // get commaned from response.
                MessageTemplate responseData = GetMessageTemplateFromResponse(sender, out iCmd);

                // load the response.
                var responseId = responseData.Id;
                // Unlike OnC32Response, only the exact id "F32" is accepted.
                if (responseId != "F32")
                {
                    throw new ResultException(CommandStatusType.InvalidResponse, string.Format("The id of the response '{0}' does not match the the expected 'F32'. Unexpected response.", responseId));
                }
                #endregion Validate the command and parse the response xml

                // get the response code.
                #region Check the command result
                cardReadResult = ResultCodes.GetCardEntryResultF30(responseData.RootNode.GetVariableNodeValueRef<string>("ResponseCode", isRequired: true, isNotNull: false));

                // parse tlv tags.
                var respTags = responseData.RootNode.GetVariableNodeValueRef<Byte[]>("Tags");
                // The TLV tags are optional; when the "Tags" node has no value, tags stays null.
                var tags = respTags != null ? Tlv.Parse(respTags) : null;

                // Some tags might be held outside TLV container and returned separately
                if (tags != null)
                {
                    // Tag 9FA032 holds a nested TLV container. When it parses, its entries are
                    // merged into the main list, and the container tag itself is then removed,
                    // compared case-insensitively.
                    var separateTlvContainerData = tags.GetTagValue<Byte[]>("9FA032");
                    if (separateTlvContainerData != null)
                    {
                        var separateTlvContainer = Tlv.Parse(separateTlvContainerData);
                        if (separateTlvContainer != null)
                        {
                            // Merge the two TLV containers
                            tags = tags.MergeParameters(separateTlvContainer);
                            // clear the unneeded separate TLV container
                            tags.RemoveAll(tag => tag.Id.Equals("9FA032", StringComparison.InvariantCultureIgnoreCase));
                        }
                    }
                }

                // if we did not receive PIN before timeout.
                if (cardReadResult == CardReadResultType.TimedOut)
                {
                    // Same order and statuses as in OnC32Response, except that the rejection
                    // message here carries no text for the raw code.
                    throw new ResultException(CommandStatusType.InvalidResponse, "PIN Timed out");
                }

                // chip error, info is already programmed or configuration problem.
                if (cardReadResult == CardReadResultType.ChipError)
                {
                    throw new ResultException(CommandStatusType.Rejected, "Chip read error");
                }

                // if the EMV processing was not successful.
                if (cardReadResult != CardReadResultType.Success)
                {
                    throw new ResultException(CommandStatusType.Rejected, "Card processing error.");
                }

                // get the pin entry result
                PinResultType pinResult;
                // This and the later tag reads assume tags was parsed. A missing or empty 9FA006
                // tag is treated as PIN not entered.
                var rawPinResult = tags.GetTagValue<byte[]>("9FA006");
                if (rawPinResult == null || rawPinResult.Length == 0)
                {
                    // no tag, which means no choice was presented to the customer
                    pinResult = PinResultType.PinNotEntered;
                }
                else
                {
                    // Only the first byte is used. '0' means success, '1' not entered and '3'
                    // bypassed; any other byte, including '2', counts as a failed PIN.
                    switch (rawPinResult[0])
                    {
                        // int value of rawPinResult[0] is the ASCII encoded char number
                        case 0x30: pinResult = PinResultType.PinSuccess;
                             break;

                        case 0x31: pinResult = PinResultType.PinNotEntered;
                             break;

                        case 0x33: pinResult = PinResultType.PinBypassed;
                             break;

                        default: pinResult = PinResultType.PinFailed;
                             break;
                    }
                }

                // get the signature flag - some terminals require it to be not 0 in order to process the signature!
                bool signatureFlag = false;
                // The signature flag is worked out from the card data here, unlike C32, which
                // reads it from a SignatureFlag node.
                var rawCid = tags.GetTagValue<Byte[]>("9F27");
                if (rawCid != null && rawCid.Length > 0)
                {
                    // Only the first CID byte is checked. When it is an AAC the flag stays false,
                    // whatever the CVM result says.
                    CID cid = new CID(rawCid[0]);
                    if (!cid.IsAAC)
                    {
                        // Tag 9F34 is passed as read, even when absent; the flag is set only if
                        // CvmResultType reports it valid and its method is Signature or
                        // PinByIccEncipheredAndSig.
                        var cvmResult = new CvmResultType(tags.GetTagValue<Byte[]>("9F34"));
                        if (cvmResult.IsValid && (cvmResult.CvmMethod == CvmMethodType.Signature || cvmResult.CvmMethod == CvmMethodType.PinByIccEncipheredAndSig))
                        {
                            signatureFlag = true;
                        }
                    }
                }

                #endregion Check the command result

                #region Process and report the response
                // LanguageCode is fixed to "1". TVR and TSI come straight from GetTagValue, with
                // none of the empty-array fallback used in OnC32Response, and CID reuses the raw
                // 9F27 bytes read above.
                iCmd.AddResponse(new EmvTransactionResponse()
                {
                    Result = ResultType.Completed,
                    ResponseCode = cardReadResult,
                    SignatureFlag = signatureFlag,
                    LanguageCode = "1",  // EN
                    TVR = tags.GetTagValue<Byte[]>("95"),
                    TSI = tags.GetTagValue<Byte[]>("9B"),
                    CID = rawCid,
                    PinResult = pinResult,
                    Tags = tags,
                }, true);


                // command completed
                iCmd.SetFinalized(CommandStatusType.Completed, null);
                #endregion Process and report the response
            }
            catch (Exception ex)
            {
                // check if custom exception, set reported status and values to report.
                var resultEx = ex as ResultException ?? new ResultException(CommandStatusType.InternalFailure, ex.Message);

                // iCmd can be null if error occurred early in the command process
                if (iCmd != null)
                {
                    // On failure only Result and the last known card result are reported, as in
                    // OnC32Response.
                    iCmd.AddResponse(new EmvTransactionResponse()
                    {
                        Result = resultEx.Result,
                        ResponseCode = cardReadResult
                    }, true);

                    iCmd.SetFinalized(resultEx.Code, resultEx.Message);
                }
                else
                {
                    // Reached only when the command could not be resolved from the sender.
                    Log.Write("PrilaRoApi.OnF32Response: Error. " + resultEx);
                }
            }
            finally
            {
            }
        }

        // command C34 for completing a transaction.

        private void OnC34Response(Object sender, EventArgs e)
        {
            ICommand iCmd = null;
            string respCode = null;
            try
            {
                #region Validate the command and parse the response xml
                // get commaned from response.
                MessageTemplate responseData = GetMessageTemplateFromResponse(sender, out iCmd);

                // load the response.
                var responseId = responseData.Id;
                // Only "C34" is accepted as the reply id.
                if (responseId != "C34")
                {
                    throw new ResultException(CommandStatusType.InvalidResponse, string.Format("The id of the response '{0}' does not match the the expected 'C34'. Not a standard response.", responseId));
                }
                #endregion Validate the command and parse the response xml

                // get the response code.
                #region Check the command result
                respCode = responseData.RootNode.GetVariableNodeValueRef<string>("ResponseCode", isRequired: true);
                // Only "00" and "21" count as success. Any other code, e.g. "05", is Rejected, and
                // GetMessageC31 gives the descriptive text.
                if (respCode != "00" && respCode != "21")
                {
                    // Any other response code than 00-transaction approved,becomes an unexpected error
                    // 21-transaction approved. Final results have been provided. There might be more information provided in the response.
                    throw new ResultException(CommandStatusType.Rejected, "Card processing error. " + ResultCodes.GetMessageC31(respCode));
                }

                #endregion Check the command result

                #region Process and report the response
                // All these nodes must be present, but only ARC is read without isNotNull: false,
                // unlike its neighbours. Scripts collects every "Script" TLV entry.
                iCmd.AddResponse(new EmvOnlineTransactionResponse()
                {
                    Result = ResultType.Completed,
                    ResponseCode = respCode,
                    TVR = responseData.RootNode.GetVariableNodeValueRef<Byte[]>("TVR", isRequired: true, isNotNull: false),
                    TSI = responseData.RootNode.GetVariableNodeValueRef<Byte[]>("TSI", isRequired: true, isNotNull: false),
                    CID = responseData.RootNode.GetVariableNodeValueRef<Byte[]>("CID", isRequired: true, isNotNull: false),
                    ARC = responseData.RootNode.GetVariableNodeValueRef<Byte[]>("ARC", isRequired: true),
                    AC = responseData.RootNode.GetVariableNodeValueRef<Byte[]>("AC", isRequired: true, isNotNull: false),
                    ATC = responseData.RootNode.GetVariableNodeValueRef<Byte[]>("ATC", isRequired: true, isNotNull: false),
                    IAD = responseData.RootNode.GetVariableNodeValueRef<Byte[]>("IAD", isRequired: true, isNotNull: false),
                    Scripts = responseData.RootNode.GetTlvParamsList("Script"),
                }, true);


                // command completed
                iCmd.SetFinalized(CommandStatusType.Completed, null);
                #endregion Process and report the response
            }
            catch (Exception ex)
            {
                // check if custom exception, set reported status and values to report.
                var resultEx = ex as ResultException ?? new ResultException(CommandStatusType.InternalFailure, ex.Message);
                if (iCmd != null)
                {
                    // The failure path reports a plain EmvTransactionResponse holding only Result;
                    // the raw respCode is not carried over.
                    iCmd.AddResponse(new EmvTransactionResponse()
                    {
                        Result = resultEx.Result
                    }, true);

                    iCmd.SetFinalized(resultEx.Code, resultEx.Message);
                }
                else
                {
                    // Without a resolved command the failure is only written to the log.
                    Log.Write("PrilaRoApi.OnC34Response: Error. " + resultEx);
                }
            }
            finally
            {
            }
        }

        #region PrilaRoApi - General Responses

        /* Comand S95 - Get PinPad And Application Version  */
        private void OnS95Response(Object sender, EventArgs e)
        {
            ICommand iCmd = null;
            // Kept outside the try so a rejected code can still be reported in the failure
            // response; it stays null if reading failed before this point.
            string respCode = null;
            try
            {
                #region Validate the command and parse the response xml
                // get commaned from response.
                MessageTemplate responseData = GetMessageTemplateFromResponse(sender, out iCmd);
                #endregion Validate the command and parse the response xml

                #region Check the command result
                // No reply id check is made here, unlike the EMV handlers; the response code alone
                // decides.
                respCode = responseData.RootNode.GetVariableNodeValueRef<string>("ResponseCode", isRequired: true);
                // Only "00" succeeds; every other code, including "21", is Rejected.
                if (respCode != "00")
                {
                    throw new ResultException(CommandStatusType.Rejected, "Device information request error. " + ResultCodes.GetMessageC31(respCode));
                }
                #endregion Check the command result

                #region Process and report the response
                // Every field except PinPadSerialNumberReadable is required, so a reply missing
                // any of them throws and the command fails.
                iCmd.AddResponse(new SerialNumberBlock()
                {
                    Result = ResultType.Completed,
                    ResponseCode = respCode,
                    TerminalName = responseData.RootNode.GetVariableNodeValueRef<string>("TerminalName", isRequired: true),
                    AppVersion = responseData.RootNode.GetVariableNodeValueRef<string>("AppVersion", isRequired: true),
                    CoreLibVersion = responseData.RootNode.GetVariableNodeValueRef<string>("CoreLibVersion", isRequired: true),
                    EmvKernelVersion = responseData.RootNode.GetVariableNodeValueRef<string>("EmvKernelVersion", isRequired: true),
                    PinPadSerialNumber = responseData.RootNode.GetVariableNodeValueRef<string>("PinPadSerialNumber", isRequired: true),
                    RomOsVersion = responseData.RootNode.GetVariableNodeValueRef<string>("RomOsVersion", isRequired: true),
                    CtlsFirmwareVersion = responseData.RootNode.GetVariableNodeValueRef<string>("CtlsFirmwareVersion", isRequired: true),
                    PinPadSerialNumberReadable = responseData.RootNode.GetVariableNodeValueRef<string>("PinPadSerialNumberReadable", isRequired: false),
                    PinPadPartNumber = responseData.RootNode.GetVariableNodeValueRef<string>("PinPadPartNumber", isRequired: true),
                }, true);

                // command completed
                iCmd.SetFinalized(CommandStatusType.Completed, null);
                #endregion Process and report the response
            }
            catch (Exception ex)
            {
                // check if custom excetion, set reported status and values to report.
                var resultEx = ex as ResultException ?? new ResultException(CommandStatusType.InternalFailure, ex.Message);
                if (iCmd != null)
                {
                    // The failure block keeps the response code, so a caller can tell a rejected
                    // request, which has a code, from a parse failure, where the code is null.
                    iCmd.AddResponse(new SerialNumberBlock()
                    {
                        Result = resultEx.Result,
                        ResponseCode = respCode
                    }, true);

                    iCmd.SetFinalized(resultEx.Code, resultEx.Message);
                }
                else
                {
                    Log.Write("PrilaRoApi.OnS95Response: Error. " + resultEx);
                }
            }
            finally
            {
            }
        }

        // Response of commands which return their data in XDAT packets.

        private void OnXdatReceived(Object sender, EventArgs e)
        {
            ICommand iCmd = null;
            try
            {
                #region Validate the command and parse the response xml
                // get commaned from response.
                MessageTemplate responseData = GetMessageTemplateFromResponse(sender, out iCmd);


                // load the response.
                var responseId = responseData.Id;
                // iCmd is dereferenced here, so a failure to resolve it raises an exception, and
                // the catch only logs it. Either the command's own id or "XDAT" is accepted.
                if (responseId != iCmd.Name && responseId != "XDAT")
                {
                    throw new ResultException(CommandStatusType.InvalidResponse, string.Format("Expected a data packet with the packet id '{1}' or 'XDAT', but received '{0}'.", responseId, iCmd.Name));
                }
                #endregion Validate the command and parse the response xml

                // XDAT packets carry chunks of data; the command finishes only on the packet
                // marked as the last one.
                if (responseId == "XDAT")
                {
                    // check whether more data packets will come
                    var moreRecordsNode = responseData.RootNode.SelectSingleNode("IsMoreRecords");
                    // Only an IsMoreRecords node whose value is exactly "N" marks the final
                    // packet. A missing node or any other value, e.g. "Y", returns without
                    // finalizing, leaving the command open for more packets. The final packet's
                    // joined "Data" becomes the response.
                    if (moreRecordsNode == null || (string)((VariableNode)moreRecordsNode).Variable.Value != "N")
                    {
                        // more data cards or just not the final one
                        return;
                    }

                    // this is the last XDAT - pass the data to the command response.
                    iCmd.AddResponse(iCmd.JoinResponseData("Data"), true);

                    // command completed
                    iCmd.SetFinalized(CommandStatusType.Completed, null);
                }
                else
                {
                    // get the response code.
                    #region Check the command result
                    var respCodeString = responseData.RootNode.GetVariableNodeValueRef<string>("RetVal", isRequired: true);
                    int respCode;
                    // A missing or non-numeric RetVal, e.g. "X", ends the command as
                    // InvalidResponse.
                    if (respCodeString == null || !int.TryParse(respCodeString, out respCode))
                    {
                        throw new ResultException(CommandStatusType.InvalidResponse, "The response RetVal cannot be found or its value cannot be parsed to int.");
                    }

                    // Any nonzero RetVal, e.g. 1, returns without finalizing, so the command keeps
                    // waiting for its XDAT packets.
                    if (respCode != 0)
                    {
                        // expecting more data response packets
                        return;
                    }

                    // At this point RetVal parsed to 0. Only the literal "0" is rejected with
                    // RetValString as the message; another spelling such as "00" falls through and
                    // completes.
                    if (respCodeString == "0")
                    {
                        throw new ResultException(CommandStatusType.Rejected, responseData.RootNode.GetVariableNodeValueRef<string>("RetValString", isRequired: true) ?? "");
                    }

                    // Completes with an empty byte array as the response payload.
                    iCmd.AddResponse(new byte[0], true);

                    // command completed
                    iCmd.SetFinalized(CommandStatusType.Completed, null);
                    #endregion Check the command result
                }
            }
            catch (Exception ex)
            {
                // check if custom excetion, set reported status and values to report.
                var resultEx = ex as ResultException ?? new ResultException(CommandStatusType.InternalFailure, ex.Message);

                // These handlers report no response object on failure; they only set the final
                // status and message.
                if (iCmd != null)
                {
                    iCmd.SetFinalized(resultEx.Code, resultEx.Message);
                }
                else
                {
                    Log.Write("PrilaRoApi.OnXdatReceived: Error. " + resultEx);
                }
            }
            finally
            {
            }
        }
        // SFL response

        private void OnSflResponse(Object sender, EventArgs e)
        {
            ICommand iCmd = null;
            try
            {
                #region Validate the command and parse the response xml
                // get commaned from response.
                MessageTemplate responseData = GetMessageTemplateFromResponse(sender, out iCmd);

                // load the response.
                var responseId = responseData.Id;
                // Only "SFL" is accepted, though the error text quotes the command name as the
                // expected id.
                if (responseId != "SFL")
                {
                    throw new ResultException(CommandStatusType.InvalidResponse, string.Format("Expected a response packet with the id '{1}', but received '{0}'.", responseId, iCmd.Name));
                }
                #endregion Validate the command and parse the response xml

                #region Check the command result
                // Only a RetVal of exactly "0" is an error. Any other value, e.g. "1", or a null
                // value (allowed by isNotNull: false) completes the command.
                if (responseData.RootNode.GetVariableNodeValueRef<string>("RetVal", isRequired: true, isNotNull: false) == "0")
                {
                    // error
                    throw new ResultException(CommandStatusType.Rejected, responseData.RootNode.GetVariableNodeValueRef<string>("RetValString") ?? "");
                }

                #endregion Check the command result

                #region Process and report the response
                // command completed
                iCmd.SetFinalized(CommandStatusType.Completed, null);
                #endregion Process and report the response
            }
            catch (Exception ex)
            {
                // check if custom excetion, set reported status and values to report.
                var resultEx = ex as ResultException ?? new ResultException(CommandStatusType.InternalFailure, ex.Message);

                if (iCmd != null)
                {
                    // No response object is added, in either the success or the failure path.
                    iCmd.SetFinalized(resultEx.Code, resultEx.Message);
                }
                else
                {
                    Log.Write("PrilaRoApi.OnSflResponse: Error. " + resultEx);
                }
            }
            finally
            {
            }
        }
        // Standard response.

        private void OnStandardResponse(Object sender, EventArgs e)
        {
            ICommand iCmd = null;
            try
            {
                #region Validate the command and parse the response xml
                // get commaned from response.
                MessageTemplate responseData = GetMessageTemplateFromResponse(sender, out iCmd);

                // load the response.
                var responseId = responseData.Id;
                // A standard response must carry the same id as the command it answers, e.g.
                // command "ABC" needs reply id "ABC".
                if (responseId != iCmd.Name)
                {
                    throw new ResultException(CommandStatusType.InvalidResponse, string.Format("The id of the response '{0}' does not match the name of the command '{1}'. Not a standard response.", responseId, iCmd.Name));
                }
                #endregion Validate the command and parse the response xml

                #region Check the command result
                // RetVal "0" rejects with the optional RetValString, or an empty message when it
                // is absent; any other value completes with no response payload.
                if (responseData.RootNode.GetVariableNodeValueRef<string>("RetVal", isRequired: true, isNotNull: false) == "0")
                {
                    // error
                    throw new ResultException(CommandStatusType.Rejected, responseData.RootNode.GetVariableNodeValueRef<string>("RetValString", isRequired: false) ?? "");
                }
                #endregion Check the command result

                #region Process and report the response
                // command completed
                iCmd.SetFinalized(CommandStatusType.Completed, null);
                #endregion Process and report the response
            }
            catch (Exception ex)
            {
                // check if custom excetion, set reported status and values to report.
                var resultEx = ex as ResultException ?? new ResultException(CommandStatusType.InternalFailure, ex.Message);

                if (iCmd != null)
                {
                    iCmd.SetFinalized(resultEx.Code, resultEx.Message);
                }
                else
                {
                    Log.Write("PrilaRoApi.OnStandardResponse: Error. " + resultEx);
                }
            }
            finally
            {
            }
        }

        // Parameters list response.
        private void OnParametersListResponse(Object sender, EventArgs ea)
        {
            ICommand iCmd = null;
            try
            {
                #region Validate the command and parse the response xml
                // get commaned from response.
                MessageTemplate responseData = GetMessageTemplateFromResponse(sender, out iCmd);

                // load the response.
                var responseId = responseData.Id;
                // Same id rule as OnStandardResponse, but no RetVal check follows, so any reply
                // with a matching id completes.
                if (responseId != iCmd.Name)
                {
                    throw new ResultException(CommandStatusType.InvalidResponse, string.Format("The id of the response '{0}' does not match the name of the command '{1}'. Not a standard response.", responseId, iCmd.Name));
                }
                #endregion Validate the command and parse the response xml

                #region Process and report the response
                // Collects the "Parameter" nodes into the list that becomes the command's
                // response.
                var respPayload = responseData.RootNode.GetParamsList("Parameter");

                // add optional supported encryption type and processor parameters if present
                var supportedEncryptionType = responseData.RootNode.GetVariableNodeValueRef<string>("EncryptionType");
                // EncryptionType and Processor are optional nodes; each one present is appended as
                // one more named Parameter after the listed ones.
                if (supportedEncryptionType != null)
                {
                    respPayload.Add(new Parameter("EncryptionType", supportedEncryptionType));
                }
                var processor = responseData.RootNode.GetVariableNodeValueRef<string>("Processor");
                if (processor != null)
                {
                    respPayload.Add(new Parameter("Processor", processor));
                }

                // The list is reported as a single response before finalizing, so a caller sees
                // the payload when the command completes.
                iCmd.AddResponse(respPayload, true);

                // command completed
                iCmd.SetFinalized(CommandStatusType.Completed, null);
                #endregion Process and report the response
            }
            catch (Exception ex)
            {
                // check if custom excetion, set reported status and values to report.
                var resultEx = ex as ResultException ?? new ResultException(CommandStatusType.InternalFailure, ex.Message);

                if (iCmd != null)
                {
                    // A failure sets only the status and message; the partly built parameter list
                    // is not reported.
                    iCmd.SetFinalized(resultEx.Code, resultEx.Message);
                }
                else
                {
                    Log.Write("PrilaRoApi.OnParametersListResponse: Error. " + resultEx);
                }
            }
            finally
            {
            }
        }

        #endregion
    }
}
