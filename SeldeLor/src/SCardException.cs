/*
 * Wraps a failure message together with the numeric status that caused it, such as the nonzero
 * result of a smart-card context or reader-listing call.
 */
using System;
using System.Runtime.Serialization;

namespace SeldeLor
{
	/// <summary>
	/// Encapsulates a SCard.dll error
	/// </summary>
	[Serializable]
	public class SCardException : System.Exception
	{
		/// <summary>
		/// Set only by the two message constructors; the parameterless and serialization
		/// constructors leave it zero.
		/// </summary>
		private long 	nErrorCode;

		// Constructors
		public SCardException()
		{
		}

		public SCardException(string message, long nErrorCode) : base(message)
		{
			this.nErrorCode = nErrorCode;
		}

		public SCardException(string message, long nErrorCode,Exception innerException) : base(message, innerException)
		{
			this.nErrorCode = nErrorCode;
		}

		public SCardException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}
}
