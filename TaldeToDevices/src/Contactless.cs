/*
 * Holds contactless-reader settings as strings and registers each one in the base configuration's
 * Properties list under a string index, pairing it with a name, a getter and a setter. The
 * constructor runs every registration, so the entries exist as soon as an instance does. Nine
 * setters check their input and throw ArgumentException, naming the property, when it is bad; each
 * of those lets null through and stores it. The other five store any string they are given. Values
 * are never converted to numbers, so text such as leading zeros is kept exactly as written.
 */
using System;

namespace TaldeTo.Devices
{
    public class Contactless : DeviceConfiguration
    {
        /// <summary>
        /// Every backing field stays null until its setter runs, and any setter can set it back to
        /// null.
        /// </summary>
        private string _clessReaderMode;
        private string _beepWhenClessCardRead;
        private string _clessBothTracksInd;
        private string _clessTrack1Ind;
        private string _clessTrack2Ind;
        private string _badReadErrorDisplay;
        private string _clessEventDelay;
        private string _clessFloorLimit;
        private string _clessSuspendSteps;
        private string _clessStatusUpdateSteps;
        private string _clessSuspendTimer;
        private string _payPassKernelVersion;
        private string _expressPayKernelVersion;
        private string _clessCardDetectTimeout;

        /// <summary>
        /// The Index strings below are keys, not list positions, and they skip "2", "4" and "9", so
        /// nothing is registered under those keys.
        /// </summary>
        public Contactless() : base("8")
        {
            // The name and getter come from lambdas, which the compiler checks when a property is
            // renamed, but the setter is found by a string literal: if that literal stops matching
            // a property name, GetProperty returns null and GetSetMethod throws
            // NullReferenceException while the constructor is running. BuildSetter is handed the
            // public set accessor itself, which holds the checks written below.
            this.Properties.Add(new Property { Index = "1", Name = PropertyName(() => ClessReaderMode), Getter = BuildGetter(() => ClessReaderMode), Setter = BuildSetter(GetType().GetProperty("ClessReaderMode").GetSetMethod()) });
            this.Properties.Add(new Property { Index = "3", Name = PropertyName(() => BeepWhenClessCardRead), Getter = BuildGetter(() => BeepWhenClessCardRead), Setter = BuildSetter(GetType().GetProperty("BeepWhenClessCardRead").GetSetMethod()) });
            this.Properties.Add(new Property { Index = "5", Name = PropertyName(() => ClessBothTracksInd), Getter = BuildGetter(() => ClessBothTracksInd), Setter = BuildSetter(GetType().GetProperty("ClessBothTracksInd").GetSetMethod()) });
            this.Properties.Add(new Property { Index = "6", Name = PropertyName(() => ClessTrack1Ind), Getter = BuildGetter(() => ClessTrack1Ind), Setter = BuildSetter(GetType().GetProperty("ClessTrack1Ind").GetSetMethod()) });
            this.Properties.Add(new Property { Index = "7", Name = PropertyName(() => ClessTrack2Ind), Getter = BuildGetter(() => ClessTrack2Ind), Setter = BuildSetter(GetType().GetProperty("ClessTrack2Ind").GetSetMethod()) });
            this.Properties.Add(new Property { Index = "8", Name = PropertyName(() => BadReadErrorDisplay), Getter = BuildGetter(() => BadReadErrorDisplay), Setter = BuildSetter(GetType().GetProperty("BadReadErrorDisplay").GetSetMethod()) });
            this.Properties.Add(new Property { Index = "10", Name = PropertyName(() => ClessEventDelay), Getter = BuildGetter(() => ClessEventDelay), Setter = BuildSetter(GetType().GetProperty("ClessEventDelay").GetSetMethod()) });
            this.Properties.Add(new Property { Index = "11", Name = PropertyName(() => ClessFloorLimit), Getter = BuildGetter(() => ClessFloorLimit), Setter = BuildSetter(GetType().GetProperty("ClessFloorLimit").GetSetMethod()) });
            this.Properties.Add(new Property { Index = "12", Name = PropertyName(() => ClessSuspendSteps), Getter = BuildGetter(() => ClessSuspendSteps), Setter = BuildSetter(GetType().GetProperty("ClessSuspendSteps").GetSetMethod()) });
            this.Properties.Add(new Property { Index = "13", Name = PropertyName(() => ClessStatusUpdateSteps), Getter = BuildGetter(() => ClessStatusUpdateSteps), Setter = BuildSetter(GetType().GetProperty("ClessStatusUpdateSteps").GetSetMethod()) });
            this.Properties.Add(new Property { Index = "14", Name = PropertyName(() => ClessSuspendTimer), Getter = BuildGetter(() => ClessSuspendTimer), Setter = BuildSetter(GetType().GetProperty("ClessSuspendTimer").GetSetMethod()) });
            this.Properties.Add(new Property { Index = "15", Name = PropertyName(() => PayPassKernelVersion), Getter = BuildGetter(() => PayPassKernelVersion), Setter = BuildSetter(GetType().GetProperty("PayPassKernelVersion").GetSetMethod()) });
            this.Properties.Add(new Property { Index = "16", Name = PropertyName(() => ExpressPayKernelVersion), Getter = BuildGetter(() => ExpressPayKernelVersion), Setter = BuildSetter(GetType().GetProperty("ExpressPayKernelVersion").GetSetMethod()) });
            this.Properties.Add(new Property { Index = "17", Name = PropertyName(() => ClessCardDetectTimeout), Getter = BuildGetter(() => ClessCardDetectTimeout), Setter = BuildSetter(GetType().GetProperty("ClessCardDetectTimeout").GetSetMethod()) });
        }

        /// <summary>
        /// The IsAllDigits check runs before the length check, so "ab" fails with the digits
        /// message and "12" fails with the length message; only a one-character value that passes
        /// IsAllDigits is stored.
        /// </summary>
        public string ClessReaderMode
        {
            get { return _clessReaderMode; }
            set {
                if (value != null) {
                    if (!IsAllDigits(value)) {
                        throw new ArgumentException("Must contain only digits.", "ClessReaderMode");
                    }
                    if (value.Length != 1) {
                        throw new ArgumentException("Must have 1 digit.", "ClessReaderMode");
                    }
                    
                }                
                _clessReaderMode = value;
            }
        }

        /// <summary>
        /// Equals is an exact ordinal comparison, so "01", " 1" and "true" are all rejected; only
        /// "0", "1" or null are stored.
        /// </summary>
        public string BeepWhenClessCardRead
        {
            get { return _beepWhenClessCardRead; }
            set {
                if (value != null) {
                    if (!value.Equals("0") && !value.Equals("1")) {
                        throw new ArgumentException("Must be either '0' or '1'.", "BeepWhenClessCardRead");
                    }
                }
                _beepWhenClessCardRead = value;
            }
        }

        /// <summary>
        /// This setter has no checks and stores any string, as do the track 1 and track 2 setters
        /// that follow.
        /// </summary>
        public string ClessBothTracksInd
        {
            get { return _clessBothTracksInd; }
            set { _clessBothTracksInd = value; }
        }

        public string ClessTrack1Ind
        {
            get { return _clessTrack1Ind; }
            set { _clessTrack1Ind = value; }
        }

        public string ClessTrack2Ind
        {
            get { return _clessTrack2Ind; }
            set { _clessTrack2Ind = value; }
        }

        /// <summary>
        /// This setter checks only the characters, not the length or size, so "0" and "000999" are
        /// both stored as given.
        /// </summary>
        public string BadReadErrorDisplay
        {
            get { return _badReadErrorDisplay; }
            set
            {
                if (value != null) {
                    if (!IsAllDigits(value)) {
                        throw new ArgumentException("Must contain only digits.", "BadReadErrorDisplay");
                    }                    
                }                
                _badReadErrorDisplay = value;
            }
        }

        /// <summary>
        /// The setter checks digits only and sets no bound; the string is stored unparsed, so
        /// "0100" stays "0100".
        /// </summary>
        public string ClessEventDelay
        {
            get { return _clessEventDelay; }
            set {
                if (value != null) {
                    if (!IsAllDigits(value)) {
                        throw new ArgumentException("Must contain only digits.", "ClessEventDelay");
                    }                   
                }
                _clessEventDelay = value;
            }
        }

        /// <summary>
        /// Because the limit is kept as text and never parsed, it has no upper bound and cannot
        /// overflow here; "00050" is stored with its zeros.
        /// </summary>
        public string ClessFloorLimit
        {
            get { return _clessFloorLimit; }
            set
            {
                if (value != null) {
                    if (!IsAllDigits(value)) {
                        throw new ArgumentException("Must contain only digits.", "ClessFloorLimit");
                    }                    
                }
                _clessFloorLimit = value; 
            }
        }      

        /// <summary>
        /// This setter has no checks, like ClessStatusUpdateSteps below, and accepts any string,
        /// including one with non-digit characters.
        /// </summary>
        public string ClessSuspendSteps
        {
            get { return _clessSuspendSteps; }
            set { _clessSuspendSteps = value; }
        }


        public string ClessStatusUpdateSteps
        {
            get { return _clessStatusUpdateSteps; }
            set { _clessStatusUpdateSteps = value; }
        }

        /// <summary>
        /// This setter checks digits only, with no range; the stored value is the caller's exact
        /// string.
        /// </summary>
        public string ClessSuspendTimer
        {
            get { return _clessSuspendTimer; }
            set {
                if (value != null) {
                    if (!IsAllDigits(value)) {
                        throw new ArgumentException("Must contain only digits.", "ClessSuspendTimer");
                    }               
                }
                _clessSuspendTimer = value;
            }
        }

        /// <summary>
        /// The value is compared as text and not parsed, so "02" or "3.0" is rejected even though
        /// it reads as an allowed number.
        /// </summary>
        public string PayPassKernelVersion
        {
            get { return _payPassKernelVersion; }
            set {
                if (value != null) {
                    if (!value.Equals("3") && !value.Equals("2")) {
                        throw new ArgumentException("Must be either '3' or '2'.", "PayPassKernelVersion");
                    }
                }
                _payPassKernelVersion = value; 
            }
        }
        /// <summary>
        /// The same two-value rule applies as for PayPassKernelVersion, but it is checked
        /// independently, so the two versions may differ.
        /// </summary>
        public string ExpressPayKernelVersion
        {
            get { return _expressPayKernelVersion; }
            set {
                if (value != null) {
                    if (!value.Equals("3") && !value.Equals("2")) {
                        throw new ArgumentException("Must be either '3' or '2'.", "ExpressPayKernelVersion");
                    }
                }
                _expressPayKernelVersion = value; 
            }
        }

        /// <summary>
        /// This setter checks digits only, with no upper or lower bound; an empty string depends
        /// entirely on what IsAllDigits returns for it.
        /// </summary>
        public string ClessCardDetectTimeout
        {
            get { return _clessCardDetectTimeout; }
            set {
                if (value != null) {
                    if (!IsAllDigits(value)) {
                        throw new ArgumentException("Must contain only digits.", "ClessCardDetectTimeout");
                    }                    
                }
                _clessCardDetectTimeout = value;
            }
        }
    }
}
