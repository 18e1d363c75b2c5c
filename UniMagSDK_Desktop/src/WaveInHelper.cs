using System;

namespace UniMagSDK_Desktop
{
    using HWAVEOUT = IntPtr;
    using HWAVEIN = IntPtr;

    // Most methods on the input wave device return this type;
    // most code doesn't care about the differentiation between failures;
    // no need for a delegate this way
    class WaveInHelper
    {
        /// <summary>
        /// Any nonzero return code becomes an exception whose message is just the code number.
        /// </summary>
        public static void Try(int err)
        {
            if (err != 0)
            {
                throw new Exception(err.ToString());
            }
        }
    }
}
