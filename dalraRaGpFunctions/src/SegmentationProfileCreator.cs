/*
 * COM interfaces for segmentation profiles. The creator builds a profile from a geocoded feature
 * class, a tapestry code field index and a volume field name, and reports through GP messages. It
 * can also list profile bases and view a profile. The provider hands out a creator.
 */
using System;
using ESRI.ArcGIS.Geodatabase;
using System.Runtime.InteropServices;

namespace dalraRa.GpFunctions {
    [GuidAttribute("F3B878E0-EB7D-43f0-8395-3F6B94D14E74")]
    public interface ISegmentationProfileCreator {
        void CreateProfile(string profileFolder,
            string profileBaseName,
            IFeatureClass geocodedInputTableFC,
            Int32 tapestryCodeFieldIndex,
            String volumeInfoFieldName,
            IGPMessages messages);

        void InitCreateProfile(string profileBaseName, IGPMessages messages);

        void ViewProfile(string baseProfileName);

        string SegProfilesFolder {
            get;
        }

        string[] GetProfileBases();
    }

    [GuidAttribute("2BA43A03-D111-4cf1-A027-0ED2D49B6B3E")]
    public interface ISegmentationProfileCreatorProvider {
        ISegmentationProfileCreator GetSegmentationProfileCreator();
    }
}
