namespace SOLNOTEC.Support
{
	/// <summary>
	/// How an http request ended: no answer at all, a 2xx answer, a refusal (401/403) or any
	/// other answer.
	/// </summary>
	public enum HttpOutcome
	{
		NoAnswer,

		Ok,

		Refused,

		Failed
	}
}
