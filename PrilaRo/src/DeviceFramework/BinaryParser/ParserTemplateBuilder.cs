namespace PrilaRo.DeviceFramework.BinaryParser
{
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// When in parser mode <see cref="Parser"/> obtains the responses or unsolicited messages that match the byte pattern and parses the values from the responses.
    /// When in builder mode <see cref="Parser"/> set specified parameter values to the message keeping the static structure and Builds the outgoing binary command.
    /// </summary>
    public class ParserTemplateBuilder : IParserTemplateBuilder
    {
        /// <summary>
        /// Prototype templates; every lookup returns new instances from Create, so callers can fill
        /// them in without changing these.
        /// </summary>
        private List<MessageTemplate> TemplatesInfo { get; set; }

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ParserTemplateBuilder"/> class.
        /// </summary>
        /// <param name="protocolMessages">The protocol messages.</param>
        public ParserTemplateBuilder(List<MessageTemplate> protocolMessages)
        {
            this.TemplatesInfo = protocolMessages;
        }


        #endregion

        /// <summary>
        /// Gets the templates.
        /// </summary>
        /// <param name="tempType">Type of the template.</param>
        /// <param name="parentCommandId">The parent command identifier.</param>
        /// <returns>MessageTemplate[].</returns>
        public MessageTemplate[] GetTemplates(TemplateType tempType, string parentCommandId)
        {

            // Commands match on their own Id, responses on ParentId containing the command id, and
            // unsolicited messages ignore the id. Any other type gives an empty array.
            switch (tempType)
            {
                case TemplateType.Command:
                    return this.TemplatesInfo.Where(template => template.Type == TemplateType.Command && template.Id == parentCommandId).Select(tempInfo => tempInfo.Create()).ToArray();
                case TemplateType.Response:
                    // Contains is used, so one response template can serve several commands
                    // through its ParentId.
                    return this.TemplatesInfo.Where(template =>
                            template.Type == TemplateType.Response && template.ParentId != null && template.ParentId.Contains(parentCommandId))
                        .Select(tempInfo => tempInfo.Create()).ToArray();
                case TemplateType.Unsolicited:
                    return this.TemplatesInfo.Where(template =>
                        template.Type == TemplateType.Unsolicited).Select(tempInfo => tempInfo.Create()).ToArray();


                default:
                    return new MessageTemplate[0];
            }
        }


        /// <summary>
        /// Determines whether the specified command identifier has a response templates.
        /// </summary>
        /// <param name="commandId">The command identifier.</param>
        /// <returns><c>true</c> if the command has a response template; otherwise, <c>false</c>.</returns>
        public bool IsCommandWithResponse(string commandId)
        {
            // Uses the same response match as GetTemplates, so this returns true exactly when that
            // lookup would find any response template.
            return this.TemplatesInfo.Any(template =>
                template.Type == TemplateType.Response && template.ParentId != null && template.ParentId.Contains(commandId));
        }
    }
}
