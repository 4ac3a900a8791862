namespace TORRELIO.Common;

/// <summary>
/// Carries an exception that occurred in a background operation.
/// </summary>
public class ExceptionEventArgs : EventArgs
{
	/// <summary>
	/// Gets the exception that occurred.
	/// </summary>
	public Exception Exception { get; private set; }

	public ExceptionEventArgs(Exception exception)
	{
		Exception = exception ?? throw new ArgumentNullException(nameof(exception));
	}
}
