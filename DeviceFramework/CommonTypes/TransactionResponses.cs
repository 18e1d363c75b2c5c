using System.Collections.Generic;

namespace DeviceFramework.CommonTypes
{
    /// <summary>
    /// The first GEN AC (IDeviceApi.TransactionInitiation): the EMV reply and the online PIN
    /// the card asked for.
    /// </summary>
    public class TransactionInitiationResponse : EmvTransactionResponse
    {
        public string PinKsn { get; set; }
        public string PinBlock { get; set; }
    }

    /// <summary>
    /// The second GEN AC (IDeviceApi.TransactionCompletion) with the issuer script results.
    /// Scripts starts empty, as ToParametersList needs it.
    /// </summary>
    public class TransactionCompletionResponse : EmvOnlineTransactionResponse
    {
        public byte[] ScriptResults { get; set; }

        public TransactionCompletionResponse()
        {
            Scripts = new List<Parameter>();
        }
    }
}
