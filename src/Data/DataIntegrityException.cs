/*
 * Signals a data-integrity failure, optionally carrying a failure code and an inner exception; the
 * four constructors cover each combination of the two.
 */
namespace MelriVel.Data
{
	/// <summary>
	/// Exception thrown when local data integrity violation occurs in database operations.
	/// </summary>
	public class DataIntegrityException : Exception
	{
		/// <summary>
		/// Null when built through a constructor that takes no code, so handlers must check it
		/// before reading.
		/// </summary>
		public string? ValidationFailureCode { get; }

		public DataIntegrityException( string message ) : base( message ) { }

		public DataIntegrityException( string message, Exception innerException ) : base( message, innerException ) { }

		public DataIntegrityException( string message, string validationFailureCode ) : base( message )
		{
			ValidationFailureCode = validationFailureCode;
		}

		public DataIntegrityException( string message, string validationFailureCode, Exception innerException ) : base( message, innerException )
		{
			ValidationFailureCode = validationFailureCode;
		}
	}
}
