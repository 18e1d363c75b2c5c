/*
 * Builds the "S03" command from eight parameters, each with a default, passing them in fixed order
 * to the base constructor.
 */
namespace GalreRo
{
    public class SetSigCapParams : FormCommandBase
    {
        private new byte[] Response { get; set; }

        private new byte[] ReturnValue { get; set; }

        /// <summary>
        /// Numbers are padded with D3, so the default 0 becomes "000"; chars become one-character
        /// strings, and fileName is passed as given, even when null.
        /// </summary>
        public SetSigCapParams(
            int maxWaitBefore = 0,
            int maxWaitAfter = 0,
            char displayMode = '0',
            char endianness = '0',
            int resolution = 0,
            char savMode = '5',
            char saveInFlash = '0',
            string fileName = null) :
            base(
                "S03",
                true,
                maxWaitBefore.ToString("D3"),
                maxWaitAfter.ToString("D3"),
                new string(displayMode, 1),
                new string(endianness, 1),
                resolution.ToString("D3"),
                new string(savMode, 1),
                new string(saveInFlash, 1),
                fileName)
        {
        }
    }
}
