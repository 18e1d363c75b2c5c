using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DeviceFramework;
using DeviceFramework.BinaryParser;
using DeviceFramework.CommonTypes;
using DeviceFramework.Data;

namespace PrilaRo.DeviceApi
{
    public partial class PrilaRoApi : IDisposable
    {
        private async Task<decimal> GetTipFormsAsync(string promptText, decimal amount, int[] percentages, Locale locale)
        {
            // Only the first two lines of the prompt are used, as captions for controls "1" and
            // "2". Any further lines are dropped.
            var promptTextArray = promptText.Split('\n');

            var result = await DisplayFormAsync(locale.FormCancelYesNoAsk, true, FormResponseType.FirstResponse, new List<FormProperty>()
            {
                new FormProperty("1", promptTextArray[0], FormControlAction.SetPropValue, FormPropertyName.CAPTION),
                new FormProperty("2", promptTextArray.Length > 1 ? promptTextArray[1] : "", FormControlAction.SetPropValue, FormPropertyName.CAPTION)
            }.ToArray()).ConfigureAwait(false);

            result.Result.ThrowIfResultNotCompleted(locale);

            // Control "3" is Cancel, "4" means the customer wants to tip, and any other control
            // means no tip.
            if(result.ControlId == "3")
            {
                throw new ErrorException("2", "Error", "Customer pressed Cancel.", CommandStatusType.Cancelled, locale.TransactionCancelled, "E");
            }
            else if (result.ControlId == "4")
            {
                var tipAmount = 0m;
                if (percentages != null && percentages.Length > 0)
                {
                    var tipPromptTextArray = locale.TipSelectPrompt.Split('\n');

                    var calculatedAmounts = new List<decimal>();

                    var props = new List<FormProperty>()
                    {
                        new FormProperty("1", tipPromptTextArray[0], FormControlAction.SetPropValue, FormPropertyName.CAPTION),
                        new FormProperty("2", tipPromptTextArray.Length > 1 ? tipPromptTextArray[1] : "", FormControlAction.SetPropValue, FormPropertyName.CAPTION)
                    };

                    var tipOptionCount = 0;
                    // At most four percentages are shown, on controls "3" to "6", because the form
                    // name is suffixed with the option count. Any extra entries in percentages are
                    // ignored.
                    for(; tipOptionCount < percentages.Length && tipOptionCount < 4; tipOptionCount++)
                    {
                        var percentage = percentages[tipOptionCount];

                        // A percentage of 0 means an "Other amount" button rather than a zero tip.
                        // Its placeholder amount of 0 tells the code after the selection to fall
                        // through to manual entry.
                        if (percentage == 0)
                        {
                            calculatedAmounts.Add(0);
                            props.Add(new FormProperty((tipOptionCount + 3).ToString(CultureInfo.InvariantCulture), locale.ButtonOtherAmount,
                                FormControlAction.SetPropValue, FormPropertyName.CAPTION));
                        }
                        else
                        {
                            // The tip is rounded to cents with Math.Round's default banker's
                            // rounding. For example, 10% of 12.25 gives 1.225, which rounds to
                            // 1.22.
                            var calcAmount = Math.Round(amount * percentage / 100, 2);
                            calculatedAmounts.Add(calcAmount);
                            // The caption shows the amount and the percentage on two lines, for
                            // example "$1.50\n(15%)". This control id is formatted with the
                            // current culture, while the zero-percentage branch above uses the
                            // invariant culture.
                            props.Add(new FormProperty((tipOptionCount + 3).ToString(), $"${calcAmount:F2}\n({percentage}%)", FormControlAction.SetPropValue, FormPropertyName.CAPTION));
                        }
                    }

                    // The selection form is shown only when at least two tip options were built.
                    // With zero or one option, the customer goes straight to manual amount entry.
                    if(tipOptionCount > 1)
                    {
                        var tipSelectResult = await DisplayFormAsync(locale.FormSelectButtons + tipOptionCount.ToString(), true, FormResponseType.FirstResponse, props.ToArray()).ConfigureAwait(false);

                        tipSelectResult.Result.ThrowIfResultNotCompleted(locale);

                        // Control "7" is the cancel button on the selection form. It sits just
                        // past the highest option control, which is "6".
                        if (tipSelectResult.ControlId == "7")
                        {
                            throw new ErrorException("2", "Error", "Customer pressed Cancel.", CommandStatusType.Cancelled, locale.TransactionCancelled, "E");
                        }

                        var parsedSelection = int.TryParse(tipSelectResult.ControlId, out var customerSelection);

                        if(!parsedSelection)
                        {
                            throw new ErrorException("2", "Error", "The device returned an invalid response.", CommandStatusType.InvalidResponse, locale.TransactionError, "E");
                        }

                        // Buttons are numbered from control "3" upward, so subtracting 3 maps the
                        // pressed control back to its index in calculatedAmounts. For example,
                        // control "5" selects the third tip option. A control id outside the range
                        // of options shown would throw here, because it is not checked first.
                        tipAmount = calculatedAmounts[customerSelection - 3];

                        // A tip of zero comes only from an "Other amount" button, where the
                        // percentage is 0. Any other choice returns its precomputed amount
                        // straight away. Zero falls through to the manual amount entry form below.
                        if(tipAmount != 0)
                        {
                            return tipAmount;
                        }
                    }
                }

                var tipEntryResult = await DisplayFormAsync(locale.FormAmountEntry, true, FormResponseType.FirstResponse, new List<FormProperty>()
                {
                    new FormProperty("1", locale.TipEntryPrompt, FormControlAction.SetPropValue, FormPropertyName.CAPTION)
                }.ToArray()).ConfigureAwait(false);

                tipEntryResult.Result.ThrowIfResultNotCompleted(locale);

                // ControlData of exactly "1" means cancel. Otherwise the first character is a
                // prefix, and the rest is the entered amount, possibly with leading spaces.
                if (tipEntryResult.ControlData == "1")
                {
                    throw new ErrorException("2", "Error", "Customer pressed Cancel.", CommandStatusType.Cancelled, locale.TransactionCancelled, "E");
                }
                // Substring(1) assumes ControlData has at least one character, so a null or empty
                // value throws here.
                var amountString = tipEntryResult.ControlData.Substring(1).TrimStart();

                // The amount is parsed with the invariant culture, so the decimal separator does
                // not depend on the host settings.
                var parsed = decimal.TryParse(amountString, NumberStyles.Number, CultureInfo.InvariantCulture, out tipAmount);

                if(!parsed)
                {
                    throw new ErrorException("2", "Error", "The device returned tip amount that cannot be parsed to a number.", CommandStatusType.InvalidResponse, locale.TransactionError, "E");
                }

                return tipAmount;
            }
            else
            {
                return 0.00m;
            }
        }

        /// <summary>
        /// The XPI path ignores promptText and percentages and always asks for a free amount entry.
        /// </summary>
        private async Task<decimal> GetTipXpiAsync(string promptText, int[] percentages, Locale locale)
        {
            var amountResult = await PromptAmountEntryXpiAsync(locale.TipEntryPrompt).ConfigureAwait(false);

            amountResult.Item1.ThrowIfResultNotCompleted(locale);

            return amountResult.Item2;
        }

        /// <summary>
        /// Displays a menu of choices on the screen.
        /// </summary>
        /// <param name="prompt">Prompt</param>
        /// <param name="choice1">Choice 1</param>
        /// <param name="choice2">Choice 2</param>
        /// <param name="choice3">Choice 3</param>
        /// <param name="choice4">Choice 4</param>
        /// <param name="doNotReturnToIdle">If false, the device will return to idle after a choice is made
        /// or when the display menu request times out or is cancelled.</param>
        /// <returns>Result with information about whether user has made a choice or whether the
        /// request has been cancelled. If user has made a choice, Code is complete and Choice
        /// property contains the selected choice.</returns>
        public StandardResponse DisplayMenuXpi(string prompt, string choice1, string choice2, string choice3, string choice4, bool doNotReturnToIdle = false)
        {
            // This is a synchronous wrapper. Running the async call on the thread pool avoids
            // deadlocking on a captured synchronization context. The first inner exception is
            // rethrown so callers see the original error type rather than an AggregateException,
            // though its original stack trace is lost.
            try
            {
                var task = Task.Run(async () =>
                {
                    return await DisplayMenuXpiAsync(prompt, choice1, choice2, choice3, choice4, doNotReturnToIdle);
                });

                return task.Result;
            }
            catch(AggregateException ex)
            {
                throw ex.InnerExceptions[0];
            }
        }

        /// <summary>
        /// Displays a menu of choices on the screen.
        /// </summary>
        /// <param name="prompt">Prompt</param>
        /// <param name="choice1">Choice 1</param>
        /// <param name="choice2">Choice 2</param>
        /// <param name="choice3">Choice 3</param>
        /// <param name="choice4">Choice 4</param>
        /// <param name="doNotReturnToIdle">If false, the device will return to idle after a choice is made
        /// or when the display menu request times out or is cancelled.</param>
        /// <returns>Standard response with information about whether user has made a choice or whether the
        /// request has been cancelled. If user has made a choice, Code is complete and Choice
        /// property contains the selected choice.</returns>
        public async Task<StandardResponse> DisplayMenuXpiAsync(string prompt, string choice1, string choice2, string choice3, string choice4, bool doNotReturnToIdle = false)
        {
            try
            {
                var promptArray = prompt.Split('\n');

                var param = new List<Parameter>
                {
                    new Parameter("Line1", promptArray[0]),
                    new Parameter("Line2", promptArray.Length > 1 ? promptArray[1] : ""),
                    new Parameter("Choice1", choice1),
                    new Parameter("Choice2", choice2),
                    new Parameter("Choice3", choice3),
                    new Parameter("Choice4", choice4),
                };

                if(doNotReturnToIdle)
                {
                    // This flag carries no value; its presence alone is what counts.
                    param.Add(new Parameter("DoNotReturnToIdle", ""));
                }

                var command = await ProcessCommand("DisplayMenuXpiAsync", "S13", OnDisplayMenuResponse, waitForAllResponses: false, timeoutDelayAfterXpiResult: 0,
                    commands: new[] { BinaryParser.CreateCommand("72_WITH_RESPONSE", new CommandParams(), true, Config.DisplayMenuCancelResponseTimeout) },
                    parameters: param.ToArray()).ConfigureAwait(false);

                // The response handler may not produce a StandardResponse, for example on timeout
                // or cancel. In that case a blank response carries just the command result, so
                // callers never receive null.
                var result = command.GetLastResponse<StandardResponse>();

                if(result == null)
                {
                    result = new StandardResponse();
                    result.Result = command.Result;
                }

                return result;
            }
            finally
            {
            }
        }

        /// <summary>
        /// Displays amount entry on the screen and waits for a sequence of digits.
        /// </summary>
        /// <param name="promptText">Prompt to be displayed.</param>
        /// <returns>Result with amount entered by user.</returns>
        public Tuple<ResultType, decimal> PromptAmountEntryXpi(string promptText)
        {
            try
            {
                var task = Task.Run(async () =>
                {
                    return await PromptAmountEntryXpiAsync(promptText);
                });

                return task.Result;
            }
            catch (AggregateException ex)
            {
                throw ex.InnerExceptions[0];
            }
        }

        /// <summary>
        /// Displays amount entry on the screen and waits for a sequence of digits.
        /// </summary>
        /// <param name="promptText">Prompt to be displayed.</param>
        /// <param name="mode">The amount asked for: "010" cash back, "020" a tip.</param>
        /// <returns>Result with amount entered by user.</returns>
        public async Task<Tuple<ResultType, decimal>> PromptAmountEntryXpiAsync(string promptText, string mode = "020")
        {
            try
            {
                var command = await ProcessCommand("PromptAmountEntryXpiAsync", "S21_AMOUNT_ENTRY", OnCodeResponse, waitForAllResponses: false, timeoutDelayAfterXpiResult: 0,
                    commands: new[] { BinaryParser.CreateCommand("S00", new CommandParams(new Parameter("ScreenDirective", ScreenDirectiveType.SECURITY_LEVEL_2), new Parameter("EmvFallbackMode", EmvFallbackModeType.Normal))) },
                    parameters: new Parameter[] { new Parameter("Mode", mode), new Parameter("PromptText", promptText) }).ConfigureAwait(false);

                var result = command.Result;

                if (result.IsNotCompleted)
                {
                    return new Tuple<ResultType, decimal>(result, 0);
                }

                var tag = command.GetLastResponse<string>();

                if(string.IsNullOrEmpty(tag))
                {
                    return new Tuple<ResultType, decimal>(result, 0);
                }

                var success = decimal.TryParse(tag, out var amount);

                // The device returns the amount in cents. For example, a tag of "1250" becomes
                // 12.50. A tag that cannot be parsed yields 0 while still reporting a completed
                // result.
                return new Tuple<ResultType, decimal>(result, success ? amount / 100 : 0);
            }
            finally
            {
            }
        }

        /// <summary>
        /// Asks end user a question and waits for yes/no answer.
        /// </summary>
        /// <param name="promptText">Question to be presented to the end user.</param>
        /// <returns>Result and the answer returned by the device.</returns>
        public Tuple<ResultType, string> PromptConfirmXpi(string promptText)
        {
            try
            {
                var task = Task.Run(async () =>
                {
                    return await PromptConfirmXpiAsync(promptText);
                });

                return task.Result;
            }
            catch (AggregateException ex)
            {
                throw ex.InnerExceptions[0];
            }
        }

        /// <summary>
        /// Asks end user a question and waits for yes/no answer.
        /// </summary>
        /// <param name="promptText">Question to be presented to the end user.</param>
        /// <returns>Result and the answer returned by the device.</returns>
        public async Task<Tuple<ResultType, string>> PromptConfirmXpiAsync(string promptText)
        {
            try
            {
                // The prompt supplies up to four lines, and any missing lines are sent as empty
                // strings.
                var promptArray = promptText.Split('\n');

                var command = await ProcessCommand("PromptConfirmXpiAsync", "S11", OnCodeResponse, waitForAllResponses: false, timeoutDelayAfterXpiResult: 0,
                    commands: new[] { BinaryParser.CreateCommand("S00", new CommandParams(new Parameter("ScreenDirective", ScreenDirectiveType.SECURITY_LEVEL_2), new Parameter("EmvFallbackMode", EmvFallbackModeType.Normal))) },
                    parameters: new List<Parameter>()
                    {
                        new Parameter("Line1", promptArray[0]),
                        new Parameter("Line2", promptArray.Length > 1 ? promptArray[1] : ""),
                        new Parameter("Line3", promptArray.Length > 2 ? promptArray[2] : ""),
                        new Parameter("Line4", promptArray.Length > 3 ? promptArray[3] : ""),
                    }.ToArray()).ConfigureAwait(false);

                var result = command.Result;

                // The answer is read only when the command completed; otherwise it is an empty
                // string.
                return new Tuple<ResultType, string>(result, result.IsCompleted ? command.GetLastResponse<string>() : "");
            }
            finally
            {
            }
        }

        /// <summary>
        /// Displays a message on the device screen and returns. Uses XPI commands or FORMS commands
        /// based on the Config.PreferForms property.
        /// </summary>
        /// <param name="messagesToDisplay">Line 1 text to display</param>
        /// <param name="locale">Locale to use for FORMS commands</param>
        /// <param name="delay">Optional delay in milliseconds before returning from the method</param>
        /// <param name="useFirstLineForSingleLineMsgXpi">If true, single line message will be displayed on first line.
        /// Otherwise, it will be displayed on second line.</param>
        /// <returns>Result type</returns>
        public ResultType DisplayMessages(string messagesToDisplay, Locale locale, int delay = -1, bool useFirstLineForSingleLineMsgXpi = false)
        {
            try
            {
                var result = Task.Run(async () =>
                {
                    return await DisplayMessagesAsync(messagesToDisplay, locale, delay, useFirstLineForSingleLineMsgXpi);
                }).Result;

                return result;
            }
            catch (AggregateException ex)
            {
                throw ex.InnerExceptions[0];
            }
        }

        /// <summary>
        /// Displays a message on the device screen and returns. Uses XPI commands or FORMS commands
        /// based on the Config.PreferForms property.
        /// </summary>
        /// <param name="messagesToDisplay">Line 1 text to display</param>
        /// <param name="locale">Locale to use for FORMS commands</param>
        /// <param name="delay">Optional delay in milliseconds before returning from the method</param>
        /// <param name="useFirstLineForSingleLineMsgXpi">If true, single line message will be displayed on first line.
        /// Otherwise, it will be displayed on second line.</param>
        /// <returns>Result type</returns>
        public async Task<ResultType> DisplayMessagesAsync(string messagesToDisplay, Locale locale, int delay = -1, bool useFirstLineForSingleLineMsgXpi = false)
        {
            try
            {
                // Display runs on its own task so that the optional delay below runs at the same
                // time as it. The total wait is the longer of the display time and the delay, not
                // their sum.
                var task = Task.Run(async () =>
                {
                    ResultType result;

                    if (Config.PreferForms)
                    {
                        result = await DisplayMessagesFormsAsync(messagesToDisplay, locale).ConfigureAwait(false);
                    }
                    else
                    {
                        result = await DisplayMessagesXpiAsync(messagesToDisplay, useFirstLineForSingleLineMsgXpi).ConfigureAwait(false);
                    }

                    return result;
                });

                // The default delay of -1 means no delay, so the method just waits for the display
                // to finish.
                if (delay == -1)
                {
                    return await task;
                }
                else
                {
                    using (Task waitTask = Task.Delay(delay))
                    {
                        await waitTask.ConfigureAwait(continueOnCapturedContext: false);
                    }
                }

                return await task;
            }
            catch (AggregateException ex)
            {
                throw ex.InnerExceptions[0];
            }
        }

        /// <summary>
        /// Displays a message on the device screen using XPI commands. Message can have up to 4 lines separated
        /// by new line characters. Returns immediately without waiting for anything.
        /// </summary>
        /// <param name="message">Message to display</param>
        /// <param name="useFirstLineForSingleLineMsgXpi">If true, single line message will be displayed on first line.
        /// Otherwise, it will be displayed on second line.</param>
        /// <returns>Result</returns>
        public ResultType DisplayMessagesXpi(string message, bool useFirstLineForSingleLineMsgXpi = false)
        {
            try
            {
                var result = Task.Run(async () =>
                {
                    return await DisplayMessagesXpiAsync(message, useFirstLineForSingleLineMsgXpi);
                }).Result;

                return result;
            }
            catch(AggregateException ex)
            {
                throw ex.InnerExceptions[0];
            }
        }

        /// <summary>
        /// Displays a message on the device screen using XPI commands. Message can have up to 4 lines separated
        /// by new line characters. Returns immediately without waiting for anything.
        /// </summary>
        /// <param name="message">Message to display</param>
        /// <param name="useFirstLineForSingleLineMsgXpi">If true, single line message will be displayed on first line.
        /// Otherwise, it will be displayed on second line.</param>
        /// <returns>Result</returns>
        public async Task<ResultType> DisplayMessagesXpiAsync(string message, bool useFirstLineForSingleLineMsgXpi = false)
        {
            try
            {
                // A message ending in '\n' splits into an extra empty line, which counts toward
                // the line number and changes the command chosen.
                var messageArray = message.Split('\n');

                // For some reason, when using S14 to display 4 lines, it will automatically time out within 30 second
                // unless you specify a longer timeout. We are setting timeout to 99999 seconds.
                var param = messageArray.Length == 1 ? new List<Parameter>() : new List<Parameter>()
                {
                    new Parameter("Timeout", 99999.ToString(CultureInfo.InvariantCulture))
                };

                string command;

                // Four or more lines use S14 with the first four lines, and any extra lines are
                // dropped.
                if(messageArray.Length >= 4)
                {
                    param.Add(new Parameter("Line1", messageArray[0]));
                    param.Add(new Parameter("Line2", messageArray[1]));
                    param.Add(new Parameter("Line3", messageArray[2]));
                    param.Add(new Parameter("Line4", messageArray[3]));

                    command = "S14";
                }
                else if(messageArray.Length == 1)
                {
                    if (!useFirstLineForSingleLineMsgXpi)
                    {
                        param.Add(new Parameter("Line1", " "));
                        param.Add(new Parameter("Line2", messageArray[0]));
                    }
                    else
                    {
                        param.Add(new Parameter("Line1", messageArray[0]));
                        param.Add(new Parameter("Line2", " "));
                    }
                    

                    command = "S09";
                }
                else
                {
                    // Two or three lines are shifted down one row, leaving Line1 blank.
                    param.Add(new Parameter("Line1", " "));
                    param.Add(new Parameter("Line2", messageArray[0]));
                    // When useFirstLineForSingleLineMsgXpi is true, only the first of several
                    // lines is shown. The flag is not limited to single-line messages.
                    if (messageArray.Length > 1 && !useFirstLineForSingleLineMsgXpi)
                    {
                        param.Add(new Parameter("Line3", messageArray[1]));
                        if (messageArray.Length > 2)
                        {
                            param.Add(new Parameter("Line4", messageArray[2]));
                        }
                    }

                    command = "S14";
                }

                var result = (await ProcessCommand("DisplayMessagesXpiAsync", command, null, false, 0, null, param.ToArray()).ConfigureAwait(false)).Result;

                return result;
            }
            finally
            {
            }
        }

        /// <summary>
        /// Displays a message on the device screen using FORMS commands. Message can have up to 4 lines separated
        /// by new line characters. Returns immediately without waiting for anything.
        /// </summary>
        /// <param name="message">Message to display</param>
        /// <param name="locale">Locale to use for FORMS commands</param>
        /// <returns>Result</returns>
        public ResultType DisplayMessagesForms(string message, Locale locale)
        {
            try
            {
                var result = Task.Run(async () =>
                {
                    return await DisplayMessagesFormsAsync(message, locale);
                }).Result;

                return result;
            }
            catch (AggregateException ex)
            {
                throw ex.InnerExceptions[0];
            }
        }

        /// <summary>
        /// Displays a message on the device screen using FORMS commands. Message can have up to 4 lines separated
        /// by new line characters. Returns immediately without waiting for anything.
        /// </summary>
        /// <param name="messagesToDisplay">Message to display</param>
        /// <param name="locale">Locale to use for FORMS commands</param>
        /// <returns>Result</returns>
        public async Task<ResultType> DisplayMessagesFormsAsync(string messagesToDisplay, Locale locale)
        {
            try
            {
                var formProperties = new List<FormProperty>();

                var lines = messagesToDisplay.Split('\n');

                // The locale form string has the format "formName;fontName;fontSize", where the
                // font parts are optional. Missing font parts stay null, so no font properties are
                // sent.
                var titleOptions = (lines.Length == 1 ? locale.FormSingleLine : locale.FormFourLines).Split(';');

                var formTitle = titleOptions[0].Trim();
                var fontName = titleOptions.Length > 1 ? titleOptions[1].Trim() : null;
                var fontSize = titleOptions.Length > 2 ? titleOptions[2].Trim() : null;

                // Control "3" is skipped in both layouts. Four lines go to controls 1, 2, 4 and 5,
                // while fewer lines start at control 2.
                if (lines.Length >= 4)
                {
                    SetControlCaption(formProperties, "1", lines[0], fontName, fontSize);
                    SetControlCaption(formProperties, "2", lines[1], fontName, fontSize);
                    SetControlCaption(formProperties, "4", lines[2], fontName, fontSize);
                    SetControlCaption(formProperties, "5", lines[3], fontName, fontSize);
                }
                else
                {
                    SetControlCaption(formProperties, "2", lines[0], fontName, fontSize);

                    if (lines.Length > 1)
                    {
                        SetControlCaption(formProperties, "4", lines[1], fontName, fontSize);

                        if (lines.Length > 2)
                        {
                            SetControlCaption(formProperties, "5", lines[2], fontName, fontSize);
                        }
                    }
                }

                return (await DisplayFormAsync(formTitle, true, FormResponseType.None, formProperties.ToArray()).ConfigureAwait(false)).Result;
            }
            finally
            {
            }
        }

        /// <summary>
        /// Each non-null value adds its own property, so a null caption still allows font settings
        /// to be applied to that control.
        /// </summary>
        private static void SetControlCaption(List<FormProperty> parameters, string controlId, string caption, string fontName, string fontSize)
        {
            if (caption != null)
            {
                parameters.Add(new FormProperty(controlId, caption, FormControlAction.SetPropValue, FormPropertyName.CAPTION));
            }

            if (fontName != null)
            {
                parameters.Add(new FormProperty(controlId, fontName, FormControlAction.SetPropValue, FormPropertyName.FONT_NAME));
            }

            if (fontSize != null)
            {
                parameters.Add(new FormProperty(controlId, fontSize, FormControlAction.SetPropValue, FormPropertyName.FONT_SIZE));
            }
        }

        /// <summary>
        /// Displays a message on the device screen using XPI commands. Message can have up to 2 lines separated
        /// by new line characters. Returns immediately without waiting for anything.
        /// </summary>
        /// <param name="message">Message to display</param>
        /// <returns>Result</returns>
        public ResultType DisplayBankResponseMessages(string message)
        {
            try
            {
                var result = Task.Run(async () =>
                {
                    return await DisplayBankResponseMessagesAsync(message);
                }).Result;

                return result;
            }
            catch (AggregateException ex)
            {
                throw ex.InnerExceptions[0];
            }
        }

        /// <summary>
        /// Displays a message on the device screen using XPI commands. Message can have up to 2 lines separated
        /// by new line characters. Returns immediately without waiting for anything.
        /// </summary>
        /// <param name="message">Message to display</param>
        /// <returns>Result</returns>
        public async Task<ResultType> DisplayBankResponseMessagesAsync(string message)
        {
            try
            {
                // A null message is shown as one empty line. Only exactly two lines set Line2;
                // three or more lines show only the first.
                var messageArray = message == null ? new[] { "" } : message.Split('\n');

                var param = new List<Parameter>();
                param.Add(new Parameter("Line1", messageArray[0]));

                if(messageArray.Length == 2)
                {
                    param.Add(new Parameter("Line2", messageArray[1]));
                }

                var result = (await ProcessCommand("DisplayBankResponseMessagesAsync", "S09", null, false, 0, null, param.ToArray()).ConfigureAwait(false)).Result;

                return result;
            }
            finally
            {
            }
        }

        /// <summary>
        /// Captures the signature using FORMS commands and returns the signature coordinates.
        /// </summary>
        /// <param name="formName">Form name to use.</param>
        /// <param name="signBeginTimeout">Amount of time in milliseconds after signature display is shown to user before capture is terminated.
        /// Set to 0 if you don't need to terminate the capture.</param>
        /// <param name="afterSignTimeout">Amount of time in milliseconds between the end of the first signature and the beginning of the next signature.
        /// Set to 0 if only one signature is expected to be captured.</param>
        /// <param name="eraseOnFirstPenDown">Defines whether to erase the signature area if pen down event is detected.
        /// True to erase, false otherwise.</param>
        /// <param name="isLittleEndian">The endianness of the image data returned by the device
        /// should be set to little or big endianness. True for little endianness, false for big endinanness.</param>
        /// <param name="signFormat">Format of the returned signature.</param>
        /// <param name="signBox">Signature box coordinates. Set to null to use the default values.</param>
        /// <param name="clearArea">Flag to clear the signature area. True to clear the area.</param>
        /// <param name="signResolution">Sampling resolution for X-Y coordinates [milliseconds] (XYB signature format only).
        /// Sampling resolution sets the time between two signature coordinates.</param>
        /// <param name="properties">Additional form properties.</param>
        /// <returns>Result and coordinates.</returns>
        public Tuple<ResultType, string> FormUpdatePropertiesCaptureSignature(string formName, int signBeginTimeout, int afterSignTimeout, bool eraseOnFirstPenDown,
            bool isLittleEndian, SignatureFormat signFormat, Box signBox, bool clearArea = true,
            int signResolution = 0, params FormProperty[] properties)
        {
            try
            {
                var task = Task.Run(async () =>
                {
                    return await FormUpdatePropertiesCaptureSignatureAsync<string>(formName, OnXbatchResponse, false, signBeginTimeout, afterSignTimeout, eraseOnFirstPenDown, isLittleEndian,
                        signFormat, signBox, clearArea, signResolution, properties);
                });

                return task.Result;
            }
            catch (AggregateException ex)
            {
                throw ex.InnerExceptions[0];
            }
        }

        /// <summary>
        /// Captures the signature using FORMS commands and returns the signature coordinates.
        /// </summary>
        /// <param name="formName">Form name to use.</param>
        /// <param name="signBeginTimeout">Amount of time in milliseconds after signature display is shown to user before capture is terminated.
        /// Set to 0 if you don't need to terminate the capture.</param>
        /// <param name="afterSignTimeout">Amount of time in milliseconds between the end of the first signature and the beginning of the next signature.
        /// Set to 0 if only one signature is expected to be captured.</param>
        /// <param name="eraseOnFirstPenDown">Defines whether to erase the signature area if pen down event is detected.
        /// True to erase, false otherwise.</param>
        /// <param name="isLittleEndian">The endianness of the image data returned by the device
        /// should be set to little or big endianness. True for little endianness, false for big endinanness.</param>
        /// <param name="signFormat">Format of the returned signature.</param>
        /// <param name="signBox">Signature box coordinates. Set to null to use the default values.</param>
        /// <param name="clearArea">Flag to clear the signature area. True to clear the area.</param>
        /// <param name="signResolution">Sampling resolution for X-Y coordinates [milliseconds] (XYB signature format only).
        /// Sampling resolution sets the time between two signature coordinates.</param>
        /// <param name="properties">Additional form properties.</param>
        /// <returns>Result and byte array containing the captured signature.</returns>
        public async Task<Tuple<ResultType, T>> FormUpdatePropertiesCaptureSignatureAsync<T>(string formName, EventHandler responseHandler, bool returnSignature, int signBeginTimeout, int afterSignTimeout, bool eraseOnFirstPenDown,
            bool isLittleEndian, SignatureFormat signFormat, Box signBox, bool clearArea = true,
            int signResolution = 0, params FormProperty[] properties) where T : class
        {
            // sw is not read anywhere below.
            var sw = new ExecutionTime();

            try
            {
                var param = new List<Parameter>
                {
                    new Parameter("FormName", formName),
                    new Parameter("DisableFormAfterOneEvent", "0"),
                    new Parameter("PresentationMode", (int)FormsPresentationModeType.Xpi)
                };
                
                // Caller properties are added before the signature parameters. PresentationMode is
                // added both before and after them.
                AddProperties(properties, param);
                
                param.Add(new Parameter("SigningBeginTimeout", signBeginTimeout));
                param.Add(new Parameter("AfterSigningTimeout", afterSignTimeout));
                param.Add(new Parameter("DisplayMode", eraseOnFirstPenDown ? "1" : "0"));
                param.Add(new Parameter("Endianness", isLittleEndian ? "1" : "0"));
                param.Add(new Parameter("Resolution", signResolution));
                param.Add(new Parameter("SaveMode", (int)signFormat));
                // A null box takes the default signature box.
                signBox = signBox ?? SignatureBox();
                param.Add(new Parameter("StartX", signBox.StartX));
                param.Add(new Parameter("StartY", signBox.StartY));
                param.Add(new Parameter("EndX", signBox.EndX));
                param.Add(new Parameter("EndY", signBox.EndY));
                param.Add(new Parameter("ClearAreaFlag", clearArea ? "1" : "0"));
                param.Add(new Parameter("PresentationMode", (int)FormsPresentationModeType.Xpi));

                var cmd = await ProcessCommand("FormUpdatePropertiesCaptureSignatureAsync", "UPDATE_PROPERTIES_CAPTURE_SIGNATURE", responseHandler, waitForAllResponses: false, timeoutDelayAfterXpiResult: 0, 
                    commands: returnSignature ? new ICommand[1] : null, parameters: param.ToArray()).ConfigureAwait(false);

                if (!returnSignature)
                {
                    // Without signature data, the batch response is cast to the requested tuple
                    // type. The "as" cast gives null if T does not match what PrepareBatchResponse
                    // returns.
                    return PrepareBatchResponse(cmd) as Tuple<ResultType, T>;
                }

                var result = cmd.Result;

                if (result.IsNotCompleted)
                {
                    return new Tuple<ResultType, T>(cmd.Result, null);
                }

                var signData = cmd.GetLastResponse<byte[]>();

                // A completed command with no signature bytes is reported as InternalFailure
                // rather than as success with null data.
                if(signData == null)
                {
                    result = new ResultType();
                    result.Code = CommandStatusType.InternalFailure;

                    return new Tuple<ResultType, T>(result, null);
                }

                return new Tuple<ResultType, T>(cmd.Result, signData as T);
            }
            finally
            {
            }
        }

        /// <summary>
        /// Displays the signature box and captures the signature. The capture is terminated
        /// after subsequent period of time expires. Returns the captured signature coordinates.
        /// </summary>
        /// <param name="signBeginTimeout">Amount of time in milliseconds after signing display is shown to user before capture is terminated.
        /// Set to 0 if you don't need to terminate the capture.</param>
        /// <param name="afterSignTimeout">Amount of time in milliseconds between the end of the first signature and the beginning of the next signature.
        /// Set to 0 if only one signature is expected to be captured.</param>
        /// <param name="eraseOnFirstPenDown">Defines whether to erase the signature area if pen down event is detected.
        /// True to erase, false otherwise.</param>
        /// <param name="isLittleEndian">The endianness of the image data returned by the device
        /// should be set to little or big endianness. True for little endianness, false for big endinanness.</param>
        /// <param name="signFormat">Format of the returned signature.</param>
        /// <param name="signatureBox">Signature box coordinates. Set to null to use the default values.</param>
        /// <param name="signatureFormName">Signature form name as defined in the application.</param>
        /// <param name="signResolution">Sampling resolution for X-Y coordinates [milliseconds] (XYB signature format only).
        /// Sampling resolution sets the time between two signature coordinates.</param>
        /// <returns>Result and signature coordinates.</returns>
        public Tuple<ResultType, byte[]> GetSignature(Box signatureBox, int signBeginTimeout, int afterSignTimeout,
            bool eraseOnFirstPenDown, bool isLittleEndian, SignatureFormat signFormat, string signatureFormName,
            int signResolution = 0)
        {
            try
            {
                var task = Task.Run(async () =>
                {
                    return await FormUpdatePropertiesCaptureSignatureAsync<byte[]>(signatureFormName, OnSignatureDataReceived, true, signBeginTimeout, afterSignTimeout, eraseOnFirstPenDown, isLittleEndian,
                        signFormat, signatureBox, true, signResolution, new FormProperty("5", "0", FormControlAction.SetPropValue, FormPropertyName.VISIBLE));
                });

                return task.Result;
            }
            catch (AggregateException ex)
            {
                throw ex.InnerExceptions[0];
            }
        }
    }
}
