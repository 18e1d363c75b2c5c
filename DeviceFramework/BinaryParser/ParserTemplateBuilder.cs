using System.Collections.Generic;
using System.Linq;

namespace DeviceFramework.BinaryParser
{
    /// <summary>
    ///     Class that provides templates.
    /// </summary>
    public class ParserTemplateBuilder : IParserTemplateBuilder
    {
        /// <summary>
        ///     List of protocol messages.
        /// </summary>
        private List<MessageTemplate> TemplatesInfo { get; set; }

        /// <summary>
        ///     Initialize a new instance of class with specified parameters.
        /// </summary>
        /// <param name="protocolMessages">List of protocol messages.</param>
        public ParserTemplateBuilder(List<MessageTemplate> protocolMessages)
        {
            // The list reference is kept as given, so later changes to it show up in every query;
            // a null list fails only when first queried.
            TemplatesInfo = protocolMessages;
        }

        /// <summary>
        ///     Get templates by specified type.
        /// </summary>
        /// <param name="tempType">Template type.</param>
        /// <param name="parentCommandId">Id of command in which callback to unsolicited callback will be written.</param>
        /// <returns>Array of specified templates.</returns>
        public MessageTemplate[] GetTemplates(TemplateType tempType, string parentCommandId)
        {
            switch (tempType)
            {
                case TemplateType.Command:
                    return
                        TemplatesInfo.Where(template => template.Type == TemplateType.Command && template.Id == parentCommandId)
                            .Select(tempInfo => tempInfo.Create())
                            .ToArray();
                case TemplateType.Response:
                    // ParentId is null-checked before Contains, so a response template with no
                    // parent never matches and never throws; any response whose ParentId contains
                    // parentCommandId matches, so one template can answer several commands.
                    return
                        TemplatesInfo.Where(
                            template =>
                                template.Type == TemplateType.Response && template.ParentId != null &&
                                template.ParentId.Contains(parentCommandId)).Select(tempInfo => tempInfo.Create()).ToArray();
                // parentCommandId is ignored here, so every unsolicited template is returned.
                case TemplateType.Unsolicited:
                    return
                        TemplatesInfo.Where(template => template.Type == TemplateType.Unsolicited)
                            .Select(tempInfo => tempInfo.Create())
                            .ToArray();
                default:
                    // Unknown types yield an empty array, never null.
                    return new MessageTemplate[] {};
            }
        }

        /// <summary>
        ///     Return true if command with specified id can have response.
        /// </summary>
        /// <param name="commandId">Id of command.</param>
        /// <returns></returns>
        public bool IsCommandWithResponse(string commandId)
        {
            // This uses the same match as the Response case of GetTemplates, so it is true exactly
            // when that case would return at least one template.
            return TemplatesInfo.Any(template => template.Type == TemplateType.Response && template.ParentId != null && template.ParentId.Contains(commandId));
        }
    }
}
