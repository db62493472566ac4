namespace dalraRa.GpFunctions
{
	public abstract partial class SegUtils
	{
		/// <summary>The outputs a segmentation map is asked for.</summary>
		[System.Flags]
		public enum AnalysisType
		{
			Report = 1,
			FeatureClass = 2,
		}
	}
}
