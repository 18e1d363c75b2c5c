using System.Text;

namespace DeviceFramework.Data
{
    public static class ByteTextExtensions
    {
        /// <summary>
        /// The bytes as ASCII text: an ARC {0x30, 0x30} is "00". Null gives null.
        /// </summary>
        public static string ToAsciiString(this byte[] data)
        {
            return data == null ? null : Encoding.ASCII.GetString(data);
        }
    }
}
