/// <summary>
/// Request outcome. Success stores the value with an empty error message, Failure stores only the
/// message, and statusCode stays 0 unless a caller sets it.
/// </summary>
public sealed class OperationResult
{
	public static OperationResult Success(string value)
	{
		return new OperationResult
		{
			succeeded = true,
			errorMessage = string.Empty,
			successValue = value
		};
	}

	public static OperationResult Failure(string errorMessage)
	{
		return new OperationResult
		{
			succeeded = false,
			errorMessage = errorMessage
		};
	}

	public bool succeeded;

	public string errorMessage;

	public string successValue;

	public int statusCode;
}
