using System.Collections.Generic;
using System.Linq;

namespace DeviceFramework.CommonTypes
{
    /// <summary>
    /// Look-ups in a list of tags or parameters by Id.
    /// </summary>
    public static class ParameterListExtensions
    {
        /// <summary>
        /// The first parameter with this Id, or null.
        /// </summary>
        public static Parameter GetParameter(this IEnumerable<Parameter> parameters, string id)
        {
            return parameters?.FirstOrDefault(p => p != null && p.Id == id);
        }

        /// <summary>
        /// The value of the first parameter with this Id, or default(T) when there is none or its
        /// value is of another type.
        /// </summary>
        public static T GetParameterValue<T>(this IEnumerable<Parameter> parameters, string id)
        {
            var value = parameters.GetParameter(id)?.Value;
            return value is T typed ? typed : default(T);
        }

        /// <summary>
        /// The parameters of the first list with those of the second: one of the second replaces a
        /// first-list parameter of the same Id in place, the others are added at the end.
        /// </summary>
        public static List<Parameter> MergeParameters(this IEnumerable<Parameter> parameters, IEnumerable<Parameter> others)
        {
            var merged = parameters != null ? parameters.ToList() : new List<Parameter>();
            foreach (var other in others ?? Enumerable.Empty<Parameter>())
            {
                var index = merged.FindIndex(p => p.Id == other.Id);
                if (index >= 0)
                    merged[index] = other;
                else
                    merged.Add(other);
            }
            return merged;
        }
    }
}
