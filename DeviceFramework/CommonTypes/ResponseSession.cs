/*
 * Parses a line-based INI file into a flat list of section, name and value entries and answers
 * typed lookups against that list, and supplies an abstract base that relays unsolicited queue
 * messages to a callback. The file constructor fills the list once through ParseIni. Each getter
 * then scans it for the first entry whose section and name match ignoring case, and falls back to
 * the caller's default when none does. ResponseSession subscribes to the queue's
 * UnsolicitedMessage event when built and unsubscribes in Dispose. A subclass turns each
 * MessageTemplate into an object, a non-null result goes to the callback, and one lock keeps
 * message handling and Dispose from overlapping.
 */
using System;
using System.Linq;
using DeviceFramework.BinaryParser;
using DeviceFramework.CommonTypes;

namespace DeviceFramework.CommonTypes
{
    public struct ResponseDataType
    {
        public DateTime Time { get; set; }
        public object Response { get; set; }
    }

    public class IniConfig
    {
        /// <summary>
        /// One parsed entry; its fields are set only by the constructor.
        /// </summary>
        class ParameterType
        {
            public string Section { get; private set; }
            public string Name { get; private set; }
            public string Value { get; private set; }
            public ParameterType(string section, string name, string value)
            {
                Section = section;
                Name = name;
                Value = value;
            }
        }

        /// <summary>
        /// Entries stay in file order and duplicates are kept, so every lookup sees only the first
        /// matching entry.
        /// </summary>
        private System.Collections.Generic.List<ParameterType> Parameters { get; set; }

        public IniConfig()
        {
            Parameters = new System.Collections.Generic.List<ParameterType>();
        }

        /// <summary>
        /// A configuration without entries: every lookup gives its default.
        /// </summary>
        public static IniConfig Empty => new IniConfig();

        /// <summary>
        /// Loads exactly as the file constructor does with trailing comments off, then logs the
        /// entry count; a null log only skips the trace.
        /// </summary>
        public IniConfig(string iniFileName, Logger log) : this(iniFileName)
        {
            log?.WriteTrace($"IniConfig: '{iniFileName}' loaded, {Parameters.Count} entries.");
        }

        /// <summary>
        /// Reads "key,value;key,value" pairs (from the key, else from defaultValue), each value
        /// converted by the converter. A pair without ',' is skipped.
        /// </summary>
        public System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, T>> GetKeyValuePairs<T>(string section, string name, Func<string, T> converter, string defaultValue = null)
        {
            // A missing key with a null default becomes an empty string, so the loop yields
            // nothing.
            var value = GetString(section, name, defaultValue) ?? string.Empty;
            foreach (var pair in value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Splits at the first comma only: "a, 1,2" gives key "a" and hands "1,2" to the
                // converter as one value.
                var pos = pair.IndexOf(',');
                if (pos == -1) continue;
                yield return new System.Collections.Generic.KeyValuePair<string, T>(pair.Substring(0, pos).Trim(), converter(pair.Substring(pos + 1).Trim()));
            }
        }

        /// <summary>
        /// "key,amount;key,amount" pairs as a dictionary; an amount that is not a number throws.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, decimal> GetKeyDecimalPairs(string section, string name, string defaultValue = null)
        {
            // The invariant culture makes "1.5" parse the same on every machine; two keys
            // differing only in case make ToDictionary throw.
            return GetKeyValuePairs(section, name, v => decimal.Parse(v, System.Globalization.CultureInfo.InvariantCulture), defaultValue)
                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A missing file raises FileNotFoundException; read and parse failures become
        /// ApplicationException with the file name and the original message in its text.
        /// </summary>
        public IniConfig(string iniFileName, bool trailingCommentAllowed = false)
        {
            var fileInfo = new System.IO.FileInfo(iniFileName);
            if (fileInfo.Exists == false)
                throw new System.IO.FileNotFoundException($"Unable to locate the file '{iniFileName}'");
            string[] iniFileContent;
            try
            {
                iniFileContent = System.IO.File.ReadAllLines(fileInfo.FullName);
            }
            catch (Exception ex)
            {
                throw new ApplicationException($"Failed to read from the file '{iniFileName}'. " + ex.Message);
            }
            try
            {
                Parameters = ParseIni(iniFileContent, trailingCommentAllowed);
            }
            catch (Exception ex)
            {
                throw new ApplicationException($"Failed to parse the file '{iniFileName}'. " + ex.Message);
            }
        }

        /// <summary>
        /// Only leading spaces are trimmed before the checks, so "[Main] " with a trailing space is
        /// not a header and is stored as a key-only entry. Lines before any header get section "",
        /// and a blank line becomes an entry with empty name and value.
        /// </summary>
        private System.Collections.Generic.List<ParameterType> ParseIni(string[] iniFileLines, bool trailingCommentAllowed = false)
        {
            var section = "";
            var parameters = new System.Collections.Generic.List<ParameterType>();
            foreach (var line in iniFileLines)
            {
                var trimmedLine = line.TrimStart();
                if (trimmedLine.StartsWith(";")) continue;
                if (trimmedLine.StartsWith("[") && trimmedLine.EndsWith("]"))
                    section = trimmedLine.Substring(1, trimmedLine.Length - 2).Trim();
                else
                {
                    var locationOfEqChar = trimmedLine.IndexOf('=');
                    if (locationOfEqChar == -1)
                        parameters.Add(new ParameterType(section, trimmedLine.Trim(), ""));
                    else
                    {
                        var name = locationOfEqChar == 0 ? "" : trimmedLine.Substring(0, locationOfEqChar).Trim();
                        // The value is kept untrimmed: "Port = 5 " stores " 5 ", and only some
                        // getters trim it.
                        var value = trimmedLine.Substring(locationOfEqChar + 1);
                        if (trailingCommentAllowed)
                        {
                            // Cuts at the last ';', so with comments allowed "a=x;y;note" stores
                            // "x;y".
                            var pos = value.LastIndexOf(';');
                            if (pos != -1)
                                value = value.Substring(0, pos);
                        }
                        parameters.Add(new ParameterType(section, name, value));
                    }
                }
            }
            return parameters;
        }

        /// <summary>
        /// Returns the raw untrimmed value; section and name must not be null, since Equals is
        /// called on them.
        /// </summary>
        public string GetString(string section, string name, string defaultValue)
        {
            ParameterType requestedParamObj = Parameters.FirstOrDefault(param =>
                section.Equals(param.Section, StringComparison.OrdinalIgnoreCase) &&
                name.Equals(param.Name, StringComparison.OrdinalIgnoreCase));
            if (requestedParamObj == null) return defaultValue;
            return requestedParamObj.Value;
        }

        public int GetInt(string section, string name, int defaultValue)
        {
            ParameterType requestedParamObj = Parameters.FirstOrDefault(param =>
                section.Equals(param.Section, StringComparison.OrdinalIgnoreCase) &&
                name.Equals(param.Name, StringComparison.OrdinalIgnoreCase));
            if (requestedParamObj == null) return defaultValue;
            int returnVal;
            // int.TryParse accepts surrounding white space, so " 42" gives 42, while "abc" or ""
            // falls back to the default.
            if (int.TryParse(requestedParamObj.Value, out returnVal) == false)
                returnVal = defaultValue;
            return returnVal;
        }

        /// <summary>
        /// Throws when the key is absent and no default was given. A present value is true only for
        /// yes, 1 or true after trimming and ignoring case; anything else, "on" and "" included, is
        /// false.
        /// </summary>
        public bool GetBoolean(string section, string name, bool? defaultValue = null)
        {
            ParameterType requestedParamObj = Parameters.FirstOrDefault(param =>
                section.Equals(param.Section, StringComparison.OrdinalIgnoreCase) &&
                name.Equals(param.Name, StringComparison.OrdinalIgnoreCase));
            if (requestedParamObj == null)
            {
                if (defaultValue.HasValue)
                    return defaultValue.Value;
                else
                    throw new ApplicationException($"Parameter '{section};{name}' not found");
            }
            string boolValStr = requestedParamObj.Value.Trim().ToLower();
            return boolValStr.Equals("yes", StringComparison.Ordinal) ||
                    boolValStr.Equals("1", StringComparison.Ordinal) ||
                    boolValStr.Equals("true", StringComparison.Ordinal);
        }

        public System.Collections.Generic.IEnumerable<string> GetStringArray(
                string section, string name, string[] defaultValue = null, char divisor = ',')
        {
            ParameterType requestedParamObj = Parameters.FirstOrDefault(param =>
                section.Equals(param.Section, StringComparison.OrdinalIgnoreCase) &&
                name.Equals(param.Name, StringComparison.OrdinalIgnoreCase));
            // The default applies only when the key is absent; a present but empty value yields no
            // tokens.
            var retVal = requestedParamObj != null ?
                requestedParamObj.Value.Split(new char[] { divisor }, StringSplitOptions.RemoveEmptyEntries) :
                defaultValue;
            if (retVal == null) yield break;
            // RemoveEmptyEntries drops only zero-length pieces, so "a, ,b" yields "a", "" and "b"
            // after trimming.
            foreach (var token in retVal)
                yield return token.Trim();
        }

        /// <summary>
        /// Runs lazily: a bad token throws while enumerating, possibly after earlier values were
        /// already yielded.
        /// </summary>
        public System.Collections.Generic.IEnumerable<int> GetIntArray(
            string section, string name, int[] defaultValue = null, char divisor = ',')
        {
            ParameterType requestedParamObj = Parameters.FirstOrDefault(param =>
                section.Equals(param.Section, StringComparison.OrdinalIgnoreCase) &&
                name.Equals(param.Name, StringComparison.OrdinalIgnoreCase));
            if (requestedParamObj != null)
            {
                foreach (var token in requestedParamObj.Value.Split(new char[] { divisor }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int val;
                    if (!int.TryParse(token, out val))
                        throw new ApplicationException($"Unable to parse the value '{token}' of the parameter '{section};{name}' to int");
                    yield return val;
                }
            }
            else
            {
                if (defaultValue == null) yield break;
                foreach (int val in defaultValue)
                    yield return val;
            }
        }

        public System.Collections.Generic.IEnumerable<string> GetNumberedParamArray(

            string section, 
            string paramName, 
            string defaultList = null)
        {
            // Reads name1, name2 and so on until the first gap: Port1, Port2 and Port4 yield only
            // the first two.
            int paramNumber = 1;
            while (paramNumber < int.MaxValue)
            {
                var res = GetString(section, paramName + paramNumber, null);
                if (res == null)
                {
                    // The default list is used only when name1 itself is absent, and its items are
                    // not trimmed.
                    if (paramNumber == 1 && defaultList != null)
                        foreach (var item in defaultList.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                            yield return item;
                    yield break;
                }
                yield return res;
                paramNumber++;
            }
        }
    }

    /// <summary>
    /// Base for sessions that receive unsolicited messages; it must be disposed to detach from the
    /// queue.
    /// </summary>
    public abstract class ResponseSession : IDisposable
    {
        /// <summary>
        /// Returning null means nothing is forwarded; it runs while the session lock is held.
        /// </summary>
        protected abstract object ProcessMessage(MessageTemplate respData);
        protected Logger Log { get; set; }
        private readonly object _eventLock = new object();
        /// <summary>
        /// Lets a handler call already under way when Dispose runs return without processing.
        /// </summary>
        private bool IsSubscribedToEvent { get; set; }
        private ICommandQueue CmdQueue { get; set; }
        private Action<object> ProcessResponse { get; set; }

        protected ResponseSession(ICommandQueue cmdQueue, Action<object> processResponse, Logger log) : base()
        {
            // A null log is replaced by Logger.ToVoid, so Log needs no null checks.
            Log = log ?? Logger.ToVoid;
            ProcessResponse = processResponse;
            CmdQueue = cmdQueue;
            lock (_eventLock) 
            {
                // Subscribing happens in the base constructor, before a derived constructor body
                // runs, so ProcessMessage can see derived fields not yet set.
                CmdQueue.UnsolicitedMessage += OnUnsolicitedMessage;
                IsSubscribedToEvent = true; 
            }
        }

        private void OnUnsolicitedMessage(object sender, ResponseMessageEventArgs ea)
        {
            lock (_eventLock)
            {
                if (IsSubscribedToEvent == false) return;
                var message = ea.ResponseMessage as MessageTemplate;
                if (message == null) return;
                // ProcessMessage and the callback both run under the lock, so a slow callback
                // delays Dispose and later messages; the lock is reentrant, so Dispose from the
                // callback on the same thread does not block.
                var outputObj = ProcessMessage(message);
                if (outputObj != null)
                    ProcessResponse(outputObj);
            }
        }

        /// <summary>
        /// Calling it more than once is harmless, because removing a handler that is not attached
        /// changes nothing.
        /// </summary>
        public void Dispose()
        {
            lock (_eventLock)
            {
                CmdQueue.UnsolicitedMessage -= OnUnsolicitedMessage;
                IsSubscribedToEvent = false;
            }
        }
    }
}
