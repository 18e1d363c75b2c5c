namespace RaldaRio
{
    /// <summary>
    /// CVM (Cardholder Verification Method). Obtained from the 8E tag.
    /// </summary>
    /// <remarks>
    /// The CVM can be formed by a Code and a Condition. Let's take 1 byte as reference:
    /// If the value is &lt; 0x20 (that's 32 decimal) then it's a code. We are going to use the lower 6 bits for the code itself
    /// If value is => 0x20 then it's a condition. Conditions are not evaluated in this lib
    /// </remarks>
    public class CVM
    {
        #region Inner enums

        /// <summary>
        /// Represents a valid code in a contact CVM list.
        /// </summary>
        public enum ContactCVMCode
        {
            /// <summary>
            /// Plaintext PIN Offline
            /// </summary>
            PlaintextPINOffline = 0x01,
            /// <summary>
            /// Enciphered PIN Online
            /// </summary>
            EncipheredPINOnline = 0x02,
            /// <summary>
            /// Plaintext PIN Offline + Signature
            /// </summary>
            PlaintextPINOfflineAndSignature = 0x03,
            /// <summary>
            /// Enciphered PIN Offline
            /// </summary>
            EncipheredPINOffline = 0x04,
            /// <summary>
            /// Enciphered PIN Offline + Signature
            /// </summary>
            EncipheredPINOfflineAndSignature = 0x05,
            /// <summary>
            /// Signature
            /// </summary>
            Signature = 0x1E,
            /// <summary>
            /// No requerie CVM
            /// </summary>
            NoCVM = 0x1F
        }

        /// <summary>
        /// Represents a valid code in a contactless CVM list
        /// </summary>
        public enum ContactlessCVMCode
        {
            /// <summary>
            /// Verifid Online PIN
            /// </summary>
            OnlinePIN = 0x80,
            /// <summary>
            /// Verified signature
            /// </summary>
            Signature = 0x40,
            /// <summary>
            /// An on-device cardholder-verification method was performed
            /// </summary>
            CDCVM = 0x80
        }
        #endregion

        #region Properties

        /// <summary>
        /// Gets whether it is required singature
        /// </summary>
        public bool IsSignature { get; private set; }
        
        /// <summary>
        /// Gets whether it is required PIN.
        /// </summary>
        public bool IsPIN { get; private set; }

        /// <summary>
        /// Gets whether it is required CD-CVM.
        /// </summary>
        public bool IsCDCVM { get; private set; }

        /// <summary>
        /// Gets weather it is required NoCVM.
        /// </summary>
        public bool IsNoCVM { get; private set; }

        #endregion

        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="CVM"/> class.
        /// </summary>
        /// <param name="cvm">The CVM code to procces.</param>
        /// <param name="isContactless">Specify if it's a contact or contactless CVM.</param>
        public CVM(string cvm, bool isContactless)
        {
            // The same input string is read under two different layouts. The caller's flag alone
            // picks the layout, since nothing in the string is checked to choose it.
            if (isContactless)
            {
                ContcactlessCVM(cvm);
            }
            else
            {
                ContcactCVM(cvm);
            }
        }
        #endregion

        #region Private methods

        /// <summary>
        /// The contactless layout reads two bytes as independent bit flags, so more than one method
        /// can be true at once. At least four hex characters are needed.
        /// </summary>
        private void ContcactlessCVM(string cvm)
        {
            // The first byte carries the online PIN bit (0x80) and the signature bit (0x40). For
            // "C0", both IsPIN and IsSignature are true.
            int codeAsInt = int.Parse(cvm.Substring(0, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
            this.IsSignature = ((int)ContactlessCVMCode.Signature & codeAsInt) == (int)ContactlessCVMCode.Signature;
            this.IsPIN = ((int)ContactlessCVMCode.OnlinePIN & codeAsInt) == (int)ContactlessCVMCode.OnlinePIN;

            // The CD-CVM bit is tested in the second byte, not the first. So the same value, 0x80,
            // means online PIN in byte one and CD-CVM in byte two.
            int conditionAsInt = int.Parse(cvm.Substring(2, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
            this.IsCDCVM = ((int)ContactlessCVMCode.CDCVM & conditionAsInt) == (int)ContactlessCVMCode.CDCVM;

            // IsNoCVM is derived from the three flags above, so it must be computed after all of
            // them are set.
            this.IsNoCVM = !IsSignature && !IsPIN && !IsCDCVM;
        }

        /// <summary>
        /// In the contact layout only the first byte is read, and it matches exactly one code.
        /// IsCDCVM is never set here, so it stays false.
        /// </summary>
        private void ContcactCVM(string cvm)
        {
            // The mask 0x3F keeps the lower six bits, so the two upper bits of the byte do not
            // affect the match. For "42", 0x42 & 0x3F = 0x02, which is EncipheredPINOnline, and
            // IsPIN becomes true. For "5E", the result is 0x1E, Signature.
            int codeAsInt = int.Parse(cvm.Substring(0, 2), System.Globalization.NumberStyles.AllowHexSpecifier) & 0x3F;
            // The combined codes 0x03 and 0x05 set both IsSignature and IsPIN. A code that matches
            // no enum value leaves every flag false, IsNoCVM included.
            this.IsSignature = ((int)ContactCVMCode.Signature == codeAsInt) ||
                               ((int)ContactCVMCode.PlaintextPINOfflineAndSignature == codeAsInt) ||
                               ((int)ContactCVMCode.EncipheredPINOfflineAndSignature == codeAsInt);
            this.IsPIN = ((int)ContactCVMCode.PlaintextPINOffline == codeAsInt) ||
                         ((int)ContactCVMCode.EncipheredPINOnline == codeAsInt) ||
                         ((int)ContactCVMCode.EncipheredPINOffline == codeAsInt) ||
                         ((int)ContactCVMCode.PlaintextPINOfflineAndSignature == codeAsInt) ||
                         ((int)ContactCVMCode.EncipheredPINOfflineAndSignature == codeAsInt);
            this.IsNoCVM = ((int)ContactCVMCode.NoCVM == codeAsInt);
        }
        #endregion
    }
}
