namespace dalraRa.GpFunctions
{
	/// <summary>
	/// Class holding constants for easy reference.
	/// </summary>
	public abstract class Constants
	{
		/// <summary>
		/// Constant for the several line per customer survey format
		/// </summary>
		public const string SEVERAL_LINES_PER_CUSTOMER = "SEVERAL_LINES_PER_CUSTOMER";
		/// <summary>
		/// Constant for the one line per geographic unit survey format
		/// </summary>
		public const string ONE_LINE_PER_GEOUNIT = "ONE_LINE_PER_GEOUNIT";
		/// <summary>
		/// Constant for the one line per customer survey format
		/// </summary>
		public const string ONE_LINE_PER_CUSTOMER = "ONE_LINE_PER_CUSTOMER";
		
		/// <summary>
		/// Utility function to return a string based on an enum value.
		/// </summary>
		/// <param name="format">the enum from which to compute from</param>
		/// <returns>a constant describing the format</returns>
		public static string SurveyFormat2String(SurveyFormat format)
		{
			// Any value not listed maps to SEVERAL_LINES_PER_CUSTOMER, so the text always converts
			// back to a valid format.
			switch(format)
			{
				case SurveyFormat.OneLinePerCustomer:
					return ONE_LINE_PER_CUSTOMER;
				case SurveyFormat.OneLinePerGeographyUnit:
					return ONE_LINE_PER_GEOUNIT;
				case SurveyFormat.SeveralLinesPerCustomer:
					return SEVERAL_LINES_PER_CUSTOMER;
				default:
					return SEVERAL_LINES_PER_CUSTOMER;
			}
		}

		/// <summary>
		/// Utility function to compute a SurveyFormat value based on a string type.
		/// </summary>
		/// <param name="format">the string from which to compute from</param>
		/// <returns>a SurveyFormat enum</returns>
		public static SurveyFormat String2SurveyFormat(string format)
		{
			// Matching is exact and case-sensitive; null, empty or unknown text falls back to
			// SeveralLinesPerCustomer, the same default as the reverse conversion.
			switch(format)
			{
				case ONE_LINE_PER_CUSTOMER:
					return SurveyFormat.OneLinePerCustomer;
				case ONE_LINE_PER_GEOUNIT:
					return SurveyFormat.OneLinePerGeographyUnit;
				case SEVERAL_LINES_PER_CUSTOMER:
					return SurveyFormat.SeveralLinesPerCustomer;
			}
			return SurveyFormat.SeveralLinesPerCustomer;
		}
	}
}
