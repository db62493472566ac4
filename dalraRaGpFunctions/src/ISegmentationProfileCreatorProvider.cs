namespace dalraRa.GpFunctions
{
	/// <summary>
	/// Gives the segmentation profile creator that the customer setup tools use.
	/// </summary>
	public interface ISegmentationProfileCreatorProvider
	{
		ISegmentationProfileCreator GetSegmentationProfileCreator();
	}
}
