using System;
using dalraRa.Common;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;

namespace dalraRa.Toolbox
{
    /// <summary>
    /// The product's toolbox script tool the drive-time wizard component runs in the background: the drive-time
    /// tool's values, then the analysis extent ("in_analysis_extent", a feature class of the extent's polygon; none
    /// given or no polygon in it: the whole data). It sets the analysis extent and runs the drive-time tool.
    /// </summary>
    public class DriveTimeScript : BaseGPFunction
    {
        private readonly IGPFunction m_driveTime = UtilitiesDesktop.CreateGPFunction("GPDriveTime");

        public DriveTimeScript()
        {
            m_name = m_displayName = "DriveTimeScript";
        }

        public override IArray ParameterInfo
        {
            get
            {
                m_paramsSupport.Clear();
                m_paramsSupport.AddRangeParameters(m_driveTime.ParameterInfo);
                var extent = m_paramsSupport.CreateInputFLParam("in_analysis_extent", "Analysis extent");
                extent.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                m_paramsSupport.AddParameter(extent);
                return m_paramsSupport.Parameters;
            }
        }

        public override void Execute(IArray paramvalues, ITrackCancel trackcancel, IGPEnvironmentManager envMgr, IGPMessages messages)
        {
            IArray driveTime = new ArrayClass();
            for (int i = 0; i < paramvalues.Count - 1; i++) driveTime.Add(paramvalues.get_Element(i));
            var extent = ((IGPParameter)paramvalues.get_Element(paramvalues.Count - 1)).Value;
            if (extent != null && !extent.IsEmpty() && m_ipGPUtilities.DecodeFeatureClass(extent).FeatureCount(null) > 0)
            {
                var setExtent = UtilitiesDesktop.CreateGPFunction("GPSetAnalysisExtent");
                var values = setExtent.ParameterInfo;
                ((IGPParameterEdit)values.get_Element(0)).Value = extent;
                setExtent.Execute(values, trackcancel, envMgr, messages);
            }
            m_driveTime.Execute(driveTime, trackcancel, envMgr, messages);
        }
    }
}
