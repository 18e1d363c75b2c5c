/*
 * Holds a message template's type, id and optional parent ids, and builds its root node lazily
 * from a stored builder delegate the first time RootNode is read. Create copies the fields into a
 * fresh instance with its own Lazy, so the copy calls the builder itself instead of sharing an
 * already built node. ToString and ProcessedTemplateToString render the id, type and root node as
 * text.
 */
using System;
using System.Diagnostics;

namespace DeviceFramework.BinaryParser
{
    [DebuggerDisplay("{Id,nq}: {Type,nq}")]
    public class MessageTemplate
    {
        private readonly Lazy<TemplateNode> _rootNode;

        public TemplateType Type { get; private set; } = TemplateType.Command;

        public string Id { get; private set; }

        public string[] ParentId { get; private set; } = null;

        private Func<TemplateNode> TemplateNodeBuilder { get; set; } = null;

        public TemplateNode RootNode => _rootNode.Value;

        /// <summary>
        /// Returns a copy of the current MessageTemplate instance.
        /// </summary>
        /// <returns>New copied MessageTemplate</returns>
        public MessageTemplate Create()
        {
            return new MessageTemplate()
            {
                Type = this.Type,
                Id = this.Id,
                ParentId = this.ParentId,
                TemplateNodeBuilder = this.TemplateNodeBuilder
            };
        }

        private MessageTemplate()
        {
            // The lambda reads TemplateNodeBuilder only when first evaluated, so the
            // object-initializer assignments in Create, which run after this constructor, are the
            // values it sees.
            _rootNode = new Lazy<TemplateNode>(() => TemplateNodeBuilder());
        }

        public MessageTemplate(TemplateType type, string id, string[] parentId, Func<TemplateNode> templateNodeBuilder)
        {
            // parentId is not checked and may be null.
            if (templateNodeBuilder == null)
            {
                throw new ArgumentException("MessageTemplate.Ctor: Error. Unable to instantiate, the provided template builder is null.", nameof(templateNodeBuilder));
            }

            if (id == null)
            {
                throw new ArgumentException("MessageTemplate.Ctor: Error. Unable to instantiate, the provided template id is null.", nameof(id));
            }

            Type = type;
            Id = id;
            ParentId = parentId;
            TemplateNodeBuilder = templateNodeBuilder;
            _rootNode = new Lazy<TemplateNode>(() => TemplateNodeBuilder());
        }

        /// <returns>String representation of the current instance.</returns>
        public override string ToString()
        {
            // Reading RootNode here invokes the builder on first use, so any exception from the
            // builder surfaces from ToString.
            return $"{Id}:{Type}{Environment.NewLine}{RootNode}";
        }

        /// <returns>Template processed message.</returns>
        public string ProcessedTemplateToString()
        {
            var response = "";

            // Any type other than Command is labelled "Response".
            var typeString = (TemplateType.Command == Type)
                ? "Command"
                : "Response";

            response = $"[Parsed {typeString}]:{Environment.NewLine}";
            response += this.ToString() + Environment.NewLine;

            return response;
        }
    }
}
