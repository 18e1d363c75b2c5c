/*
 * Validates a transaction request against the configuration and the device state, and puts tip
 * buttons on the device form. A failing check writes response "Error", responsecode "2" and its
 * own description into _state.Reply and returns false. ValidRequestAmounts also sets
 * _state.TotalAmount and _state.TransactionType, so those values are set only after it passes.
 * Each tip method enqueues a FormEntryRequest on _cmdMgr and then calls ShowTipKeys, which
 * enqueues an UpdateFormElement that labels the buttons and shows or hides each one.
 */
using System;
using System.Threading;

using RaldaRio;
using RaldaRio.Commands;

namespace TalroRia
{
    public partial class Transaction : IDisposable
    {
        // The checks Start runs before the device is set up; each fills in the reply when it fails.

        private bool ValidDeviceEncryptionState()
        {
            // Encryption is required only when cfg_requireEncryption is "Yes" in any case, or
            // exactly "1". Any other value, such as "true", passes without looking at the device.
            if (!(_ctx.TransactionConfiguration.cfg_requireEncryption.Equals("Yes", StringComparison.InvariantCultureIgnoreCase) || _ctx.TransactionConfiguration.cfg_requireEncryption.Equals("1")) || _cmdMgr.IsEncryptionOn)
            {
                return true;
            }

            _state.Reply.response = "Error";
            _state.Reply.responsecode = "2";
            _state.Reply.description = "Device encryption is required but is not on";

            return false;
        }

        private bool ValidRequestAmounts()
        {
            decimal a;
            // The amount is trimmed before parsing, so " 12.50 " is accepted as 12.50.
            if (!decimal.TryParse(_ctx.TransactionRequest.amount.Trim(), out a))
            {
                _state.Reply.response = "Error";
                _state.Reply.responsecode = "2";
                _state.Reply.description = "Invalid Amount: '" + _ctx.TransactionRequest.amount + "'";

                return false;
            }
            else if (a < 0.00M)
            {
                _state.Reply.response = "Error";
                _state.Reply.responsecode = "2";
                _state.Reply.description = "Amount must be non-negative";

                return false;
            }

            _state.TotalAmount = a;
            // Only a transtype of "CREDIT", in any case, gives REFUND. Every other value,
            // including an empty one, gives Sale.
            _state.TransactionType = _ctx.TransactionRequest.transtype.Equals("CREDIT", StringComparison.InvariantCultureIgnoreCase) ? TransactionType.REFUND : TransactionType.Sale;

            return true;
        }

        private bool ValidCardSource()
        {
            if (_state.DoKeyedEntry || _state.IsMSRAllowed || _state.IsEMVAllowed || _state.IsCLSAllowed)
            {
                return true;
            }

            _state.Reply.response = "Error";
            _state.Reply.responsecode = "2";
            _state.Reply.description = "No card entry method is enabled";

            return false;
        }

        private bool ValidOptions()
        {
            if (_state.IsMSRCreditAllowed || _state.IsMSRDebitAllowed || _state.IsMSREBTAllowed || _state.IsMSRFoodStampsAllowed || _state.IsMSRGiftAllowed)
            {
                return true;
            }

            _state.Reply.response = "Error";
            _state.Reply.responsecode = "2";
            _state.Reply.description = "No payment type is enabled";

            return false;
        }

        // The tip twins of CommonCashback and CommonCashbackIPP: a preset key per tip value (hidden
        // when the value is 0), answered in CallBack's "FormEntryRequest" branch.

        private void CommonTip()
        {
            SendStatus("Tip Entry");

            _cmdMgr.EnqueueRequest(new FormEntryRequest("tip.K3Z", "PROMPTTIP1", "Tip?"));

            ShowTipKeys(_cmdMgr.IsISC ? 4 : 3);
        }

        private void CommonTipIPP()
        {
            SendStatus("Tip Entry");

            _cmdMgr.EnqueueRequest(new FormEntryRequest("tipa.K3Z", "PROMPTTIP1", "Tip?"));

            ShowTipKeys(3);
        }

        private void ShowTipKeys(int keys)
        {
            // The key count is capped at the number of tip values: an ISC device asks for 4 keys,
            // but with 3 values it gets 3. TipKeyLabels must hold at least that many entries.
            keys = Math.Min(keys, _state.TipKeyValues.Length);
            var fe = new FormElementType[keys * 2];
            string[] f = new string[keys * 2];
            string[] s = new string[keys * 2];
            // Key i fills index i with its label and index i + keys with its visibility, both
            // under the same field name. With 3 keys, indexes 0–2 label btn1–btn3, and indexes 3–5
            // give each button "H" when its tip value is 0, otherwise "S".
            for (int i = 0, j = keys; i < keys; i++, j++)
            {
                fe[i] = FormElementType.TA_BUTTON;
                f[i] = "btn" + (i + 1).ToString();
                s[i] = _state.TipKeyLabels[i];
                fe[j] = FormElementType.TA_BUTTON;
                f[j] = f[i];
                s[j] = _state.TipKeyValues[i] == 0 ? "H" : "S";
            }

            Thread.Sleep(1500);
            _cmdMgr.EnqueueRequest(new UpdateFormElement(fe, f, s));
        }
    }
}
