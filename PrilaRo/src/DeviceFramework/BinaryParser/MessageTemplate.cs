/*
 * Holds one message template's kind, id and parent ids, and builds its root TemplateNode tree on
 * first use through the supplied builder function. Create makes a copy that shares the same
 * builder but has its own lazy value, so the copy gets its tree from a separate call to the
 * builder.
 */
using System;


namespace PrilaRo.DeviceFramework.BinaryParser
{
	public class MessageTemplate
	{

		// Laziness is ok. Using it, because building the nodes for most templates is not used in every command,
		// Actually, structuring this class differently (e.g. wrapping TemplateNode in another class) seems excessive.
		private readonly Lazy<TemplateNode> _rootNode;

		public TemplateType Type { get; private set; }
		public string Id { get; private set; }
		public string[] ParentId { get; private set; }
		private Func<TemplateNode> TemplateNodeBuilder { get; set; }
		/// <summary>
		/// The first access runs the builder; later accesses return the same tree, so any state
		/// Parse or Build leaves on its nodes stays with this instance.
		/// </summary>
		public TemplateNode RootNode
		{
			get
			{
				return _rootNode.Value;
			}
		}


		public MessageTemplate Create()
		{
			return new MessageTemplate()
			{
				Type                   = this.Type,
				Id                     = this.Id,
				ParentId               = this.ParentId,
				TemplateNodeBuilder    = this.TemplateNodeBuilder,
			};
		}

		private MessageTemplate()
		{
			// The lambda reads TemplateNodeBuilder only when the value is first requested, which
			// is after Create's object initializer has set it.
			_rootNode = new Lazy<TemplateNode>(() =>
			{
				return TemplateNodeBuilder();
			});
		}

		public MessageTemplate(TemplateType type, string id, string[] parentId, Func<TemplateNode> templateNodeBuilder)
		{
			if (templateNodeBuilder == null)
				throw new ArgumentException("MessageTemplate.Ctor: Error. Unable to instantiate, the provided template builder is null.", "templateNodeBuilder");

			if (id == null)
				throw new ArgumentException("MessageTemplate.Ctor: Error. Unable to instantiate, the provided template id is null.", "id");

			Type                = type;
			Id                  = id;
			ParentId            = parentId;
			TemplateNodeBuilder	= templateNodeBuilder;

			_rootNode = new Lazy<TemplateNode>(() =>
			{
				return TemplateNodeBuilder();
			});
		}

		public override string ToString()
		{
			return this.Id + ":" + Type.ToString() + Environment.NewLine + this.RootNode?.ToString();
		}

		public string ProcessedTemplateToString()
		{
			// Any type other than Command, Unsolicited included, is labelled Response.
			return $"[{(Type == TemplateType.Command ? "Command" : "Response")} Template Dump]:{Environment.NewLine}" + 	this.ToString() + Environment.NewLine;
		}

	}
}
