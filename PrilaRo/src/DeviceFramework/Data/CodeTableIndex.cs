namespace PrilaRo.DeviceFramework.Data
{
    /// <summary>
    /// Defines seven bit code table index - use hex value of this enumeration in settings to identify code pages from associated standard
    /// </summary>
    /// <remarks>Table (2.2) Seven Bit Code Table Index</remarks>
    public enum CodeTableIndex
    {
        /// <summary>
        /// ISO 8859-1 Latin-1 Western European
        /// </summary>
        Cti01Latin1WesternEuropean = 1,

        /// <summary>
        /// ISO 8859-2 Latin-2 Central European
        /// </summary>
        Cti02Latin2CentralEuropean,

        /// <summary>
        /// ISO 8859-3 Latin-3 South European
        /// </summary>
        Cti03Latin3SouthEuropean, //03d

        /// <summary>
        /// ISO 8859-4 Latin-4 North European
        /// </summary>
        Cti04Latin4NorthEuropean, //04d

        /// <summary>
        /// ISO 8859-5 Latin/Cyrillic
        /// </summary>
        Cti05LatinCyrillic, //05d

        /// <summary>
        /// ISO 8859-6 Latin/Arabic
        /// </summary>
        Cti06LatinArabic, //06d

        /// <summary>
        /// ISO 8859-7 Latin/Greek
        /// </summary>
        Cti07LatinGreek, //07d

        /// <summary>
        /// ISO 8859-8 Latin/Hebrew
        /// </summary>
        Cti08LatinHebrew, //08d

        /// <summary>
        /// ISO 8859-9 Latin-5 Turkish
        /// </summary>
        Cti09Latin5Turkish, //09d

        /// <summary>
        /// ISO 8859-13 Latin-7 Baltic Rim
        /// </summary>
        Cti13Latin7BalticRim = 13,

        /// <summary>
        /// ISO 8859-15 Latin-9
        /// </summary>
        Cti15Latin9 = 15

    }
}
