/*
 * Translates raw cardholder-verification bytes into enum values. A rule's first byte gives the
 * method code, its second byte gives the condition, a separate byte gives the result code, and bit
 * 0x40 is the continue-on-failure flag. CvmListType and CvmResultType both decode their bytes
 * through these helpers.
 */
using System.Linq;

namespace DeviceFramework.CommonTypes
{
    public static class Cvm
    {
        public static CvmMethodType GetCvmMethod(byte cvmMethod)
        {
            // Bits 0x40 and 0x80 are masked off so that the apply-next-rule flag does not affect
            // the match; both 0x42 and 0x02 look up code 2.
            byte selectedCvmAction = (byte)(cvmMethod & 0x3F);
            // A code that matches none of these enum values returns default(CvmMethodType), the
            // enum's zero value.
            return new[] {
                CvmMethodType.FailCvm,
                CvmMethodType.PinByIccPlain,
                CvmMethodType.PinOnlineEnciphered,       
                CvmMethodType.PinByIccPlainAndSig,
                CvmMethodType.PinByIccEnciphered,
                CvmMethodType.PinByIccEncipheredAndSig,
                CvmMethodType.Signature,
                CvmMethodType.NoCvm,
                CvmMethodType.NotPerformed}.FirstOrDefault(cvmAction => ((byte) cvmAction) == selectedCvmAction);
        }

        public static CvmConditionType GetCvmCondition(byte selectedCvmCondition)
        {
            // Here the whole byte is compared without masking, and an unmatched value gives the
            // enum's zero value.
            return new[] {
                CvmConditionType.Always,
                CvmConditionType.UnattendedCash,
                CvmConditionType.NotCashOrCashback,
                CvmConditionType.CvmSupportedByTerminal,
                CvmConditionType.ManualCash,
                CvmConditionType.PurchaseWithCashback,
                CvmConditionType.CurrencyMatchAppAndUnderX,
                CvmConditionType.CurrencyMatchAppAndOverX,
                CvmConditionType.CurrencyMatchAppAndUnderY,
                CvmConditionType.CurrencyMatchAppAndOverY}.FirstOrDefault(cvmCondition => ((byte) cvmCondition) == selectedCvmCondition);
        }

        public static CvmResultCodeType GetResult(byte selectedCvmResult)
        {
            return new[] {
                default(CvmResultCodeType),
                CvmResultCodeType.Failed,
                CvmResultCodeType.Successful}.FirstOrDefault(cvmResult => ((byte) cvmResult) == selectedCvmResult);
        }

        public static bool IsApplyNextRule(byte cvmMethod)
        {
            return ((cvmMethod) & 0x40) != 0;
        }
    }
}
