/*
 * Stores length counters during one parse and looks up a registered count by counter id and target
 * id. Add registers one entry per comma-separated target, or a single entry with a null target,
 * and GetByteCounter later finds the first byte-type entry matching both ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DeviceFramework.CommonTypes;

namespace DeviceFramework.BinaryParser
{
    /// <summary>
    /// Counts the length of the data, and get the data length according to a previously registered target id and count data type
    /// </summary>
    public class LengthCounters
    {
        private struct LengthCounterTarget
        {
            public string CounterId { get; set; }
            public string TargetId { get; set; }
            public int Count { get; set; }
            public CountType WhatToCount { get; set; }
        }

        private List<LengthCounterTarget> LengthCounterTargets { get; set; }

        public void Add(string counterId, string targetIds, CountType whatToCount, int count)
        {
            if (LengthCounterTargets == null)
                LengthCounterTargets = new List<LengthCounterTarget>();

            // For example, Add("len", "a, ,b", Bytes, 5) drops the blank piece and trims the
            // others, giving (len,a,5) and (len,b,5). An empty string adds nothing, whereas null
            // adds one entry with a null TargetId.
            if (targetIds != null)
                LengthCounterTargets.AddRange(
                    targetIds.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(targetId => new LengthCounterTarget() { CounterId = counterId, TargetId = targetId.Trim(), Count = count, WhatToCount = whatToCount })
                    .ToList());
            else
                LengthCounterTargets.Add(new LengthCounterTarget() { CounterId = counterId, TargetId = null, Count = count, WhatToCount = whatToCount });
        }

        /// <summary>
        /// Returns null when nothing was ever added or no Bytes entry matches. When duplicates
        /// exist, the earliest registered count wins, so GetByteCounter("len","b") returns 5 in the
        /// example above.
        /// </summary>
        public int? GetByteCounter(string counterId, string targetId)
        {
            if (LengthCounterTargets == null)
                return null;

            var res = LengthCounterTargets.Where(counter => counter.WhatToCount == CountType.Bytes && counter.CounterId == counterId && counter.TargetId == targetId).Select(counter => counter.Count).ToArray();
            return res.Length == 0 ? null : new int?(res[0]);
        }

    }
}
