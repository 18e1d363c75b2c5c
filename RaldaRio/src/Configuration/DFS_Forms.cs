/*
 * Holds up to 63 form settings for a device configuration, each as a string slot that code can
 * read or assign with no checks. Every slot is a property backed by its own private field. Each
 * carries a DFS attribute that records a numeric index, a display description and a minimum RBA
 * version string. Slots 1 to 62 share the minimum "22.02", and slot 63 alone requires "23.0C". The
 * constructor passes the caller's RBA version to DeviceConfiguration along with a fixed value, so
 * that base class receives the device version before any slot is set.
 */
namespace RaldaRio.Configuration
{
    /// <summary>
    /// A form configuration made of 63 pass-through string properties, each tagged with a DFS
    /// attribute whose Index equals the property's numeric suffix. Unlike DFS_EMVBrand, no setter
    /// here restricts its value, so any allowed-value rules must be enforced by whatever code fills
    /// these slots.
    /// </summary>
    public class DFS_Forms : DeviceConfiguration
    {
        /// <summary>
        /// The backing fields start as null, and the matching getter returns null until its setter
        /// has run. The field name, the property name and the DFS Index all refer to the same slot
        /// number, for example _form_0001, Form_0001 and Index 1.
        /// </summary>
        private string _form_0001;
        private string _form_0002;
        private string _form_0003;
        private string _form_0004;
        private string _form_0005;
        private string _form_0006;
        private string _form_0007;
        private string _form_0008;
        private string _form_0009;
        private string _form_0010;
        private string _form_0011;
        private string _form_0012;
        private string _form_0013;
        private string _form_0014;
        private string _form_0015;
        private string _form_0016;
        private string _form_0017;
        private string _form_0018;
        private string _form_0019;
        private string _form_0020;
        private string _form_0021;
        private string _form_0022;
        private string _form_0023;
        private string _form_0024;
        private string _form_0025;
        private string _form_0026;
        private string _form_0027;
        private string _form_0028;
        private string _form_0029;
        private string _form_0030;
        private string _form_0031;
        private string _form_0032;
        private string _form_0033;
        private string _form_0034;
        private string _form_0035;
        private string _form_0036;
        private string _form_0037;
        private string _form_0038;
        private string _form_0039;
        private string _form_0040;
        private string _form_0041;
        private string _form_0042;
        private string _form_0043;
        private string _form_0044;
        private string _form_0045;
        private string _form_0046;
        private string _form_0047;
        private string _form_0048;
        private string _form_0049;
        private string _form_0050;
        private string _form_0051;
        private string _form_0052;
        private string _form_0053;
        private string _form_0054;
        private string _form_0055;
        private string _form_0056;
        private string _form_0057;
        private string _form_0058;
        private string _form_0059;
        private string _form_0060;
        private string _form_0061;
        private string _form_0062;
        private string _form_0063;

        /// <summary>
        /// Forwards the fixed value 30 and the caller's rbaVersion string to the
        /// DeviceConfiguration constructor. Every DFS_Forms instance therefore passes that same
        /// first argument, and only the version differs between instances.
        /// </summary>
        public DFS_Forms(string rbaVersion) : base(30, rbaVersion) { }

        /// <summary>
        /// The setter stores whatever it receives, including null, an empty string or a single
        /// blank space. By contrast, DFS_EMVBrand's setters throw ArgumentException on unexpected
        /// text, and two of them ignore a blank space. Here a blank overwrites the stored value
        /// like any other string.
        /// </summary>
        [DFS(Index = 1, Description = "Form 1", MinRBA = "22.02")]
        internal string Form_0001 { get => _form_0001; set => _form_0001 = value; }

        [DFS(Index = 2, Description = "Form 2", MinRBA = "22.02")]
        internal string Form_0002 { get => _form_0002; set => _form_0002 = value; }

        [DFS(Index = 3, Description = "Form 3", MinRBA = "22.02")]
        internal string Form_0003 { get => _form_0003; set => _form_0003 = value; }

        [DFS(Index = 4, Description = "Form 4", MinRBA = "22.02")]
        internal string Form_0004 { get => _form_0004; set => _form_0004 = value; }

        [DFS(Index = 5, Description = "Form 5", MinRBA = "22.02")]
        internal string Form_0005 { get => _form_0005; set => _form_0005 = value; }

        [DFS(Index = 6, Description = "Form 6", MinRBA = "22.02")]
        internal string Form_0006 { get => _form_0006; set => _form_0006 = value; }

        [DFS(Index = 7, Description = "Form 7", MinRBA = "22.02")]
        internal string Form_0007 { get => _form_0007; set => _form_0007 = value; }

        [DFS(Index = 8, Description = "Form 8", MinRBA = "22.02")]
        internal string Form_0008 { get => _form_0008; set => _form_0008 = value; }

        [DFS(Index = 9, Description = "Form 9", MinRBA = "22.02")]
        internal string Form_0009 { get => _form_0009; set => _form_0009 = value; }

        /// <summary>
        /// The four-digit suffix in the name, 0010, and the attribute's Index 10 identify the same
        /// slot. When copying a property to add or edit a slot, update the field, the property
        /// name, the Index and the Description together. If any one of them is missed, the
        /// attribute will point at a different slot number than the field actually stores.
        /// </summary>
        [DFS(Index = 10, Description = "Form 10", MinRBA = "22.02")]
        internal string Form_0010 { get => _form_0010; set => _form_0010 = value; }

        [DFS(Index = 11, Description = "Form 11", MinRBA = "22.02")]
        internal string Form_0011 { get => _form_0011; set => _form_0011 = value; }

        [DFS(Index = 12, Description = "Form 12", MinRBA = "22.02")]
        internal string Form_0012 { get => _form_0012; set => _form_0012 = value; }

        [DFS(Index = 13, Description = "Form 13", MinRBA = "22.02")]
        internal string Form_0013 { get => _form_0013; set => _form_0013 = value; }

        [DFS(Index = 14, Description = "Form 14", MinRBA = "22.02")]
        internal string Form_0014 { get => _form_0014; set => _form_0014 = value; }

        [DFS(Index = 15, Description = "Form 15", MinRBA = "22.02")]
        internal string Form_0015 { get => _form_0015; set => _form_0015 = value; }

        [DFS(Index = 16, Description = "Form 16", MinRBA = "22.02")]
        internal string Form_0016 { get => _form_0016; set => _form_0016 = value; }

        [DFS(Index = 17, Description = "Form 17", MinRBA = "22.02")]
        internal string Form_0017 { get => _form_0017; set => _form_0017 = value; }

        [DFS(Index = 18, Description = "Form 18", MinRBA = "22.02")]
        internal string Form_0018 { get => _form_0018; set => _form_0018 = value; }

        [DFS(Index = 19, Description = "Form 19", MinRBA = "22.02")]
        internal string Form_0019 { get => _form_0019; set => _form_0019 = value; }

        [DFS(Index = 20, Description = "Form 20", MinRBA = "22.02")]
        internal string Form_0020 { get => _form_0020; set => _form_0020 = value; }

        [DFS(Index = 21, Description = "Form 21", MinRBA = "22.02")]
        internal string Form_0021 { get => _form_0021; set => _form_0021 = value; }

        [DFS(Index = 22, Description = "Form 22", MinRBA = "22.02")]
        internal string Form_0022 { get => _form_0022; set => _form_0022 = value; }

        [DFS(Index = 23, Description = "Form 23", MinRBA = "22.02")]
        internal string Form_0023 { get => _form_0023; set => _form_0023 = value; }

        [DFS(Index = 24, Description = "Form 24", MinRBA = "22.02")]
        internal string Form_0024 { get => _form_0024; set => _form_0024 = value; }

        [DFS(Index = 25, Description = "Form 25", MinRBA = "22.02")]
        internal string Form_0025 { get => _form_0025; set => _form_0025 = value; }

        [DFS(Index = 26, Description = "Form 26", MinRBA = "22.02")]
        internal string Form_0026 { get => _form_0026; set => _form_0026 = value; }

        [DFS(Index = 27, Description = "Form 27", MinRBA = "22.02")]
        internal string Form_0027 { get => _form_0027; set => _form_0027 = value; }

        [DFS(Index = 28, Description = "Form 28", MinRBA = "22.02")]
        internal string Form_0028 { get => _form_0028; set => _form_0028 = value; }

        [DFS(Index = 29, Description = "Form 29", MinRBA = "22.02")]
        internal string Form_0029 { get => _form_0029; set => _form_0029 = value; }

        /// <summary>
        /// Index 30 is an ordinary slot, with the same plain getter and setter and the same MinRBA
        /// "22.02" as its neighbours. It is not tied to the value 30 that the constructor passes to
        /// the base class.
        /// </summary>
        [DFS(Index = 30, Description = "Form 30", MinRBA = "22.02")]
        internal string Form_0030 { get => _form_0030; set => _form_0030 = value; }

        [DFS(Index = 31, Description = "Form 31", MinRBA = "22.02")]
        internal string Form_0031 { get => _form_0031; set => _form_0031 = value; }

        [DFS(Index = 32, Description = "Form 32", MinRBA = "22.02")]
        internal string Form_0032 { get => _form_0032; set => _form_0032 = value; }

        [DFS(Index = 33, Description = "Form 33", MinRBA = "22.02")]
        internal string Form_0033 { get => _form_0033; set => _form_0033 = value; }

        [DFS(Index = 34, Description = "Form 34", MinRBA = "22.02")]
        internal string Form_0034 { get => _form_0034; set => _form_0034 = value; }

        [DFS(Index = 35, Description = "Form 35", MinRBA = "22.02")]
        internal string Form_0035 { get => _form_0035; set => _form_0035 = value; }

        [DFS(Index = 36, Description = "Form 36", MinRBA = "22.02")]
        internal string Form_0036 { get => _form_0036; set => _form_0036 = value; }

        [DFS(Index = 37, Description = "Form 37", MinRBA = "22.02")]
        internal string Form_0037 { get => _form_0037; set => _form_0037 = value; }

        [DFS(Index = 38, Description = "Form 38", MinRBA = "22.02")]
        internal string Form_0038 { get => _form_0038; set => _form_0038 = value; }

        [DFS(Index = 39, Description = "Form 39", MinRBA = "22.02")]
        internal string Form_0039 { get => _form_0039; set => _form_0039 = value; }

        [DFS(Index = 40, Description = "Form 40", MinRBA = "22.02")]
        internal string Form_0040 { get => _form_0040; set => _form_0040 = value; }

        [DFS(Index = 41, Description = "Form 41", MinRBA = "22.02")]
        internal string Form_0041 { get => _form_0041; set => _form_0041 = value; }

        [DFS(Index = 42, Description = "Form 42", MinRBA = "22.02")]
        internal string Form_0042 { get => _form_0042; set => _form_0042 = value; }

        [DFS(Index = 43, Description = "Form 43", MinRBA = "22.02")]
        internal string Form_0043 { get => _form_0043; set => _form_0043 = value; }

        [DFS(Index = 44, Description = "Form 44", MinRBA = "22.02")]
        internal string Form_0044 { get => _form_0044; set => _form_0044 = value; }

        [DFS(Index = 45, Description = "Form 45", MinRBA = "22.02")]
        internal string Form_0045 { get => _form_0045; set => _form_0045 = value; }

        [DFS(Index = 46, Description = "Form 46", MinRBA = "22.02")]
        internal string Form_0046 { get => _form_0046; set => _form_0046 = value; }

        [DFS(Index = 47, Description = "Form 47", MinRBA = "22.02")]
        internal string Form_0047 { get => _form_0047; set => _form_0047 = value; }

        [DFS(Index = 48, Description = "Form 48", MinRBA = "22.02")]
        internal string Form_0048 { get => _form_0048; set => _form_0048 = value; }

        [DFS(Index = 49, Description = "Form 49", MinRBA = "22.02")]
        internal string Form_0049 { get => _form_0049; set => _form_0049 = value; }

        [DFS(Index = 50, Description = "Form 50", MinRBA = "22.02")]
        internal string Form_0050 { get => _form_0050; set => _form_0050 = value; }

        [DFS(Index = 51, Description = "Form 51", MinRBA = "22.02")]
        internal string Form_0051 { get => _form_0051; set => _form_0051 = value; }

        [DFS(Index = 52, Description = "Form 52", MinRBA = "22.02")]
        internal string Form_0052 { get => _form_0052; set => _form_0052 = value; }

        [DFS(Index = 53, Description = "Form 53", MinRBA = "22.02")]
        internal string Form_0053 { get => _form_0053; set => _form_0053 = value; }

        [DFS(Index = 54, Description = "Form 54", MinRBA = "22.02")]
        internal string Form_0054 { get => _form_0054; set => _form_0054 = value; }

        [DFS(Index = 55, Description = "Form 55", MinRBA = "22.02")]
        internal string Form_0055 { get => _form_0055; set => _form_0055 = value; }

        [DFS(Index = 56, Description = "Form 56", MinRBA = "22.02")]
        internal string Form_0056 { get => _form_0056; set => _form_0056 = value; }

        [DFS(Index = 57, Description = "Form 57", MinRBA = "22.02")]
        internal string Form_0057 { get => _form_0057; set => _form_0057 = value; }

        [DFS(Index = 58, Description = "Form 58", MinRBA = "22.02")]
        internal string Form_0058 { get => _form_0058; set => _form_0058 = value; }

        [DFS(Index = 59, Description = "Form 59", MinRBA = "22.02")]
        internal string Form_0059 { get => _form_0059; set => _form_0059 = value; }

        [DFS(Index = 60, Description = "Form 60", MinRBA = "22.02")]
        internal string Form_0060 { get => _form_0060; set => _form_0060 = value; }

        [DFS(Index = 61, Description = "Form 61", MinRBA = "22.02")]
        internal string Form_0061 { get => _form_0061; set => _form_0061 = value; }

        /// <summary>
        /// Form_0062 is the highest slot whose minimum RBA is still "22.02". Every slot from Index
        /// 1 up to this one carries that same MinRBA value.
        /// </summary>
        [DFS(Index = 62, Description = "Form 62", MinRBA = "22.02")]
        internal string Form_0062 { get => _form_0062; set => _form_0062 = value; }

        /// <summary>
        /// Form_0063 is the only slot whose MinRBA is "23.0C" instead of "22.02". Because that
        /// string contains a letter, it is not a plain decimal number. When adding a slot 64 or
        /// beyond, choose its MinRBA deliberately rather than copying this line.
        /// </summary>
        [DFS(Index = 63, Description = "Form 63", MinRBA = "23.0C")]
        internal string Form_0063 { get => _form_0063; set => _form_0063 = value; }
    }
}
