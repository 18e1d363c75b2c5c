/*
 * Builds the "S04" command carrying a box as four three-digit coordinates and a one-character
 * clear flag, taken either from a device model preset or from explicit values.
 */
namespace GalreRo
{
    public class SetSigCapBoxArea : FormCommandBase
    {
        private new byte[] Response { get; set; }

        private new byte[] ReturnValue { get; set; }

        /// <summary>
        /// Only "MX915" and "MX925" set the command; any other model leaves whatever state the
        /// parameterless base constructor sets.
        /// </summary>
        public SetSigCapBoxArea(string deviceModel)
        {
            switch (deviceModel)
            {
                case "MX915":
                    // D3 pads to at least three digits, e.g. 10 becomes "010".
                    SetCommandProperties("S04", true, 10.ToString("D3"), 150.ToString("D3"), 470.ToString("D3"), 270.ToString("D3"), new string('0', 1));
                    break;
                case "MX925":
                    SetCommandProperties("S04", true, 105.ToString("D3"), 280.ToString("D3"), 680.ToString("D3"), 450.ToString("D3"), new string('0', 1));
                    break;
            }
        }

        public SetSigCapBoxArea(int startX, int startY, int endX, int endY, char clearArea) :
            base("S04",
                true,
                startX.ToString("D3"),
                startY.ToString("D3"),
                endX.ToString("D3"),
                endY.ToString("D3"),
                new string(clearArea, 1))
        { }
    }
}
