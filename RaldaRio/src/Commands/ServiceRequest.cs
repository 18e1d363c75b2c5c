using System;

namespace RaldaRio.Commands
{
    /// <summary>
    /// A gateway call run on its own task by CommandManager; the method gets Parameters as its
    /// state and queues its *SvcResult back.
    /// </summary>
    public class ServiceRequest : Command
    {
        public Action<object> InvocationMethod { get; private set; }

        public object[] Parameters { get; private set; }

        public ServiceRequest(Action<object> invocationMethod, params object[] parameters)
            : base(Constants.ServiceRequest, false, CommandDirection.ToService)
        {
            InvocationMethod = invocationMethod;
            Parameters = parameters;
        }
    }
}
