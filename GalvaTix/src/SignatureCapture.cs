/*
 * Runs a signature capture on a device through a command queue: Start enqueues the capture
 * request, and the caller feeds each device reply to ProcessResponseFromDevice, which enqueues the
 * next request. A started capture (result "0") leads to a size request, its reply to a block-count
 * request, and that reply sizes Blocks and enqueues one request per block. Block replies fill
 * their slots, and once all are filled SignatureObtained fires and GetObtainedSignature can join
 * them. A failed start raises Error instead.
 */
using RBA_SDK;
using RaldaRio;
using Commands = RaldaRio.Commands;
using System;
using System.Linq;

namespace GalvaTix
{
    internal class SignatureCapture
    {
        private CommandManager CmdManager { get; set; }
        private string FormName { get; set; }
        private string PromptIndex { get; set; }
        private string[] Blocks { get; set; }
        /// <summary>
        /// Set from the block-count reply and used to bound the slot index of each incoming block.
        /// </summary>
        private int TotalBlocks { get; set; }

        public event EventHandler SignatureObtained;
        public event ErrorEventHandler Error;

        public class ErrorEventArgs
        {
            public string ErrorMessage { get; private set; }

            public ErrorEventArgs(string errorMessage)
            {
                ErrorMessage = errorMessage;
            }
        }
        public delegate void ErrorEventHandler(object sender, ErrorEventArgs eventArgs);

        /// <summary>
        /// Any caller that omits promptIndex gets "165", which is passed unchanged to the signature
        /// request.
        /// </summary>
        public SignatureCapture(CommandManager cmdManager, string formName, string promptIndex = "165")
        {
            CmdManager = cmdManager;
            FormName = formName;
            PromptIndex = promptIndex;
        }

        public void Start()
        {
            CmdManager.EnqueueRequest(new Commands.SignatureRequest(PromptIndex, FormName));
        }

        private void RequestSignatureSize()
        {
            CmdManager.EnqueueRequest(new Commands.SignatureData(VariableId.SIGNWGHT));
        }

        private void RequestSignatureBlocksCount()
        {
            CmdManager.EnqueueRequest(new Commands.SignatureData(VariableId.SIGNCHKS));
        }

        private void RequestSignatureBlock(int blockIndex)
        {
            // Only ten block variables exist: index 0 maps to SIGNATURE_BLOCK_1 and index 9 to
            // SIGNATURE_BLOCK_10.
            if (blockIndex > 9)
                throw new ArgumentOutOfRangeException("blockIndex", $"The requested SIGNATURE_BLOCK_{blockIndex + 1} doesn't exist, the block count goes only up to 10");

            // The enum member is looked up by its built name, so Enum.Parse throws
            // ArgumentException if that name is not defined in VariableId.
            CmdManager.EnqueueRequest(new Commands.SignatureData((VariableId)Enum.Parse(typeof(VariableId), "SIGNATURE_BLOCK_" + (blockIndex + 1))));
        }

        public void ProcessResponseFromDevice(Commands.Command deviceResponse)
        {
            if (deviceResponse.IsSignatureReadyResponse())
            {
                string result = deviceResponse.GetResponseParameterValue(PARAMETER_ID.PARAM_RESULT);
                switch (result)
                {
                    case "0":
                        //Signature capture was successfully initiated. 
                        //Make sequence of requests for signature size, blocks count and blocks.
                        RequestSignatureSize();
                        break;
                    // Raises SignatureObtained without fetching blocks; if no count reply ever
                    // arrived, GetObtainedSignature returns an empty string.
                    case "1":
                        SignatureObtained?.Invoke(this, EventArgs.Empty);
                        break;
                    default:
                        //Signature capture failed, raise "Error" event with error desciption.
                        Error?.Invoke(this, new ErrorEventArgs($"Failed to initiate signature capture, error code '{result}'"));
                        break;
                }
            }

            //Making sequence of requests for signature size, blocks count and blocks
            else if (deviceResponse.IsGetSignatureSizeVariableResponse())
            {
                int signatureByteSize = deviceResponse.GetResponseParameterValueInt(PARAMETER_ID.PARAM_VARIABLE_VALUE_BINARY);

                // The count is requested only after the size reply arrives, keeping the requests
                // in sequence.
                RequestSignatureBlocksCount();
            }
            else if (deviceResponse.IsGetSignatureBlocksVariableResponse())
            {
                TotalBlocks = deviceResponse.GetResponseParameterValueInt(PARAMETER_ID.PARAM_VARIABLE_VALUE_BINARY);
                Blocks = new string[TotalBlocks];

                // A count of zero enqueues nothing and never raises SignatureObtained; a count
                // above ten enqueues ten requests and then throws at pos 10.
                for (int pos = 0; pos < TotalBlocks; ++pos)
                {
                    RequestSignatureBlock(pos);
                }
            }
            else if (deviceResponse.IsSignatureBlockResponse())
            {
                int blockNumber = deviceResponse.GetResponseParameterValueInt(PARAMETER_ID.PARAM_BINARY_BLOCK_NBR);
                // Block numbers start at 700, so block 700 goes to slot 0 and block 702 to slot 2.
                int index = blockNumber - 700;
                if (index >= TotalBlocks)
                    throw new ArgumentOutOfRangeException($"The index value of the signature block '{index}' is out of range");
                Blocks[index] = deviceResponse.GetResponseParameterValue(PARAMETER_ID.PARAM_VARIABLE_VALUE_BINARY);

                //All signature data has been retrieved - raise the "SignatureObtained" event.
                if(Blocks.All(block => block != null))
                    SignatureObtained?.Invoke(this, EventArgs.Empty);
            }
        }

        public string GetObtainedSignature()
        {
            if (Blocks == null)
                return string.Empty;

            // Returns null while any block is still missing, otherwise the blocks concatenated in
            // slot order.
            return Blocks.All(block => block != null)? String.Join("", Blocks): null;
        }
    }
}
