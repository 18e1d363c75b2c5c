/*
 * Carries the outcome of a parse or build step: a code, an error message for failures, and a data
 * object, which node Parse sets to the consumed byte count and node Build sets to the built bytes.
 */
namespace PrilaRo.DeviceFramework.BinaryParser
{
	public class ParsingResults
	{
		public ParsingResult Code { get; private set; }
		public string ErrorMessage { get; private set; }
		public object Data { get; private set; }

		public bool IsComplete
		{
			get
			{ 
				return Code == ParsingResult.Complete;
			}
		}

		/// <summary>
		/// Every code but Complete counts as an error, so Incomplete and Invalid both fail callers
		/// that test IsError.
		/// </summary>
		public bool IsError  { get { return Code != ParsingResult.Complete; } }


		public static ParsingResults Complete(object data = null)
		{
			return new ParsingResults() { Code = ParsingResult.Complete, Data = data };
		}


		public static ParsingResults Failed(string errorMessage)
		{
			return new ParsingResults() { Code = ParsingResult.Failed, ErrorMessage = errorMessage };
		}


		public static ParsingResults Invalid(string errorMessage)
		{
			return new ParsingResults() { Code = ParsingResult.Invalid, ErrorMessage = errorMessage };
		}


		public static ParsingResults Incomplete(string errorMessage)
		{
			return new ParsingResults() { Code = ParsingResult.Incomplete, ErrorMessage = errorMessage };
		}


		public ParsingResults PrependMessage(string message)
		{
			// Returns a new result with the message placed ahead of the old one, so nested nodes
			// add context outward while the code and data stay the same.
			return new ParsingResults() { Code = this.Code, Data = this.Data, ErrorMessage = message + " " + this.ErrorMessage };
		}


		private ParsingResults()
		{ }


		public override string ToString()
		{
			if (!IsComplete)
				return $"Code: {Code}, ErrorMessage: {ErrorMessage}";
			else
				return $"Code: {Code}.";
		}

	}
}
