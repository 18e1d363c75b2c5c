using System;

namespace RaldaRio.Configuration
{
    /// <summary>
    /// Marks a DFS configuration property with its index in the group, its description and the
    /// first RBA version that has it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class DFSAttribute : Attribute
    {
        public int Index { get; set; }

        public string Description { get; set; }

        public string MinRBA { get; set; }
    }
}
