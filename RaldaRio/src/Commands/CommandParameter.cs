using PARAMETER_ID = RBA_SDK.PARAMETER_ID;

namespace RaldaRio.Commands
{
    /// <summary>
    /// One parameter of a command: a text value, or raw bytes when ValueAsByteArray is set.
    /// </summary>
    public class CommandParameter
    {
        public PARAMETER_ID ParameterId { get; set; }

        public string Value { get; set; }

        public byte[] ValueAsByteArray { get; set; }
    }
}
