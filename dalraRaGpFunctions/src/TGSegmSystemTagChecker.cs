/*
 * Checks whether a target group's segmentation system tag matches the segmentation system of the
 * current dataset, and reports a mismatch as a message. A name from a combo or a geoprocessing
 * parameter is resolved to a path, deserialized into target group metadata and compared. The
 * message, or null when there is nothing to report, goes either to the base class's DoCheck for
 * the form's error provider or to DoValidateGPValue for parameter validation.
 */
using System.Windows.Forms;
using dalraRa.Common;
using System.IO;

namespace dalraRa.GpFunctions
{
	/// <summary>
	/// Checks target groups, which are resolved under SegUtils.TGFolderPath.
	/// </summary>
	public class TGSegmSystemTagChecker : BaseSegmSystemTagChecker
	{
		#region construction
		
		/// <param name="profileOrTGCombo"></param>
		/// <param name="parentControl"></param>
		/// <param name="templateErrorProvider">Another style for <see cref="ErrorProvider"/> of the parent.</param>
		public TGSegmSystemTagChecker(ComboBox profileOrTGCombo, ContainerControl parentControl,
			ErrorProvider templateErrorProvider = null) :
			base(profileOrTGCombo, parentControl, templateErrorProvider)
		{
		}
		#endregion
		
		#region abstract stuff
		
		protected override string GetItemName(ComboBox combo)
		{
			// Uses the combo's text, so typed names are checked as well as selected ones.
			return combo.Text;
		}
		/// <summary>
		/// Links the base class's untyped lookup to the typed GetMeta below, so both paths resolve
		/// names the same way.
		/// </summary>
		protected override SessionParameters GetMetaObj(string itemNameOrPath)
		{
			return GetMeta(itemNameOrPath);
		}

		#endregion
		
		#region public stuff
		public static TargetGroupMetadataClass GetMeta(string itemNameOrPath)
		{
			// A null name gives null metadata, and GetError treats null metadata as no error.
			if (itemNameOrPath == null)
				return null;
			string path = null;
			// Paths are resolved in the same way as for profiles, but under the target groups
			// folder.
			if (!Path.IsPathRooted(itemNameOrPath) && !Directory.Exists(itemNameOrPath))
			{
				path = Path.Combine(SegUtils.TGFolderPath, itemNameOrPath);
			}
			else
			{
				path = itemNameOrPath;
			}
			return TargetGroupMetadataClass.Deserialize(path);
		}
		public void Check()
		{
			Check(null);
		}
		/// <summary>
		/// Passes the given metadata on to the base class's DoCheck.
		/// </summary>
		public void Check(TargetGroupMetadataClass meta)
		{
			DoCheck(meta);
		}
		#endregion
		
		
		#region private stuff
		
		protected override string GetError_(SessionParameters meta)
		{
			return GetError(meta as TargetGroupMetadataClass);
		}
		
		public static string GetError(TargetGroupMetadataClass tgMeta)
		{
			// Missing metadata is not reported as a mismatch.
			if (tgMeta == null)
				return null;
			
			string systemName = SegmentationTask.SegmentationSystem;
			// This is an ordinal, case-sensitive string comparison, so tags differing only in
			// letter case still count as a mismatch.
			if (tgMeta.SegmentationSystem != systemName)
			{
				string message = RMW.GetStr("IDS_INCORRECT_SEGM_SYSTEM_TAG_OF_TG",
					typeof(TGSegmSystemTagChecker));
				
				// Unlike the profile message, this one never includes the item's name.
				string msg = string.Format(message,
					DatasetUtilities.CurrentDataset.Caption);
				return msg;
			}
			return null;
		}

		public static bool ValidateGPValue(ESRI.ArcGIS.Geodatabase.IGPValue gpValue, string paramName, BaseGPFunction.GPParametersSupport paramsSupport, bool updateValues)
		{
			// The lambda turns a name into an error message, or null when the tags match, for
			// DoValidateGPValue to apply.
			return DoValidateGPValue(gpValue, paramName, paramsSupport, updateValues, (string profileName) =>
				{
					return GetError(GetMeta(profileName));
				});
		}

		public static bool ValidateGPValue(string paramName, BaseGPFunction.GPParametersSupport paramsSupport, bool updateValues)
		{
			// Reads the named parameter's current value and unwraps it before validating, so
			// callers only need the parameter name.
			ESRI.ArcGIS.Geodatabase.IGPValue gpValue = Utilities.UnwrapGPValue(paramsSupport.Name2Parameter(paramName).Value);
			return ValidateGPValue(gpValue, paramName, paramsSupport, updateValues);
		}
		
		public static bool ValidateGPValue(ESRI.ArcGIS.Geodatabase.IGPValue gpValue, string paramName, BaseGPFunction.GPParametersSupport paramsSupport, bool updateValues,
			out int errMsgID, out string errMsg)
		{
			return DoValidateGPValue(gpValue, paramName, paramsSupport, updateValues, (string profileName) =>
				{
					return GetError(GetMeta(profileName));
				}, out errMsgID, out errMsg, false);
		}
		/// <summary>
		/// Same as the overload above, but also returns the error ID and message through the out
		/// parameters.
		/// </summary>
		public static bool ValidateGPValue(string paramName, BaseGPFunction.GPParametersSupport paramsSupport, bool updateValues, out int errMsgID, out string errMsg)
		{
			ESRI.ArcGIS.Geodatabase.IGPValue gpValue = Utilities.UnwrapGPValue(paramsSupport.Name2Parameter(paramName).Value);
			return ValidateGPValue(gpValue, paramName, paramsSupport, updateValues, out errMsgID, out errMsg);
		}
		#endregion
		
	}
}
