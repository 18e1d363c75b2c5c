namespace PrilaRo.DeviceFramework.CommonTypes
{
    /// <summary>
    /// This enumeration defines what type of encryption that has been applied
    /// </summary>
    public enum EncryptionType
    {
        /// <summary>
        /// No Encryption Enabled
        /// </summary>
        NOE = 0,

        /// <summary>
        /// The supplied data has been transformed by Ixdara Semi Public Key (VSP)
        /// </summary>
        VSP = 1,

        /// <summary>
        /// The supplied data has been transformed by Industry Standard Public Key (PKI)
        /// </summary>
        PKI = 2,

        /// <summary>
        /// The supplied data has been transformed by Ixdara Semi Digital (VSD)
        /// </summary>
        VSD = 5,
    }
}
