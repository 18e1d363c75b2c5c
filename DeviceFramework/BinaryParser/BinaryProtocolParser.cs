/*
 * Parses incoming byte arrays against message templates and builds outgoing command bytes from
 * templates. Both public TryParse overloads differ only in which templates they fetch: response
 * templates keyed by the command's name, or unsolicited templates with no parent name. Both then
 * share one private path that needs a byte[], tries each candidate's root node from offset 0 and
 * takes the first template that parses. CreateCommand fetches a command template by id, has its
 * root node build the bytes and wraps them in a Command. Parsing problems come back as
 * ParsingResults values, while command-building problems throw ApplicationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DeviceFramework.CommandProcessing;
using DeviceFramework.CommonTypes;

namespace DeviceFramework.BinaryParser
{
    public class BinaryProtocolParser : IDeviceProtocolParser
    {
        private Logger Log { get; set; }
        private IParserTemplateBuilder ParserTemplates { get; set; }

        public BinaryProtocolParser(IParserTemplateBuilder parserTemplatesBuilder,
            Logger loggerObj)
        {
            // A null logger falls back to Logger.ToVoid, so Log is never null and later calls need
            // no null checks.
            Log = loggerObj ?? Logger.ToVoid;
            ParserTemplates = parserTemplatesBuilder;
        }

        /// <summary>
        /// The command must be non-null, because its Name is read for the log message before the
        /// lookup; response templates are matched by that name as their parent.
        /// </summary>
        public ParsingResults TryParse(ICommand command, object dataToParse)
        {
            Log.WriteTrace($"BinaryProtocolParser.TryParse: Obtaining matching templates. Calling ParserTemplates.GetTemplates. Searching for the response templates with parent name '{command.Name}'.", Logger.RecordType.Trace);
            var templates = ParserTemplates.GetTemplates(TemplateType.Response, command.Name);
            return TryParse(templates, dataToParse);
        }

        public ParsingResults TryParse(object dataToParse)
        {
            Log.WriteTrace($"BinaryProtocolParser.TryParse: Searching for unsolicited templates. Calling ParserTemplates.GetTemplates. ", Logger.RecordType.Trace);
            // Unsolicited templates are not tied to a command, so the lookup passes a null parent
            // name.
            var templates = ParserTemplates.GetTemplates(TemplateType.Unsolicited, null);
            return TryParse(templates, dataToParse);
        }

        private ParsingResults TryParse(MessageTemplate[] candidateTemplates, object dataToParse)
        {
            // The `as` cast yields null both for null input and for any non-byte[] object; the
            // message tells the two apart by naming the actual type or "null".
            var data = dataToParse as byte[];
            if (data == null)
                return ParsingResults.Failed($"The data object provided to TryParse is of the type '{(dataToParse != null ? dataToParse.GetType().Name : "null")}', the only supported type for the binary parser is byte[]. Unable to proceed with parsing.");

            // An empty candidate set is reported as Invalid, the same kind of result as data that
            // matches nothing, not as Failed.
            if (candidateTemplates.Length == 0)
            {
                Log.Write("BinaryProtocolParser.TryParse: Warning. Cannot locate any template for parsing.", Logger.RecordType.Parsing);
                return ParsingResults.Invalid("Cannot locate any template for parsing.");
            }

            List<MessageTemplate> matchedTemplates = ParseTemplates(candidateTemplates, data);
            if (matchedTemplates.Count == 0)
            {
                Log.Write("BinaryProtocolParser.TryParse: Warning. The response data does not match any template.", Logger.RecordType.Parsing);
                return ParsingResults.Invalid("The response data does not match any template.");
            }
            // The matched template object itself is handed back in the Complete result, so callers
            // read the parsed values from it.
            var firstMatched = matchedTemplates.First();
            Log.WriteTrace(matchedTemplates.Count > 1 ? $"BinaryProtocolParser.TryParse: Warning. The response matches to more than one template. The first will be sent and the parsed response." : $"BinaryProtocolParser.TryParse: A single matching template found, Id '{firstMatched.Id}'.", Logger.RecordType.Trace);
            // A failing dump is only logged as a warning, so a logging problem cannot turn a
            // successful match into a failed parse.
            try
            {
                Log.WriteTrace(firstMatched.ProcessedTemplateToString(), Logger.RecordType.Parsing);
            }
            catch (Exception exc)
            {
                Log.Write($"BinaryProtocolParser.TryParse: Warning. Failed to log the response dump, an exception have occured. Message: '{exc.Message}'.", Logger.RecordType.Warning);
            }

            return ParsingResults.Complete(firstMatched);
        }

        private List<MessageTemplate> ParseTemplates(IEnumerable<MessageTemplate> candidateTemplates, byte[] data)
        {
            var matchedTemplates = new List<MessageTemplate>();
            foreach (var template in candidateTemplates)  // for each template - try to parse, the code will throw to stop parsing when something do not meet the template design. 
            {
                // A fresh LengthCounters is used for each template, so counters registered while
                // trying one template cannot affect the next attempt.
                var lengthTracking = new LengthCounters();
                try
                {
                    // Every template is tried against the whole buffer from offset 0. A rejection
                    // can arrive either as an error result or as a thrown exception; in both cases
                    // the template is skipped and the loop moves on.
                    var parsingResult = template.RootNode.Parse(data, 0, lengthTracking);
                    if (parsingResult.IsError)
                        Log.WriteTrace($"BinaryProtocolParser.TryParse: Template with Id '{template.Id}' Rejected. Reason: {parsingResult.ErrorMessage}", Logger.RecordType.Parsing);
                    else
                    {
                        Log.WriteTrace($"BinaryProtocolParser.TryParse: Matching template found, Id '{template.Id}'. Adding to the match list.", Logger.RecordType.Parsing);
                        matchedTemplates.Add(template);
                        break;  //found match now do not check the remaining templates
                    }
                }
                catch (Exception exc)
                {
                    Log.WriteTrace($"BinaryProtocolParser.TryParse: Exception. Template mismatch, template id: '{template.Id ?? "null"}' discarded from parsing. Reason: '{exc.Message}'.", Logger.RecordType.Parsing);
                }
            }
            return matchedTemplates;
        }

        /// <summary>
        /// The isResponseOptional, responseTimeout and cancellationCallback arguments are passed
        /// unchanged to the Command. Whether a response is expected at all comes from
        /// ParserTemplates.IsCommandWithResponse.
        /// </summary>
        public ICommand CreateCommand(string id, CommandParams cmdParams, bool isResponseOptional = false, int responseTimeout = 0, IEnumerable<ICommand> cancellationCallback = null)
        {
            Log.WriteTrace("BinaryProtocolParser.CreateCommand: Calling ParserTemplates.GetTemplates.", Logger.RecordType.Trace);
            var templateList = ParserTemplates.GetTemplates(TemplateType.Command, id);
            // Unlike parsing, a missing command template is fatal and throws instead of returning
            // a result.
            if (templateList.Length == 0)
            {
                Log.Write($"BinaryProtocolParser.CreateCommand: Error. ParserTemplates.GetTemplates did not found matching templates.", Logger.RecordType.Error);
                throw new ApplicationException("Internal error, failed to build the device command.");
            }
            if (templateList.Length > 1)
                Log.WriteTrace($"BinaryProtocolParser.CreateCommand: Warning. Found more than one matching template, the first one will be used.", Logger.RecordType.Warning);

            var template = templateList.First();
            Log.WriteTrace($"BinaryProtocolParser.CreateCommand: Trying to build the command according to the template. Calling template.RootNode.Build.", Logger.RecordType.Trace);
            // The bytes are built from offset 0 using the caller's cmdParams; an error result is
            // turned into an exception carrying its ErrorMessage.
            var buildResult = template.RootNode.Build(cmdParams, 0);
            if (buildResult.IsError)
            {
                Log.Write($"BinaryProtocolParser.CreateCommand: Error. Command building failed. " + buildResult, Logger.RecordType.Error);
                throw new ApplicationException("Internal error, failed to build the device command. " + buildResult.ErrorMessage);
            }

            // This is a direct cast, so a non-byte[] Data value throws InvalidCastException here.
            var commandData = (byte[])buildResult.Data;
            try
            {
                Log.WriteTrace(template.ProcessedTemplateToString(), Logger.RecordType.Parsing);
            }
            catch (Exception exc)
            {
                Log.WriteTrace($"BinaryProtocolParser.CreateCommand: Warning. Failed to log the command dump, an exception have occured. Message: '{exc.Message}'.", Logger.RecordType.Trace);
            }

            // The command's id is taken from the chosen template's Id, not from the requested id.
            return new Command(template.Id, commandData, ParserTemplates.IsCommandWithResponse(template.Id), isResponseOptional, responseTimeout, Log, cancellationCallback);
        }
    }
}
