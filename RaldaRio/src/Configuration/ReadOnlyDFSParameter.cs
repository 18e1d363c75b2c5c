/*
 * Read-only view over a DFSParameter that exposes its five fields through getters only. Each read
 * goes to the wrapped instance, so changes made through the original object show through. A null
 * argument is not checked, and every getter would then throw NullReferenceException.
 */
namespace RaldaRio.Configuration
{
    public class ReadOnlyDFSParameter
    {
        private DFSParameter _dfsParameter;

        public string Name
        {
            get { return _dfsParameter.Name; }
        }

        public string Description
        {
            get { return _dfsParameter.Description; }
        }

        public string Group
        {
            get { return _dfsParameter.Group; }
        }

        public string Index
        {
            get { return _dfsParameter.Index; }
        }

        public string Value
        {
            get { return _dfsParameter.Value; }
        }

        public ReadOnlyDFSParameter(DFSParameter dfsParameter)
        {
            _dfsParameter = dfsParameter;
        }
    }
}
