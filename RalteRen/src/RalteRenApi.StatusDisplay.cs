/*
 * Provides the screen-output, delay and card-entry entry points of the device API. DisplayLines
 * lays text pairs out on a fixed-size screen and writes each row through SetVariable.
 * ShowStatusAndDelay chains ShowStatus, which shows a message in a form, with a blocking Delay of
 * either the configured or a given length. WaitForEvent blocks until an event is set, and a
 * connection error from Comm also sets it. ReadCard and ReadKeyedCard both go through ReadCardImpl
 * and differ only in the keyed flag, the fallback and the prompt they pass.
 */
using DeviceFramework;
using FenviLin;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using DeviceFramework.Data;
using DeviceFramework.CommonTypes;
using DevResult = DeviceFramework.CommonTypes.ResultType;
using static DeviceFramework.Data.Extensions;
using static DeviceFramework.CommonTypes.CommandStatusType;

namespace RalteRen
{
    /// <summary>
    /// RalteRen API command implementation.
    /// </summary>
    public partial class RalteRenApi : DeviceBase, IDisposable
    {
        /// <summary>
        /// Display the given <paramref name="lines"/>, centered vertically on the screen.
        /// </summary>
        private DevResult DisplayLines(IEnumerable<LineItem> lines)
        {
            var executionTime = new ExecutionTime();

            try
            {
                Log.WriteTrace("RalteRenApi.DisplayLines: Starting.");

                int indent = RalteRenConfig.DeviceScreen.HorizontalIndent;
                int depth = RalteRenConfig.DeviceScreen.Height;
                int screenWidth = RalteRenConfig.DeviceScreen.Width;
                int printableArea = (screenWidth - indent);
                // Rows are written to variables whose names are numbers counting up from this
                // base; it is raised below to centre short lists vertically.
                int firstLine = 111;
                LineItem[] arrLines = lines.ToArray();
                // Rows beyond the screen height are dropped, so only the first depth items are
                // shown.
                if (arrLines.Length > depth)
                {
                    Log.Write("RalteRenApi.DisplayLines: Warning. The count of the items to display is greater than the screen height, the excess items will be ignored.", Logger.RecordType.Warning);
                    arrLines = arrLines.SubArray(0, depth).ToArray();
                }
                // Example: with a height of 8 and 3 items, the difference is 5, startLine is 2 and
                // the rows go to 113, 114 and 115.
                if (arrLines.Length != depth)
                {
                    int lineDifference = depth - arrLines.Length;
                    int startLine = lineDifference / 2;
                    firstLine = 111 + startLine;
                }

                // Only rows that have both a left and a right part count here. Max throws
                // InvalidOperationException on an empty sequence, so at least one line is
                // required.
                int maxRightItemLength = arrLines.Max(line => (!String.IsNullOrEmpty(line.Left) && !String.IsNullOrEmpty(line.Right)) ? line.Right.Length : 0);
                if (maxRightItemLength > printableArea)
                    return new DevResult
                    {
                        Code = InvalidRequest,
                        Message = "The right line item length is the greater than it can fit on the device screen"
                    };

                // Rows with only one part feed maxLeftLength and rows with both parts feed
                // maxRightLength; both are then capped at the printable width.
                int maxLeftLength = arrLines.Max(line => (String.IsNullOrEmpty(line.Left) || String.IsNullOrEmpty(line.Right)) ? line.Length : 0);
                int maxRightLength = arrLines.Max(line => (!String.IsNullOrEmpty(line.Left) && !String.IsNullOrEmpty(line.Right)) ? line.Length : 0);
                if (maxLeftLength > printableArea)
                    maxLeftLength = printableArea;
                if (maxRightLength > printableArea)
                    maxRightLength = printableArea;
                int maxLength = Math.Max(maxLeftLength, maxRightLength);

                // Example: printable width 30, maxLeftLength 10 and maxRightLength 18 give
                // halfDiff 10 and thirdDiff 4. lineIndent is 4 and totalIndent is 8, one indent
                // for each side.
                int halfDiff = (printableArea - maxLeftLength) / 2;
                int thirdDiff = (printableArea - maxRightLength) / 3;
                int lineIndent = Math.Min(halfDiff, thirdDiff);
                int totalIndent = lineIndent * 2;

                for (int i = 0; i < arrLines.Length; i++)
                {
                    var displayLine = "";
                    var lineItem = arrLines[i];
                    string leftString = lineItem.Left ?? "";
                    string rightString = lineItem.Right ?? "";
                    int leftLength = leftString.Length;
                    int rightLength = rightString.Length;
                    if (leftString != "")
                    {
                        // The left part is cut to maxLength first; a right part can shorten it
                        // again below.
                        displayLine = maxLength < leftLength
                            ? leftString.Substring(0, maxLength)
                            : leftString;
                    }
                    if (rightString != "")
                    {
                        // When both parts overflow, the left part gives way so the right part
                        // stays whole. If the right part alone fills maxLength, the left part is
                        // dropped.
                        if (leftLength + rightLength > maxLength)
                        {
                            displayLine = maxLength > rightLength
                            ? displayLine.Substring(0, maxLength - rightLength)
                            : "";
                        }
                        // Padding the right part to printableArea minus totalIndent minus the
                        // current text puts it flush right. Example: with width 30, totalIndent 8
                        // and left "Total" (5 chars), the right part is padded to 17 and the row
                        // is 22 chars long.
                        displayLine += maxLength >= rightLength
                            ? rightString.PadLeft(printableArea - totalIndent - displayLine.Length)
                            : rightString.Substring(0, maxLength);
                    }
                    if (lineIndent > 0)
                        displayLine = new string(' ', lineIndent) + displayLine;
                    // The screen indent is added only as far as room remains. With width 32,
                    // indent 2 and a 26-char row, indentSize is 2. If the row already fills the
                    // screen, indentSize is zero or negative and PadLeft leaves the row unchanged.
                    var indentSize = screenWidth - displayLine.Length;
                    if (indentSize > indent)
                        indentSize = indent;
                    var leftJust = displayLine.PadLeft(displayLine.Length + indentSize);
                    var r = SetVariable((firstLine + i).ToString(), leftJust);
                    // Stops at the first failed write; rows that were already set stay on the
                    // screen.
                    if (r.IsNotCompleted)
                        return r;
                }
                return DevResult.Completed;
            }
            finally
            {
                Log.WriteTrace("RalteRenApi.DisplayLines: " + executionTime.Elapsed(), Logger.RecordType.Trace);
                Log.WriteTrace("RalteRenApi.DisplayLines: Finished.");
            }
        }

        /// <summary>
        /// Display a status message, and create a delay that depends on the configured
        /// <see cref="TransactionConfig.DelayAfterShowingTxnStatus"/> value.
        /// </summary>
        /// <param name="formName">
        /// HTML5 form to use for display.
        /// </param>
        /// <param name="message">
        /// Status message to display.
        /// </param>
        /// <param name="locale">
        /// Locale for the display.
        /// </param>
        private DevResult ShowStatusAndDelay(string formName, string message, Locale locale, int delay = -1, string delayName = null)
        {
            DevResult r;
            // On a display failure the delay is skipped and the error is returned.
            if ((r = ShowStatus(formName, message, locale)).IsNotCompleted)
            {
                Log.Write($"ShowStatusAndDelay: Error. DisplayForm: {r}", Logger.RecordType.Error);
                return r;
            }

            Log.WriteTrace("RalteRenApi.ShowStatusAndDelay: DelayAfterShowingTxnStatus.");

            // A delay of -1 selects the configured DelayAfterShowingTxnStatus value; any other
            // value is passed to Delay as is.
            if (delay == -1)
                DelayAfterShowingTxnStatus();
            else
                Delay(delay, delayName ?? "Delay");

            return DevResult.Completed;
        }

        /// <summary>
        /// Display a status message.
        /// </summary>
        /// <param name="formName">
        /// HTML5 form to use for display.
        /// </param>
        /// <param name="message">
        /// Status message to display.
        /// </param>
        /// <param name="locale">
        /// Locale for the display.
        /// </param>
        private DevResult ShowStatus(string formName, string message, Locale locale)
        {
            // A null message shows nothing and counts as success, so ShowStatusAndDelay still
            // delays.
            if (message == null)
                return DevResult.Completed;
            // Newlines are escaped so the message stays on one log record.
            Log.Write($"DisplayForm: {formName}; {message.Replace("\n", "\\n")}");
            // The message is placed in the form's PROMPTLINE1 text element.
            var r = DisplayForm(formName, false, true, locale, new FormElement(FormElementType.Text, "PROMPTLINE1", message));
            if (r.Result.IsCompleted)
                return DevResult.Completed;
            Log.Write($"ShowStatus: Error. DisplayForm: {r.Result}", Logger.RecordType.Error);
            return r.Result;
        }

        /// <summary>
        /// Create a configured <see cref="TransactionConfig.DelayAfterShowingTxnStatus"/> delay.
        /// </summary>
        private void DelayAfterShowingTxnStatus()
        {
            Delay(Config.TransConfig.DelayAfterShowingTxnStatus, "DelayAfterShowingTxnStatus");
        }

        /// <summary>
        /// Create a configured <see cref="TransactionConfig.DelayAfterShowingTxnStatus"/> delay,
        /// accounting for the elapsed time since <paramref name="startTime"/>.
        /// </summary>
        private void DelayAfterShowingTxnStatus(DateTime startTime)
        {
            double configValue = Config.TransConfig.DelayAfterShowingTxnStatus;
            // startTime must be in UTC, because it is compared with DateTime.UtcNow.
            var elapsedTime = DateTime.UtcNow - startTime;
            var totalMs = elapsedTime.TotalMilliseconds;

            // Only the part of the delay not yet spent is waited. Example: 2000 ms configured and
            // 500 ms elapsed gives 1500 ms. If the elapsed time is not smaller than the configured
            // value, nothing is subtracted and the full configured delay is used.
            if (configValue > totalMs)
                configValue -= totalMs;

            // The cast drops any fractional milliseconds.
            Delay((int)configValue, "DelayAfterShowingTxnStatus(Adjusted)");
        }

        /// <summary>
        /// Create a delay for the specified number of milliseconds.
        /// </summary>
        private void Delay(int delay, string caller = null)
        {
            try
            {
                // A null caller is logged as "Delay".
                Log.Write($"{caller ?? "Delay"}: Delay: {delay:N0} ms.", Logger.RecordType.Trace);

                // Blocks the calling thread until the timer ends. For Task.Delay, -1 means wait
                // forever and other negative values throw ArgumentOutOfRangeException.
                using (var task = Task.Delay(delay))
                {
                    task.Wait();  // It would be so much nicer if we could await here.
                }
            }
            finally
            {
                // The finished trace is written even when the wait throws.
                Log.WriteTrace($"{caller ?? "Delay"}: Done.");
            }
        }

        /// <summary>
        /// Suspend operation and wait for the specified <paramref name="eventObj"/>
        /// to become signaled, using <see cref="ManualResetEvent.WaitOne(int)"/>.
        /// </summary>
        /// <returns>
        /// If true, the object was signaled. If false, the wait timed-out.
        /// </returns>
        private bool WaitForEvent(ManualResetEvent eventObj, string eventName, int waitTimeout = -1)
        {
            // A connection error sets the same event, so a dropped connection ends the wait early
            // and returns true, just like a normal signal.
            ConnectionErrorEventHandler handler = (sender, args) =>
            {
                Log.WriteTrace($"RalteRenApi.WaitForEvent: {eventName}.Wait.");
                eventObj.Set();
            };
            try
            {
                // The handler is subscribed only for this wait and removed in finally, so handlers
                // do not pile up on Comm across calls.
                Comm.ConnectionError += handler;
                Log.WriteTrace($"RalteRenApi.WaitForEvent: {eventName}.Wait.");
                // A timeout of -1 waits with no time limit; a false result means the timeout
                // passed without the event being set.
                return eventObj.WaitOne(waitTimeout);
            }
            finally
            {
                Comm.ConnectionError -= handler;
            }
        }

        /// <summary>
        /// Read EMV Chip Card, Magnetic Stripe Reader (MSR), Contactless or keyed-in data.
        /// </summary>
        /// <param name="txnData">
        /// Trans Data related to the current transaction.
        /// </param>
        /// <param name="fallback"></param>
        /// <param name="posCardEntryMessage"></param>
        public override CardEntryResult ReadCard(TransactionData txnData, FallbackType fallback, string posCardEntryMessage)
        {
            // The false flag marks this read as not keyed; ReadKeyedCard passes true.
            return ReadCardImpl(txnData, fallback, false, posCardEntryMessage);
        }

        /// <summary>
        /// Read manually entered card data.
        /// </summary>
        public override KeyedData ReadKeyedCard(TransactionData txnData)
        {
            // A keyed read uses no fallback and an empty POS prompt message.
            var resultObj = ReadCardImpl(txnData, FallbackType.None, true, string.Empty);
            // CVV is always returned empty, and Blob carries the Track3 value of the card result.
            return new KeyedData
            {
                Result = resultObj.Result,
                PAN = resultObj.PAN,
                ExpirationDate = resultObj.ExpirationDate,
                CVV = string.Empty,
                Blob = resultObj.Track3,
            };
        }
    }
}
