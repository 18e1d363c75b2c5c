/*
 * Wraps one free-form list of DFS parameters, read and written as a whole under key "0000".
 */
using System.Collections.Generic;

namespace RaldaRio.Configuration
{
    public class DFS_Item : DeviceConfiguration
    {
        [DFS(Index = 0, Description = "Configuration Item List", MinRBA = "22.02")]
        internal List<DFSParameter> DFSParameters { get; set; }

        public DFS_Item(string rbaVersion) : base(rbaVersion) { }
    }
}
