namespace DeviceFramework.CommonTypes
{
    /// <summary>
    /// A link to a device: a serial port or a TCP endpoint.
    /// </summary>
    public class CommunicationChannel
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }

        public override string ToString() => $"{Name} ({Id}) {Description}";
    }
}
