/*
 * Bundles several commands into one "XBATCH" command and splits its reply back among them.
 * GetInstance joins the commands' texts with the record separator character. The Response setter
 * cuts the reply at that same character, hands the parts to the bundled commands in list order,
 * and collects each command's result into ReturnValue.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace GalreRo
{
    public class CommandBatch : FormCommandBase
    {
        private static readonly string RS_AS_STRING = new string('\u001E', 1);

        private List<FormCommandBase> _lstCommand;

        public string[] ReturnValue { get; protected set; }

        /// <summary>
        /// Hides the base Response with new, so this setter runs only through a CommandBatch
        /// reference; a FormCommandBase reference sets the base member instead.
        /// </summary>
        public new byte[] Response
        {
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("Response byte array is null.", innerException: null);
                }
                if (value.Length < _cmdName.Length + 2)
                {
                    throw new ArgumentException("Response byte array is to short.");
                }

                // Skips the command name plus one byte and leaves off the last two bytes; e.g.
                // name "XBATCH" (6 bytes) and a 20-byte reply decode 11 bytes, from index 7 to 17.
                string strValue = Encoding.UTF8.GetString(value, _cmdName.Length + 1, value.Length - _cmdName.Length - 1 - 2);

                string[] responseParts = strValue.Split(new char[] { '\u001E' }, StringSplitOptions.None);

                int iGlobalIndex = -1;
                foreach (FormCommandBase fcbSub in _lstCommand)
                {
                    // Parts are matched to commands by position, so fewer parts than commands
                    // throws IndexOutOfRangeException. Each sub-response is the part's UTF-8 bytes
                    // followed by two zero bytes.
                    byte[] bResponse = new byte[Encoding.UTF8.GetByteCount(responseParts[++iGlobalIndex]) + 2];
                    Encoding.UTF8.GetBytes(
                        responseParts[iGlobalIndex],
                        0,
                        responseParts[iGlobalIndex].Length,
                        bResponse,
                        0);
                    fcbSub.Response = bResponse;
                }

                iGlobalIndex = -1;
                foreach (FormCommandBase fcbSub in _lstCommand)
                {
                    // Replaces each part with the command's type name and its ReturnValue; parts
                    // beyond the command count keep their raw text.
                    responseParts[++iGlobalIndex] = fcbSub.GetType().Name + "\t: " + fcbSub.ReturnValue;
                }

                ReturnValue = responseParts;

                ResponseAsHexString =
                    Encoding.UTF8.GetString(value, 0, _cmdName.Length)
                    + Helper.ToHexString(value, _cmdName.Length, value.Length - 2);
            }
        }

        private CommandBatch(List<FormCommandBase> lstCommand, string strCommand) :
            base("XBATCH", strCommand)
        {
            _lstCommand = lstCommand;
        }

        public static CommandBatch GetInstance(List<FormCommandBase> lstCommands)
        {
            bool boolIsFirstCommand = true;
            string strCommand = null;
            foreach (FormCommandBase fcbSub in lstCommands)
            {
                if (boolIsFirstCommand)
                {
                    boolIsFirstCommand = false;
                    strCommand = fcbSub.CommandAsString;
                }
                else
                {
                    // With commands "A" and "B" this gives "A", the record separator, then "B"; an
                    // empty list leaves strCommand null.
                    strCommand = strCommand + CommandBatch.RS_AS_STRING + fcbSub.CommandAsString;
                }
            }

            return new CommandBatch(lstCommands, strCommand);
        }
    }
}
