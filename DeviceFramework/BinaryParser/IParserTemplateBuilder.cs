namespace DeviceFramework.BinaryParser
{
    /// <summary>
    /// Supplies the message templates that the parser uses to encode and decode messages.
    /// </summary>
    public interface IParserTemplateBuilder
    {
        /// <summary>
        /// For responses and unsolicited messages, the parent command id selects which templates
        /// apply.
        /// </summary>
        MessageTemplate[] GetTemplates(TemplateType tempType, string parentCommandId);
        bool IsCommandWithResponse(string commandId);
    }

    /// <enum name="TemplateType">
    /// Message Type for required Message Template
    /// </enum> 
    public enum TemplateType
    {
        Command = 0,
        Response = 1,
        Unsolicited = 2
    };
}
