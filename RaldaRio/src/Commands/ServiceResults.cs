/*
 * Turns each gateway reply, or the exception its call threw, into a command travelling from the
 * service. Each subclass ties one reply type to one message id from Constants and has two
 * constructors. The reply constructor converts the reply with ToCommandParameter and leaves Ex
 * null. The exception constructor passes no reply, so the parameter list is empty. A reader can
 * tell the two cases apart by Ex alone.
 */
using System;
using System.Collections.Generic;

using static TaldeTo.Transact;
using static TaldeTo.Images;

using MESSAGE_ID = RBA_SDK.MESSAGE_ID;

namespace RaldaRio.Commands
{
    /// <summary>
    /// The result of a gateway call, queued back by the service task: the reply's fields as
    /// "name|value" parameters (TransactExtensions), or the exception the call threw.
    /// </summary>
    public abstract class ServiceResult : Command
    {
        /// <summary>
        /// Null when the result was built from a reply; set only by the exception constructors.
        /// </summary>
        public Exception Ex { get; private set; }

        /// <summary>
        /// Every result travels with the direction FromService. Only the message id differs from
        /// one subclass to the next.
        /// </summary>
        protected ServiceResult(MESSAGE_ID messageId, List<CommandParameter> reply, Exception ex) : base(messageId, false, CommandDirection.FromService)
        {
            // The exception constructors pass null here, so that list ends up empty rather than
            // null, and code reading the parameters needs no null check.
            ResponseParameterList = reply ?? new List<CommandParameter>();
            Ex = ex;
        }
    }

    /// <summary>
    /// Each subclass below pairs its reply type with its own Constants id, and the message id is
    /// what tells the results apart once queued.
    /// </summary>
    public class GetSurchargeSvcResult : ServiceResult
    {
        public GetSurchargeSvcResult(GetSurchargeReply reply) : base(Constants.GetSurchargeSvcResult, reply.ToCommandParameter(), null) { }
        public GetSurchargeSvcResult(Exception ex) : base(Constants.GetSurchargeSvcResult, null, ex) { }
    }

    public class IsHealthCardSvcResult : ServiceResult
    {
        public IsHealthCardSvcResult(GetHealthCardReply reply) : base(Constants.IsHealthCardSvcResult, reply.ToCommandParameter(), null) { }
        public IsHealthCardSvcResult(Exception ex) : base(Constants.IsHealthCardSvcResult, null, ex) { }
    }

    /// <summary>
    /// This one and the next three EMV results all wrap a ProcessTransactionReply. Only the class,
    /// and so the message id, says whether the reply answered an MSR authorization, an EMV
    /// authorization, its reversal or an offline chip decline.
    /// </summary>
    public class MSRAuthorizationSvcResult : ServiceResult
    {
        public MSRAuthorizationSvcResult(ProcessTransactionReply reply) : base(Constants.MSRAuthorizationSvcResult, reply.ToCommandParameter(), null) { }
        public MSRAuthorizationSvcResult(Exception ex) : base(Constants.MSRAuthorizationSvcResult, null, ex) { }
    }

    public class EMVAuthorizationSvcResult : ServiceResult
    {
        public EMVAuthorizationSvcResult(ProcessTransactionReply reply) : base(Constants.EMVAuthorizationSvcResult, reply.ToCommandParameter(), null) { }
        public EMVAuthorizationSvcResult(Exception ex) : base(Constants.EMVAuthorizationSvcResult, null, ex) { }
    }

    public class EMVReverseAuthorizationSvcResult : ServiceResult
    {
        public EMVReverseAuthorizationSvcResult(ProcessTransactionReply reply) : base(Constants.EMVReverseAuthorizationSvcResult, reply.ToCommandParameter(), null) { }
        public EMVReverseAuthorizationSvcResult(Exception ex) : base(Constants.EMVReverseAuthorizationSvcResult, null, ex) { }
    }

    public class EMVOfflineChipDeclinedSvcResult : ServiceResult
    {
        public EMVOfflineChipDeclinedSvcResult(ProcessTransactionReply reply) : base(Constants.EMVOfflineChipDeclinedSvcResult, reply.ToCommandParameter(), null) { }
        public EMVOfflineChipDeclinedSvcResult(Exception ex) : base(Constants.EMVOfflineChipDeclinedSvcResult, null, ex) { }
    }

    /// <summary>
    /// The only result built from a ProcessTransactionCompletionReply.
    /// </summary>
    public class EMVCompletionTagsSvcResult : ServiceResult
    {
        public EMVCompletionTagsSvcResult(ProcessTransactionCompletionReply reply) : base(Constants.EMVCompletionTagsSvcResult, reply.ToCommandParameter(), null) { }
        public EMVCompletionTagsSvcResult(Exception ex) : base(Constants.EMVCompletionTagsSvcResult, null, ex) { }
    }

    public class SignatureUploadSvcResult : ServiceResult
    {
        public SignatureUploadSvcResult(UploadSignatureReply reply) : base(Constants.SignatureUploadSvcResult, reply.ToCommandParameter(), null) { }
        public SignatureUploadSvcResult(Exception ex) : base(Constants.SignatureUploadSvcResult, null, ex) { }
    }
}
