/*
 * Declares the dual COM interface for segmentation profile creators: set up a profile base, build
 * a profile from a geocoded feature class, and list profile bases and the profiles folder. In the
 * implementation shown, CreateProfile relies on state set by InitCreateProfile.
 */
namespace dalraRa.GpFunctions
{
	using System;
	using System.Runtime.InteropServices;
	using ESRI.ArcGIS.Geodatabase;

	#region SegmentationProfileCreator Interface
	/// <summary>
	/// A COM interface for segmentation profile creator GPFunctions.
	/// </summary>
	[
	Guid("2489B260-B1AD-4f80-8550-F59BA58F786F"),
	InterfaceType(ComInterfaceType.InterfaceIsDual)
	]
	public interface ISegmentationProfileCreator
	{
		// Profile creator
		void InitCreateProfile(string profileBaseName, IGPMessages messages);
		void CreateProfile(string profileFolder, string profileBaseName, IFeatureClass geocodedInputTableFC, int tapestryCodeFieldIndex, string volumeInfoFieldName, IGPMessages messages);
		void ViewProfile(string baseProfileName);

		string SegProfilesFolder { get; }
		string[] GetProfileBases();

	}
	#endregion

}
