/*
 * Holds signature-capture settings as strings and registers each one with the base configuration's
 * Properties list under a string index. It follows the same pattern as the other
 * DeviceConfiguration types: the constructor adds entries whose setter is the public set accessor,
 * so values that arrive through an entry pass the same checks. Setters apply one of several rules:
 * digits only, digits within an int range after int.Parse, or an exact match against a small set
 * of literals. Each setter with a check lets null through, and MaximumAllowableSignatureSize
 * accepts anything.
 */
using System;

namespace TaldeTo.Devices
{
    public class Signature : DeviceConfiguration
    {
        private string _maxTimeAllowedForSignature;
        private string _sendMessageWhenSignatureReady;
        private string _maxTimeToAllowBeforeSigning;
        private string _signatureEncodingFormat;
        private string _saveStateOnSignatureCaptureRequest;
        private string _minimumAcceptableSignatureSize;
        private string _displaySignatureUntilDownload;
        private string _numberOfBytesInSignaturBlock;
        private string _automaticSignatureAcceptanceTimeout;
        private string _maximumAllowableSignatureSize;
        private string _messageResponseType;
        private string _scalingSignatureFactor;

        /// <summary>
        /// The Index keys skip "3", "9", "10" and "11", so nothing is registered under those keys.
        /// </summary>
        public Signature() : base("9")
        {
            // Each setter is looked up by a string literal, so renaming a property without also
            // changing its literal makes GetProperty return null, and construction then fails with
            // NullReferenceException.
            this.Properties.Add(new Property { Index = "1", Name = PropertyName(() => MaxTimeAllowedForSignature), Getter = BuildGetter(() => MaxTimeAllowedForSignature), Setter = BuildSetter(GetType().GetProperty("MaxTimeAllowedForSignature").GetSetMethod()) });
            this.Properties.Add(new Property { Index = "2", Name = PropertyName(() => SendMessageWhenSignatureReady), Getter = BuildGetter(() => SendMessageWhenSignatureReady), Setter = BuildSetter(GetType().GetProperty("SendMessageWhenSignatureReady").GetSetMethod()) });
            this.Properties.Add(new Property { Index = "4", Name = PropertyName(() => MaxTimeToAllowBeforeSigning), Getter = BuildGetter(() => MaxTimeToAllowBeforeSigning), Setter = BuildSetter(GetType().GetProperty("MaxTimeToAllowBeforeSigning").GetSetMethod()) });
            this.Properties.Add(new Property { Index = "5", Name = PropertyName(() => SignatureEncodingFormat), Getter = BuildGetter(() => SignatureEncodingFormat), Setter = BuildSetter(GetType().GetProperty("SignatureEncodingFormat").GetSetMethod()) });
            this.Properties.Add(new Property { Index = "6", Name = PropertyName(() => SaveStateOnSignatureCaptureRequest), Getter = BuildGetter(() => SaveStateOnSignatureCaptureRequest), Setter = BuildSetter(GetType().GetProperty("SaveStateOnSignatureCaptureRequest").GetSetMethod()) });
            this.Properties.Add(new Property { Index = "7", Name = PropertyName(() => MinimumAcceptableSignatureSize), Getter = BuildGetter(() => MinimumAcceptableSignatureSize), Setter = BuildSetter(GetType().GetProperty("MinimumAcceptableSignatureSize").GetSetMethod()) });
            this.Properties.Add(new Property { Index = "8", Name = PropertyName(() => DisplaySignatureUntilDownload), Getter = BuildGetter(() => DisplaySignatureUntilDownload), Setter = BuildSetter(GetType().GetProperty("DisplaySignatureUntilDownload").GetSetMethod()) });
            this.Properties.Add(new Property { Index = "12", Name = PropertyName(() => NumberOfBytesInSignaturBlock), Getter = BuildGetter(() => NumberOfBytesInSignaturBlock), Setter = BuildSetter(GetType().GetProperty("NumberOfBytesInSignaturBlock").GetSetMethod()) });
            this.Properties.Add(new Property { Index = "13", Name = PropertyName(() => AutomaticSignatureAcceptanceTimeout), Getter = BuildGetter(() => AutomaticSignatureAcceptanceTimeout), Setter = BuildSetter(GetType().GetProperty("AutomaticSignatureAcceptanceTimeout").GetSetMethod()) });
            this.Properties.Add(new Property { Index = "14", Name = PropertyName(() => MaximumAllowableSignatureSize), Getter = BuildGetter(() => MaximumAllowableSignatureSize), Setter = BuildSetter(GetType().GetProperty("MaximumAllowableSignatureSize").GetSetMethod()) });
            this.Properties.Add(new Property { Index = "15", Name = PropertyName(() => MessageResponseType), Getter = BuildGetter(() => MessageResponseType), Setter = BuildSetter(GetType().GetProperty("MessageResponseType").GetSetMethod()) });
            this.Properties.Add(new Property { Index = "16", Name = PropertyName(() => ScalingSignatureFactor), Getter = BuildGetter(() => ScalingSignatureFactor), Setter = BuildSetter(GetType().GetProperty("ScalingSignatureFactor").GetSetMethod()) });
        }

        /// <summary>
        /// IsAllDigits runs first, which keeps int.Parse from seeing signs or letters. For example,
        /// "65000" is stored, "65001" throws, and "065000" parses to 65000, passes, and is stored
        /// with its leading zero.
        /// </summary>
        public string MaxTimeAllowedForSignature
        {
            get { return _maxTimeAllowedForSignature; }
            set
            {
                if (value != null) {
                    if (!IsAllDigits(value)) {
                        throw new ArgumentException("Must contain only digits.", "MaxTimeAllowedForSignature");
                    }
                    // If a digit string too long for an int gets past IsAllDigits, int.Parse
                    // throws OverflowException instead of this ArgumentException. No lower check
                    // is needed, because digits alone cannot form a negative number.
                    if (int.Parse(value) > 65000) {
                        throw new ArgumentException("Value must be between 0 and 65000, inclusive.", "MaxTimeAllowedForSignature");
                    }
                }
                _maxTimeAllowedForSignature = value; 
            }
        }

        /// <summary>
        /// Only the exact strings "0" and "1" pass; the comparison is ordinal, so "01" is rejected.
        /// </summary>
        public string SendMessageWhenSignatureReady
        {
            get { return _sendMessageWhenSignatureReady; }
            set
            {
                if (value != null) {
                    if (!value.Equals("0") && !value.Equals("1")) {
                        throw new ArgumentException("Must be either '0' or '1'.", "SendMessageWhenSignatureReady");
                    }
                }
                _sendMessageWhenSignatureReady = value;
            }
        }

        /// <summary>
        /// The same digits-then-65000 rule as MaxTimeAllowedForSignature is applied separately, so
        /// the two timeouts are not compared with each other.
        /// </summary>
        public string MaxTimeToAllowBeforeSigning
        {
            get { return _maxTimeToAllowBeforeSigning; }
            set
            {
                if (value != null) {
                    if (!IsAllDigits(value)) {
                        throw new ArgumentException("Must contain only digits.", "MaxTimeToAllowBeforeSigning");
                    }
                    if (int.Parse(value) > 65000) {
                        throw new ArgumentException("Value must be between 0 and 65000, inclusive.", "MaxTimeToAllowBeforeSigning");
                    }
                }
                _maxTimeToAllowBeforeSigning = value; 
            }
        }


        /// <summary>
        /// The allowed values are not a range: "10" is rejected, and so is "09", because the match
        /// is exact text.
        /// </summary>
        public string SignatureEncodingFormat
        {
            get { return _signatureEncodingFormat; }
            set
            {
                if (value != null) {
                    if (!value.Equals("9") && !value.Equals("11")) {
                        throw new ArgumentException("Must be either '9' or '11'.", "SignatureEncodingFormat");
                    }
                }
                _signatureEncodingFormat = value; 
            }
        }

        /// <summary>
        /// The flag accepts only "0", "1" or null; any other string leaves the stored value
        /// unchanged and throws.
        /// </summary>
        public string SaveStateOnSignatureCaptureRequest
        {
            get { return _saveStateOnSignatureCaptureRequest; }
            set {
                if (value != null) {
                    if (!value.Equals("0") && !value.Equals("1")) {
                        throw new ArgumentException("Must be either '0' or '1'.", "SaveStateOnSignatureCaptureRequest");
                    }
                }
                _saveStateOnSignatureCaptureRequest = value; 
            }
        }

        /// <summary>
        /// This setter checks digits only, with no range, and no relation to
        /// MaximumAllowableSignatureSize is enforced.
        /// </summary>
        public string MinimumAcceptableSignatureSize
        {
            get { return _minimumAcceptableSignatureSize; }
            set {
                if (value != null) {
                    if (!IsAllDigits(value)) {
                        throw new ArgumentException("Must contain only digits.", "MinimumAcceptableSignatureSize");
                    }                    
                }
                _minimumAcceptableSignatureSize = value; 
            }
        }

        /// <summary>
        /// The same exact "0" or "1" rule applies here; null is stored and clears the setting.
        /// </summary>
        public string DisplaySignatureUntilDownload
        {
            get { return _displaySignatureUntilDownload; }
            set {
                if (value != null) {
                    if (!value.Equals("0") && !value.Equals("1")) {
                        throw new ArgumentException("Must be either '0' or '1'.", "DisplaySignatureUntilDownload");
                    }
                }
                _displaySignatureUntilDownload = value;
            }
        }

        /// <summary>
        /// This is the only setter here with a lower bound above zero. For example, "0" throws, "1"
        /// and "1000" are stored, "1001" throws, and "0500" passes as 500 and is stored as "0500".
        /// </summary>
        public string NumberOfBytesInSignaturBlock
        {
            get { return _numberOfBytesInSignaturBlock; }
            set {
                if (value != null) {
                    if (!IsAllDigits(value)) {
                        throw new ArgumentException("Must contain only digits.", "NumberOfBytesInSignaturBlock");
                    }
                    // The value is parsed twice and both calls give the same result; an overflow
                    // in the first call throws before the range message is reached.
                    if (int.Parse(value) < 1 || int.Parse(value) > 1000) {
                        throw new ArgumentException("Value must be between 1 and 1000, inclusive.", "NumberOfBytesInSignaturBlock");
                    }
                }
                _numberOfBytesInSignaturBlock = value; 
            }
        }

        /// <summary>
        /// The digits-then-65000 rule applies here too; "0" is accepted, because the range check
        /// has no lower bound.
        /// </summary>
        public string AutomaticSignatureAcceptanceTimeout
        {
            get { return _automaticSignatureAcceptanceTimeout; }
            set {
                if (value != null) {
                    if (!IsAllDigits(value)) {
                        throw new ArgumentException("Must contain only digits.", "AutomaticSignatureAcceptanceTimeout");
                    }
                    if (int.Parse(value) > 65000) {
                        throw new ArgumentException("Value must be between 0 and 65000, inclusive.", "AutomaticSignatureAcceptanceTimeout");
                    }
                }
                _automaticSignatureAcceptanceTimeout = value; 
            }
        }

        /// <summary>
        /// This setter has no checks, so unlike its minimum counterpart it stores non-digit text as
        /// well.
        /// </summary>
        public string MaximumAllowableSignatureSize
        {
            get { return _maximumAllowableSignatureSize; }
            set { _maximumAllowableSignatureSize = value; }
        }

        /// <summary>
        /// Only "0" or "1" are accepted, matched exactly.
        /// </summary>
        public string MessageResponseType
        {
            get { return _messageResponseType; }
            set
            {
                if (value != null) {
                    if (!value.Equals("0") && !value.Equals("1")) {
                        throw new ArgumentException("Must be either '0' or '1'.", "MessageResponseType");
                    }
                }
                _messageResponseType = value;
            }
        }

        /// <summary>
        /// Six literal comparisons allow exactly the one-character strings "0" through "5"; "05",
        /// "6" and "-1" are all rejected, because nothing is parsed.
        /// </summary>
        public string ScalingSignatureFactor
        {
            get { return _scalingSignatureFactor; }
            set {
                if (value != null) {
                    if (!value.Equals("0") && !value.Equals("1") && !value.Equals("2") && !value.Equals("3") && !value.Equals("4") && !value.Equals("5")) {
                        throw new ArgumentException("Must be between '0' and '5'.", "ScalingSignatureFactor");
                    }
                }
                _scalingSignatureFactor = value; 
            }
        }
    }
}
