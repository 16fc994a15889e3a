// Stand-in for the table behind the driver's hidden strings (ap.lm in src/Devices/DirigeraHub.cs).
// The table is not part of the source and is not rebuilt: lm returns the number itself as text,
// so two hidden strings stay different and the code's comparisons between them keep working.
// Nothing here maps a number to a text.

/// <summary>
/// Stand-in for the hidden-string table.
/// </summary>
public static class ap
{
	public static string lm(int number)
	{
		return number.ToString(System.Globalization.CultureInfo.InvariantCulture);
	}
}
