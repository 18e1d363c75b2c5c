/*
 * Checks HalBase rules that need no device by calling its non-public methods through reflection on
 * a NoDeviceHal. The result mapping is tested in two ways: from a gateway reply's response,
 * description and approved amount, and from the 8A tag of a host reply. The health-card tests
 * build a HalTransactionData through its non-public constructor. They then call GetIiasAmounts
 * with a lookup that answers only for the card's first six digits. HealthSale has to run first,
 * because it configures hal.Config and gives it a DeviceConfig before the transaction data is
 * built from it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using DeviceFramework;
using DeviceFramework.CommonTypes;
using FenviLin;
using NorlaZa;
using Xunit;

namespace Tests.Hal
{
    /// <summary>
    /// The rules HalBase holds that need no device: the transaction result it takes from a gateway
    /// reply, and the health-card (IIAS) amounts it takes from the POS callback. Its device jobs
    /// run through the RalteRen and Ixdara plug-ins.
    /// </summary>
    public class HalRulesTests
    {
        /// <summary>
        /// HalBase with no device: the rules under test never call the device API.
        /// </summary>
        private sealed class NoDeviceHal : HalBase
        {
            public override IDeviceApi CreateDeviceApi(IniConfig ini, CommConfig commConfig, Logger log) => null;
            public override Assembly GetAssembly() => typeof(NoDeviceHal).Assembly;
        }

        /// <summary>
        /// Finds a non-public HalBase method by name, whether instance or static, and invokes it;
        /// pass null as the target for a static method. A name that matches nothing leaves method
        /// null, so the Invoke call fails with a NullReferenceException.
        /// </summary>
        private static object Call(object target, string name, params object[] args)
        {
            var method = typeof(HalBase).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
            try
            {
                return method.Invoke(target, args);
            }
            catch (TargetInvocationException ex)
            {
                // Throws the method's own exception instead of the reflection wrapper, so tests
                // can assert on its type, as Assert.Throws<ErrorException> does below.
                throw ex.InnerException;
            }
        }

        /// <summary>
        /// Every row asks for 25.00. The same Success/Approved reply maps to Approved at an
        /// approved amount of 25.00 and to ApprovedPartially at 10.00. In the failure rows the text
        /// decides: "INVALID PIN 775" gives PinTryExceeded, plain "INVALID PIN" gives InvalidPin,
        /// and a null description gives Undefined.
        /// </summary>
        [Theory]
        [InlineData("Success", "Approved", "25.00", TransactionResult.Approved)]
        [InlineData("Success", "Approved", "10.00", TransactionResult.ApprovedPartially)]
        [InlineData("Fail", "Declined: TIMED OUT waiting for host", "", TransactionResult.UnableToConnect)]
        [InlineData("Fail", "PLEASE CALL - PIN REQUIRED", "", TransactionResult.VoiceReferral)]
        [InlineData("Fail", "INVALID PIN 775", "", TransactionResult.PinTryExceeded)]
        [InlineData("Fail", "INVALID PIN", "", TransactionResult.InvalidPin)]
        [InlineData("Fail", "chip_declined", "", TransactionResult.DeclinedByChip)]
        [InlineData("Fail", "Do not honor", "", TransactionResult.Declined)]
        [InlineData("Fail", null, "", TransactionResult.Undefined)]
        public void TransactionResultIsTakenFromTheGatewayReplyText(string response, string description, string approvedAmount, TransactionResult expected)
        {
            // The method is static, so the target is null. 25.00m is the amount asked, which the
            // rows show is set against approvedAmount.
            var result = Call(null, "GetTransactionResultFromResponseData", response, description, approvedAmount, 25.00m);

            Assert.Equal(expected, result);
        }

        /// <summary>
        /// Without an 8A tag the result is Undefined, even though another host tag is present.
        /// </summary>
        [Theory]
        [InlineData("00", TransactionResult.Approved)]
        [InlineData("10", TransactionResult.ApprovedPartially)]
        [InlineData("75", TransactionResult.PinTryExceeded)]
        [InlineData("05", TransactionResult.Declined)]
        [InlineData(null, TransactionResult.Undefined)]
        public void TransactionResultIsTakenFromTheReplysArcFirst(string arc, TransactionResult expected)
        {
            using (var hal = new NoDeviceHal())
            {
                // A 9F26 tag is always in the list, so the method has to pick 8A out of it rather
                // than read a single entry. The ARC goes in as its two ASCII bytes.
                var hostTags = new List<Parameter> { new Parameter("9F26", new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }) };
                if (arc != null)
                    hostTags.Add(new Parameter("8A", System.Text.Encoding.ASCII.GetBytes(arc)));

                Assert.Equal(expected, Call(hal, "GetTransactionResultFromArc", hostTags));
            }
        }

        /// <summary>
        /// Builds a SALE for the given amount as the nested non-public HalTransactionData. Its
        /// constructor takes the transaction config, the request, hal.Config, a message callback
        /// that drops every message, and the log.
        /// </summary>
        private static TransactionData HealthSale(HalBase hal, string amount)
        {
            hal.Config.ConfigureBeforeConnection(new DeviceConnectRequest
            {
                configfile = "HalRulesTests.ini", connectiontype = "TCPIP", ip = "127.0.0.1", port = 1
            });
            hal.Config.DeviceConfig = new DeviceConfig();
            var dataType = typeof(HalBase).GetNestedType("HalTransactionData", BindingFlags.NonPublic);
            // The public and non-public binding flags reach the constructor whatever its access,
            // but the argument array must match its parameters in order and type.
            return (TransactionData)Activator.CreateInstance(dataType, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null,
                new object[]
                {
                    new DeviceTransactionConfig { cfg_credit = "1", cfg_contactlessMode = "none", cfg_emvMerchantDecision = "0" },
                    new DeviceTransactionRequest { transtype = "SALE", amount = amount },
                    hal.Config, (Action<string>)(msg => { }), hal.Config.Log
                }, null);
        }

        /// <summary>
        /// The PAN starts with 476173. The lookup returns the POS amounts only for that six-digit
        /// prefix and null for any other. The trailing false is passed as given.
        /// </summary>
        private static object GetIiasAmounts(HalBase hal, TransactionData txnData, Dictionary<string, string> fromPos)
        {
            var cardData = new CardData { CardEntryData = new CardEntryResult { PAN = "4761739001010119" } };
            return Call(hal, "GetIiasAmounts", txnData, cardData, Locale.Default(),
                (Func<string, Dictionary<string, string>>)(bin => bin == "476173" ? fromPos : null), false);
        }

        [Fact]
        public void HealthCardAmountFromThePosBecomesTheSaleTotal()
        {
            using (var hal = new NoDeviceHal())
            {
                var txnData = HealthSale(hal, "55.00");
                // Traced: the sale asks for 55.00 but the POS gives 40.00 as AmtHealth4S, so the
                // total becomes 40.00. The 30.00 prescription fits within it, and the 2.50
                // SalesTax is kept in its own field.
                var amounts = (IiasAmountsData)GetIiasAmounts(hal, txnData, new Dictionary<string, string>
                {
                    { "AmtHealth4S", "40.00" }, { "SalesTax", "2.50" }, { "AmtPrescr4U", "30.00" }
                });
                // The amounts are attached to txnData before TotalAmount is read, so the 40.00
                // total is checked through them.
                txnData.IiasAmounts = amounts;

                Assert.True(amounts.IsHealthCard);
                Assert.Equal(2.50m, amounts.SalesTax);
                // SalesTax travels apart; the itemized amounts go on, with partial approval off.
                Assert.Equal(new[] { "AmtHealth4S", "AmtPrescr4U", "allow_partial" },
                    amounts.IndustrySpecificParams.ConvertAll(p => p.Key).ToArray());
                Assert.Equal(40.00m, txnData.TotalAmount);
            }
        }

        [Fact]
        public void HealthCardPartialApprovalFromThePosIsTurnedOff()
        {
            using (var hal = new NoDeviceHal())
            {
                var txnData = HealthSale(hal, "55.00");
                var amounts = (IiasAmountsData)GetIiasAmounts(hal, txnData, new Dictionary<string, string>
                {
                    { "AmtHealth4S", "40.00" }, { "allow_partial", "1" }
                });

                // Even when the POS sends allow_partial=1, it comes out as 0, and the keys keep
                // the order the POS gave them.
                Assert.Equal(new[] { "AmtHealth4S=40.00", "allow_partial=0" },
                    amounts.IndustrySpecificParams.ConvertAll(p => p.Key + "=" + p.Value).ToArray());
            }
        }

        /// <summary>
        /// In row one, 30.00 plus 15.00 makes 45.00 itemized against a 40.00 Amount, so it is
        /// rejected. Row two fails on parsing 'abc'. Row three is all zeros and gets the plain FSA
        /// error.
        /// </summary>
        [Theory]
        [InlineData("40.00", "30.00", "15.00", "Invalid FSA card usage, itemized sum is greater than the total.")]
        [InlineData("40.00", "abc", "15.00", "Invalid amount 'abc' provided in the IIAS response parameter AmtPrescr4U.")]
        [InlineData("0", "0", "0", "Invalid FSA card usage.")]
        public void HealthCardAmountsThatDoNotAddUpAreRejected(string amount, string prescription, string vision, string error)
        {
            using (var hal = new NoDeviceHal())
            {
                var txnData = HealthSale(hal, "55.00");
                var ex = Assert.Throws<ErrorException>(() => GetIiasAmounts(hal, txnData, new Dictionary<string, string>
                {
                    { "Amount", amount }, { "AmtPrescr4U", prescription }, { "AmtVision4V", vision }
                }));

                // ErrorException reaches the test directly because Call unwraps it, and only its
                // Description is compared.
                Assert.Equal(error, ex.Description);
            }
        }
    }
}
