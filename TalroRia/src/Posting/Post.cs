/*
 * Each method runs one blocking remote call described by an object[] state and passes the outcome
 * back as a Command queued on a CommandManager. The array layout is fixed: index 0 is the debug
 * flag, 1 the transaction URL, 2 the stats URL, 3 the preconfigured-proxy flag, 4 the IWebProxy, 5
 * the CommandManager and 6 the request object. Every method builds a fresh client from entries 0
 * to 4 and calls one remote operation. It wraps either the reply or the caught exception in a
 * result command whose type matches the method. The result is enqueued in a finally block, so
 * success and failure both reach the queue.
 */
using RaldaRio;
using RaldaRio.Commands;
using RaldaRio.Configuration;

using TaldeTo;
using static TaldeTo.Images;

using System;
using System.Net;

namespace TalroRia.Posting
{
    /// <summary>
    /// Blocking requests to the OBBEBEX remote API, run off the terminal thread
    /// </summary>
    internal static class Post
    {
        /// <summary>
        /// Timeout passed to the remote calls
        /// </summary>
        public const int CALL_TIMEOUT = 90;

        /// <summary>
        /// Do a surcharge request to OBBEBEX remote API
        /// </summary>
        /// <param name="state"></param>
        internal static void GetSurchargeRequest(object state)
        {
            // The state array is unpacked by fixed position, and the first five entries are read
            // the same way in every method here. A short array or a wrong type at any index throws
            // here, before the try block, so no result command is enqueued for that request.
            var debug = (bool)((object[])state)[0];
            var transURL = (string)((object[])state)[1];
            var statsURL = (string)((object[])state)[2];
            var usePreconfigProxy = (bool)((object[])state)[3];
            var proxy = (IWebProxy)((object[])state)[4];
            // This manager receives the result. The finally block below calls it without a null
            // check, so this method needs a non-null manager at index 5.
            var physicalTx = (CommandManager)((object[])state)[5];
            var getSurchargeQuery = (Transact.GetSurchargeRequest)((object[])state)[6];
            // Either the try or the catch branch assigns this before the finally block enqueues
            // it.
            Command getSurchargeResult = null;

            // execute blocking task here (non-async function)
            try
            {
                // A new client is built for each call from the unpacked settings, and this static
                // class keeps no client between calls.
                var transact = new Transact
                {
                    debug = debug,
                    transURL = transURL,
                    statsURL = statsURL,
                    UsePreconfigProxy = usePreconfigProxy,
                    Proxy = proxy
                };

                // The timeout argument here is the literal 600, not CALL_TIMEOUT. Changing
                // CALL_TIMEOUT therefore does not affect the surcharge call.
                Transact.GetSurchargeReply getSurchargeReply = transact.GetSurcharge(getSurchargeQuery, 600);

                // The reply is wrapped in a surcharge-specific result command, and its type is
                // what tells the consumer of the queue which request finished.
                getSurchargeResult = new GetSurchargeSvcResult(getSurchargeReply);
            }
            catch (Exception ex)
            {
                // Any exception from building the client or from the remote call becomes a result
                // that carries the exception, instead of escaping the method. The queue still gets
                // an answer for this request.
                getSurchargeResult = new GetSurchargeSvcResult(ex);
            }
            finally
            {
                // blocking call is enqueued here
                physicalTx.EnqueueRequest(getSurchargeResult);
            }
        }

        /// <summary>
        /// Do a health card request to OBBEBEX remote API
        /// </summary>
        /// <param name="state"></param>
        internal static void IsHealthCardRequest(object state)
        {
            // The layout is the same as the surcharge request; only index 6 differs, holding a
            // health card query.
            var debug = (bool)((object[])state)[0];
            var transURL = (string)((object[])state)[1];
            var statsURL = (string)((object[])state)[2];
            var usePreconfigProxy = (bool)((object[])state)[3];
            var proxy = (IWebProxy)((object[])state)[4];
            var physicalTx = (CommandManager)((object[])state)[5];
            var getHealthCardQuery = (Transact.GetHealthCardRequest)((object[])state)[6];
            Command getHealthCardResult = null;

            // execute blocking task here (non-async function)
            try
            {
                var transact = new Transact
                {
                    debug = debug,
                    transURL = transURL,
                    statsURL = statsURL,
                    UsePreconfigProxy = usePreconfigProxy,
                    Proxy = proxy
                };

                // Like the surcharge call, this passes the literal 600 rather than CALL_TIMEOUT.
                Transact.GetHealthCardReply getHealthCardReply = transact.GetHealthCard(getHealthCardQuery, 600);

                getHealthCardResult = new IsHealthCardSvcResult(getHealthCardReply);
            }
            catch (Exception ex)
            {
                // On failure the exception is wrapped in the same result type used for success, so
                // the consumer has to inspect the result to tell the two apart.
                getHealthCardResult = new IsHealthCardSvcResult(ex);
            }
            finally
            {
                // blocking call is enqueued here
                physicalTx.EnqueueRequest(getHealthCardResult);
            }
        }

        /// <summary>
        /// Do a MSR authorization request to OBBEBEX remote API
        /// </summary>
        /// <param name="state"></param>
        internal static void MSRAuthorizationRequest(object state)
        {
            // Index 6 holds a transaction request, the same type that the EMV authorization,
            // reversal and offline-decline methods read.
            var debug = (bool)((object[])state)[0];
            var transURL = (string)((object[])state)[1];
            var statsURL = (string)((object[])state)[2];
            var usePreconfigProxy = (bool)((object[])state)[3];
            var proxy = (IWebProxy)((object[])state)[4];
            var physicalTx = (CommandManager)((object[])state)[5];
            var getAuthorizationQuery = (Transact.ProcessTransactionRequest)((object[])state)[6];
            Command getAuthorizationResult = null;

            // execute blocking task here (non-async function)
            try
            {
                var transact = new Transact
                {
                    debug = debug,
                    transURL = transURL,
                    statsURL = statsURL,
                    UsePreconfigProxy = usePreconfigProxy,
                    Proxy = proxy
                };

                // This uses CALL_TIMEOUT, which is 90.
                Transact.ProcessTransactionReply getAuthorizationReply = transact.ProcessTransaction(getAuthorizationQuery, CALL_TIMEOUT);

                // The MSR and EMV authorization methods make the same remote call with the same
                // request type. Only this wrapper type tells their results apart on the queue.
                getAuthorizationResult = new MSRAuthorizationSvcResult(getAuthorizationReply);
            }
            catch (Exception ex)
            {
                getAuthorizationResult = new MSRAuthorizationSvcResult(ex);
            }
            finally
            {
                // blocking call is enqueued here
                physicalTx.EnqueueRequest(getAuthorizationResult);
            }
        }

        /// <summary>
        /// Do a EMVAuthorization request to OBBEBEX remote API
        /// </summary>
        /// <param name="state"></param>
        internal static void EMVAuthorizationRequest(object state)
        {
            // The layout matches the MSR authorization; the caller decides which of the two
            // methods runs, and that choice picks the result type.
            var debug = (bool)((object[])state)[0];
            var transURL = (string)((object[])state)[1];
            var statsURL = (string)((object[])state)[2];
            var usePreconfigProxy = (bool)((object[])state)[3];
            var proxy = (IWebProxy)((object[])state)[4];
            var physicalTx = (CommandManager)((object[])state)[5];
            var getAuthorizationQuery = (Transact.ProcessTransactionRequest)((object[])state)[6];
            Command getAuthorizationResult = null;

            // execute blocking task here (non-async function)
            try
            {
                var transact = new Transact
                {
                    debug = debug,
                    transURL = transURL,
                    statsURL = statsURL,
                    UsePreconfigProxy = usePreconfigProxy,
                    Proxy = proxy
                };

                // This is the same ProcessTransaction call as the MSR path, with CALL_TIMEOUT
                // (90).
                Transact.ProcessTransactionReply getAuthorizationReply = transact.ProcessTransaction(getAuthorizationQuery, CALL_TIMEOUT);

                // The EMV-specific result type lets the consumer route this reply differently from
                // an MSR reply.
                getAuthorizationResult = new EMVAuthorizationSvcResult(getAuthorizationReply);
            }
            catch (Exception ex)
            {
                getAuthorizationResult = new EMVAuthorizationSvcResult(ex);
            }
            finally
            {
                // blocking call is enqueued here
                physicalTx.EnqueueRequest(getAuthorizationResult);
            }
        }

        /// <summary>
        /// Do a EMVReverseAuthorization request to OBBEBEX remote API
        /// </summary>
        /// <param name="state"></param>
        internal static void EMVReverseAuthorizationRequest(object state)
        {
            // Unlike the other methods, this one tolerates a null manager at index 5.
            var debug = (bool)((object[])state)[0];
            var transURL = (string)((object[])state)[1];
            var statsURL = (string)((object[])state)[2];
            var usePreconfigProxy = (bool)((object[])state)[3];
            var proxy = (IWebProxy)((object[])state)[4];
            var physicalTx = (CommandManager)((object[])state)[5];
            var getReverseAuthorizationQuery = (Transact.ProcessTransactionRequest)((object[])state)[6];
            Command getAuthorizationResult = null;

            // execute blocking task here (non-async function)
            try
            {
                var transact = new Transact
                {
                    debug = debug,
                    transURL = transURL,
                    statsURL = statsURL,
                    UsePreconfigProxy = usePreconfigProxy,
                    Proxy = proxy
                };

                // The reversal is sent to the service whether or not a manager was supplied.
                Transact.ProcessTransactionReply getAuthorizationReply = transact.ProcessTransaction(getReverseAuthorizationQuery, CALL_TIMEOUT);

                // With no manager the reply is discarded and no result command is built.
                if (physicalTx is object)
                {
                    getAuthorizationResult = new EMVReverseAuthorizationSvcResult(getAuthorizationReply);
                }
            }
            catch (Exception ex)
            {
                // With no manager a failure is also swallowed: the exception is caught and nothing
                // is recorded.
                if (physicalTx is object)
                {
                    getAuthorizationResult = new EMVReverseAuthorizationSvcResult(ex);
                }
            }
            finally
            {
                // blocking call is enqueued here
                if (physicalTx is object)
                {
                    // The result is enqueued only when a manager exists, so a null manager never
                    // causes an exception in the finally block.
                    physicalTx.EnqueueRequest(getAuthorizationResult);
                }
            }
        }

        /// <summary>
        ///Request function for Offline Chip Decline that will send to the svc.
        /// </summary>
        /// <param name="state"></param>
        internal static void EMVOfflineChipDeclinedRequest(object state)
        {
            var debug = (bool)((object[])state)[0];
            var transURL = (string)((object[])state)[1];
            var statsURL = (string)((object[])state)[2];
            var usePreconfigProxy = (bool)((object[])state)[3];
            var proxy = (IWebProxy)((object[])state)[4];
            var physicalTx = (CommandManager)((object[])state)[5];
            var offlineChipDeclined = (Transact.ProcessTransactionRequest)((object[])state)[6];
            Command getAuthorizationResult = null;

            // execute blocking task here (non-async function)
            try
            {
                var transact = new Transact
                {
                    debug = debug,
                    transURL = transURL,
                    statsURL = statsURL,
                    UsePreconfigProxy = usePreconfigProxy,
                    Proxy = proxy
                };

                // The offline chip decline goes through the same ProcessTransaction call as an
                // authorization, and only the request contents from index 6 distinguish it.
                Transact.ProcessTransactionReply getAuthorizationReply = transact.ProcessTransaction(offlineChipDeclined, CALL_TIMEOUT);

                // The decline has its own result type, so its reply is not confused with an
                // authorization reply on the queue.
                getAuthorizationResult = new EMVOfflineChipDeclinedSvcResult(getAuthorizationReply);
            }
            catch (Exception ex)
            {
                getAuthorizationResult = new EMVOfflineChipDeclinedSvcResult(ex);
            }
            finally
            {
                // blocking call is enqueued here
                physicalTx.EnqueueRequest(getAuthorizationResult);
            }
        }

        /// <summary>
        /// Do a ProcessTransactionCompletion request to OBBEBEX remote API
        /// </summary>
        /// <param name="state"></param>
        internal static void EMVCompletionTagsRequest(object state)
        {
            var debug = (bool)((object[])state)[0];
            var transURL = (string)((object[])state)[1];
            var statsURL = (string)((object[])state)[2];
            var usePreconfigProxy = (bool)((object[])state)[3];
            var proxy = (IWebProxy)((object[])state)[4];
            var physicalTx = (CommandManager)((object[])state)[5];
            // Index 6 here is a completion request rather than a transaction request; any other
            // type fails the cast before the try block.
            var uploadTransCompletionTagsDataQuery = (Transact.ProcessTransactionCompletionRequest)((object[])state)[6];
            Command uploadTransCompletionTagsDataResult = null;

            // execute blocking task here (non-async function)
            try
            {
                var transact = new Transact
                {
                    debug = debug,
                    transURL = transURL,
                    statsURL = statsURL,
                    UsePreconfigProxy = usePreconfigProxy,
                    Proxy = proxy
                };

                // ProcessTransactionCompletion returns its own reply type, which is different from
                // the authorization reply.
                Transact.ProcessTransactionCompletionReply uploadTransCompletionTagsDataReply = transact.ProcessTransactionCompletion(uploadTransCompletionTagsDataQuery, CALL_TIMEOUT);

                // The completion reply is wrapped in an EMV completion result for the queue.
                uploadTransCompletionTagsDataResult = new EMVCompletionTagsSvcResult(uploadTransCompletionTagsDataReply);
            }
            catch (Exception ex)
            {
                uploadTransCompletionTagsDataResult = new EMVCompletionTagsSvcResult(ex);
            }
            finally
            {
                // blocking call is enqueued here
                physicalTx.EnqueueRequest(uploadTransCompletionTagsDataResult);
            }
        }

        /// <summary>
        /// Do a UploadSignature request to OBBEBEX remote API
        /// </summary>
        /// <param name="state"></param>
        internal static void SignatureUploadRequest(object state)
        {
            var debug = (bool)((object[])state)[0];
            var transURL = (string)((object[])state)[1];
            var statsURL = (string)((object[])state)[2];
            var usePreconfigProxy = (bool)((object[])state)[3];
            var proxy = (IWebProxy)((object[])state)[4];
            var physicalTx = (CommandManager)((object[])state)[5];
            // UploadSignatureRequest resolves through the static import of TaldeTo.Images as a
            // type nested in that class.
            var uploadSignatureQuery = (UploadSignatureRequest)((object[])state)[6];
            Command uploadSignatureResult = null;

            // execute blocking task here (non-async function)
            try
            {
                // The client here is an Images instance, not a Transact, but it is configured from
                // the same five settings. The variable name transact was kept from the other
                // methods.
                var transact = new Images
                {
                    debug = debug,
                    transURL = transURL,
                    statsURL = statsURL,
                    UsePreconfigProxy = usePreconfigProxy,
                    Proxy = proxy
                };

                // The signature upload uses CALL_TIMEOUT (90) and returns an UploadSignatureReply,
                // which is also a nested type of Images.
                UploadSignatureReply uploadSignatureReply = transact.UploadSignature(uploadSignatureQuery, CALL_TIMEOUT);

                uploadSignatureResult = new SignatureUploadSvcResult(uploadSignatureReply);
            }
            catch (Exception ex)
            {
                // A failed upload is reported through the same result type as a successful one,
                // with the exception in place of the reply.
                uploadSignatureResult = new SignatureUploadSvcResult(ex);
            }
            finally
            {
                // blocking call is enqueued here
                physicalTx.EnqueueRequest(uploadSignatureResult);
            }
        }


    }
}
