/*
 * Records length counters declared while parsing and lets later nodes look up a byte count by
 * counter id and target id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PrilaRo.DeviceFramework.CommonTypes;


namespace PrilaRo.DeviceFramework.BinaryParser
{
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
		

		/// <summary>
		/// A comma-separated targetIds string adds one trimmed entry per target, e.g. Add("L1", "A,
		/// B", Bytes, 4) adds L1/A and L1/B, each with count 4; a null targetIds adds one entry
		/// with a null target.
		/// </summary>
		public void Add(string counterId, string targetIds, CountType whatToCount, int count)
		{
			if (LengthCounterTargets == null)
				LengthCounterTargets = new List<LengthCounterTarget>();
			
			if (targetIds != null)
				LengthCounterTargets.AddRange(
							targetIds.Split(new char[]{','},StringSplitOptions.RemoveEmptyEntries)
										.Select(targetId => new LengthCounterTarget()
														{
															CounterId = counterId,
															TargetId = targetId.Trim(),
															Count = count,
															WhatToCount = whatToCount,
														}).ToList());
			else
				LengthCounterTargets.Add(new LengthCounterTarget()
										{
											CounterId = counterId,
											TargetId = null,
											Count = count,
											WhatToCount = whatToCount,
										});
		}
		

		public int? GetByteCounter(string counterId, string targetId)
		{
			// If nothing has been added yet, this returns null, the same as when nothing matches.
			if (LengthCounterTargets == null)
				return null;

			// Only Bytes entries match; if the same counter and target were added twice, the count
			// from the first one added is returned.
			var counters = LengthCounterTargets.Where(counter => counter.WhatToCount == CountType.Bytes && counter.CounterId == counterId && counter.TargetId == targetId)
									.Select(counter => counter.Count).ToArray();

			if (counters.Length == 0)
				return null;

			return counters[0];
		}
	}
}
