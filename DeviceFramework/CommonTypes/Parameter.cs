namespace DeviceFramework.CommonTypes
{
    /// <summary>
    /// A named value: a command field, a TLV tag or a parsed item.
    /// </summary>
    public class Parameter
    {
        public string Id { get; set; }
        public object Value { get; set; }

        /// <summary>
        /// The parameter's name is its Id.
        /// </summary>
        public string Name { get { return Id; } set { Id = value; } }

        public Parameter(string name, object value = null)
        {
            Id = name;
            Value = value;
        }

        public override string ToString() => $"{Id}={Value}";
    }
}
