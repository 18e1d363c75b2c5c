using System.Linq;

namespace DeviceFramework.BinaryParser
{
    /// <summary>
    /// Immutable result of a parse or build step; instances come only from the static factories, so
    /// Code is always one of Complete, Failed, Invalid or Incomplete.
    /// </summary>
    public class ParsingResults
    {
        /// <summary>
        /// Gets the result code of the operation
        /// </summary>
        public ParsingResult Code { get; private set; }

        /// <summary>
        /// Gets the error message.  This could contain any message regardless whether the operation results in success or
        /// failure.
        /// </summary>
        /// <value>
        /// The message.
        /// </value>
        public string ErrorMessage { get; private set; }

        /// <summary>
        /// Gets the result data of a successful operation.
        /// This usually provides a reference to the object that has been successfully operated against (parsing, building, etc.)
        /// </summary>
        public object Data { get; private set; }


        /// <summary>
        /// Indicates whether the results are complete.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [is complete]; otherwise, <c>false</c>.
        /// </value>
        public bool IsComplete
        {
            get { return (this.Code == ParsingResult.Complete); }
        }


        /// <summary>
        /// Indicates whether an error had occured or the results weren't complete or they result was successful.
        /// </summary>
        /// <value>
        ///   <c>true</c> if there's an error; otherwise, <c>false</c>.
        /// </value>
        public bool IsError
        {
            // Anything other than Complete counts as an error, including Incomplete, so IsError is
            // always the exact negation of IsComplete.
            get { return (this.Code != ParsingResult.Complete); }
        }

        /// <summary>
        /// Returns an instance of the ParsingResults class representing the results of a successful operation.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns></returns>
        public static ParsingResults Complete(object data = null)
        {
            // Only the success factory carries Data; the failure factories leave it null and set
            // only the message.
            return new ParsingResults {Code = ParsingResult.Complete, Data = data};
        }

        /// <summary>
        /// Returns an instance of the ParsingResults class representing the results of a failed operation.
        /// </summary>
        /// <param name="errorMessage">The error message.</param>
        /// <returns></returns>
        public static ParsingResults Failed(string errorMessage)
        {
            return new ParsingResults {Code = ParsingResult.Failed, ErrorMessage = errorMessage};
        }

        /// <summary>
        /// Returns an instance of the ParsingResults class representing an invalid template encountered during an operation.
        /// </summary>
        /// <param name="errorMessage">The error message.</param>
        /// <returns></returns>
        public static ParsingResults Invalid(string errorMessage)
        {
            return new ParsingResults {Code = ParsingResult.Invalid, ErrorMessage = errorMessage};
        }

        /// <summary>
        /// Returns an instance of the ParsingResults class representing the results of an incomplete operation.
        /// </summary>
        /// <param name="errorMessage">The error message.</param>
        /// <returns></returns>
        public static ParsingResults Incomplete(string errorMessage)
        {
            return new ParsingResults {Code = ParsingResult.Incomplete, ErrorMessage = errorMessage};
        }

        /// <summary>
        /// Prepends the given message to the existing error message.  For instance you may want to specify the source of
        /// the error message by prepending a message like this: "Failed to process templateNodeX."
        /// </summary>
        /// <param name="message">The message.</param>
        /// <returns></returns>
        public ParsingResults PrependMessage(string message)
        {
            // Returns a new instance rather than mutating, so a shared result is never altered;
            // Code and Data carry over unchanged. With a null existing message the result is the
            // prefix plus a trailing space.
            return new ParsingResults {Code = this.Code, Data = this.Data, ErrorMessage = message + " " + this.ErrorMessage};
        }

        /// <summary>
        /// Prevents a default instance of the <see cref="ParsingResults"/> class from being created.
        /// </summary>
        private ParsingResults()
        {
            
        }

        public override string ToString()
        {
            // The message is omitted for Complete results even though a successful result may
            // still carry one.
            return (IsComplete) ? $"Code: {Code}." : $"Code: {Code}, ErrorMessage: {ErrorMessage}";
        }

    }
}
