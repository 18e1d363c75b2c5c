using System.Collections.Generic;
using System.Linq;

namespace DeviceFramework.CommonTypes
{
    /// <summary>
    /// The parameters a command is built from. One Id may appear several times: the n-th
    /// occurrence fills the n-th repetition of a list node.
    /// </summary>
    public class CommandParams
    {
        private List<Parameter> Parameters { get; set; }

        public CommandParams(params Parameter[] parameters)
        {
            Parameters = parameters != null ? parameters.Where(p => p != null).ToList() : new List<Parameter>();
        }

        public CommandParams(IEnumerable<Parameter> parameters) : this(parameters?.ToArray())
        {
        }

        private IEnumerable<Parameter> GetParams(string id) => Parameters.Where(p => p.Id == id);

        /// <summary>
        /// The value of the index-th parameter with this Id, or null when there is none.
        /// </summary>
        public object GetParamValue(string id, int index = 0) => GetParams(id).Skip(index).FirstOrDefault()?.Value;

        public bool IsParamExists(string id, int index = 0) => GetParams(id).Skip(index).Any();

        /// <summary>
        /// The largest number of parameters given for any one of the ids.
        /// </summary>
        public int GetMaxParamsCount(string[] ids) => ids == null || ids.Length == 0 ? 0 : ids.Max(id => GetParams(id).Count());
    }
}
