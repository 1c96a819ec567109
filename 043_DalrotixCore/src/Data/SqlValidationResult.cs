/*
 * Outcome of SQL validation: Success fills ValidatedSql and Failure fills ErrorMessage, leaving
 * the other property null.
 */
namespace Dalrotix.Core.Data;

public sealed class SqlValidationResult
{
	/// <summary>
	/// The setters are private, so code outside this class can read the values but not change them.
	/// </summary>
	public bool IsValid
	{
		get
		{
			return field;
		}

		private set
		{
			field = value;
		}
	}

	public string ValidatedSql
	{
		get
		{
			return field;
		}

		private set
		{
			field = value;
		}
	}

	public string ErrorMessage
	{
		get
		{
			return field;
		}

		private set
		{
			field = value;
		}
	}

	public static SqlValidationResult Success(string validatedSql)
	{
		return new SqlValidationResult
		{
			IsValid = true, 
			ValidatedSql = validatedSql
		};
	}

	public static SqlValidationResult Failure(string errorMessage)
	{
		return new SqlValidationResult
		{
			IsValid = false, 
			ErrorMessage = errorMessage
		};
	}
}
