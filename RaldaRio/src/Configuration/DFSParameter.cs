/*
 * Plain mutable record of one DFS parameter, holding five public string fields.
 */
namespace RaldaRio.Configuration
{
    public class DFSParameter
    {
        public string Name;
        public string Description;
        public string Group;
        public string Index;
        public string Value;

        public DFSParameter() 
        {
        }
    }
}
