/*
 * Picks message templates for incoming bytes and outgoing commands. TryParse chooses candidates by
 * whether a command is pending, then ParseTemplates tries them in order on the byte array and
 * keeps the first whose root node parses from offset 0. CreateCommand takes the first command
 * template for an id, builds its bytes from the parameters and wraps them in a Command. Both paths
 * get their templates from the builder given to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PrilaRo.DeviceFramework.CommonTypes;
using PrilaRo.DeviceFramework.CommandProcessing;


namespace PrilaRo.DeviceFramework.BinaryParser
{
	public class BinaryProtocolParser : IDeviceProtocolParser
	{

		#region Private Properties

		private IParserTemplateBuilder ParserTemplates { get; set; }
		private Logger Log { get; set; }

		#endregion


		#region Constructors

		public BinaryProtocolParser(IParserTemplateBuilder parserTemplatesBuilder, Logger loggerObj)
		{
			// A null logger becomes Logger.ToVoid, so the Log.Write calls below need no null
			// check.
			Log = loggerObj ?? Logger.ToVoid;
			ParserTemplates = parserTemplatesBuilder;
		}

		#endregion


		#region Implementation of IDeviceProtocolParser

		public ParsingResults TryParse(ICommand currentCommand, object dataToParse)
		{
			// For now, hard-coded assumption that this is a byte array.
			byte[] data = dataToParse as byte[];
			if (data == null)
				return ParsingResults.Failed(string.Format("The data object provided to TryParse is of the type '{0}', the "+
					"only supported type for the binary parser is byte[]. Unable to proceed with parsing.",
					dataToParse == null ? "null" : dataToParse.GetType().Name));

			MessageTemplate[] candidateTemplates;
			// With a pending command the data is treated as its response and only that command's
			// response templates are tried; without one, only unsolicited templates are tried.
			if (currentCommand != null)
			{
				candidateTemplates = ParserTemplates.GetTemplates(TemplateType.Response, currentCommand.Name);
			}
			else
			{
				candidateTemplates = ParserTemplates.GetTemplates(TemplateType.Unsolicited, null);
			}

			if (candidateTemplates.Length == 0)
			{
				Log.Write("BinaryProtocolParser.TryParse: Warning. Cannot locate any template for parsing.");
				return ParsingResults.Invalid("Cannot locate any template for parsing.");
			}

			var templates = ParseTemplates(candidateTemplates, data);

			if (templates.Count == 0)
			{
				Log.Write("BinaryProtocolParser.TryParse: Warning. The response data does not match any template.");
				return ParsingResults.Invalid("The response data does not match any template.");
			}

			// ParseTemplates stops at the first match, so this list holds one template, and the
			// result's Data is that template rather than a byte count.
			var parsedTemplate = templates.First();

			return ParsingResults.Complete(parsedTemplate);
		}


		private List<MessageTemplate> ParseTemplates(IEnumerable<MessageTemplate> candidateTemplates, byte[] data)
		{
			var matched = new List<MessageTemplate>();

			foreach (var template in candidateTemplates)
			{
				// Each template gets a new counter set, so length counters recorded while trying
				// one template do not carry into the next.
				var lengths = new LengthCounters();
				try
				{
					// Any code other than Complete, Incomplete included, counts as no match, and a
					// template whose parse throws is skipped the same way.
					if (template.RootNode.Parse(data, 0, lengths).IsError)
						continue;

					matched.Add(template);
					break;
				}
				catch (Exception)
				{
				}
			}

			return matched;
		}


		public ICommand CreateCommand(string id, CommandParams cmdParams, bool isResponseOptional = false, int responseTimeout = 0, IEnumerable<ICommand> cancellationCallback = null)
		{
			MessageTemplate[] templates = ParserTemplates.GetTemplates(TemplateType.Command, id);

			if (templates.Length == 0)
				throw new ApplicationException("Internal error, failed to build the device command.");

			MessageTemplate selected = templates.First();

			ParsingResults res = selected.RootNode.Build(cmdParams);
			if (res.IsError)
				throw new ApplicationException("Internal error, failed to build the device command. " + res.ErrorMessage);

			var cmdData = (byte[])res.Data;

			// Whether a response is awaited comes from the template builder, keyed by the selected
			// template's Id.
			return new Command(selected.Id, cmdData, ParserTemplates.IsCommandWithResponse(selected.Id), isResponseOptional, responseTimeout, Log, cancellationCallback);
		}
        
            
    #endregion
}

}
