/*
 * Checks that a segmentation profile's metadata carries the same segmentation system tag as the
 * current segmentation task, and reports a mismatch on a control or on a geoprocessing parameter.
 * GetMeta resolves a profile name or path to a location and deserializes the metadata there.
 * GetError compares the tags and builds a localized message that can include the profile name and
 * the current dataset's caption. Instance Check goes through the base DoCheck, and static Check
 * and CheckByName use the shared per-parent providers. The ValidateGPValue overloads pass GetError
 * over GetMeta to the base DoValidateGPValue as the item callback.
 */
using System.Windows.Forms;
using dalraRa.Common;
using System;
using System.IO;

namespace dalraRa.GpFunctions
{
	public class ProfileSegmSystemTagChecker : BaseSegmSystemTagChecker
	{

		#region construction
		
		/// <param name="profileOrTGCombo"></param>
		/// <param name="parentControl"></param>
		/// <param name="templateErrorProvider">Another style for <see cref="ErrorProvider"/> of the parent.</param>
		public ProfileSegmSystemTagChecker(ComboBox profileOrTGCombo, ContainerControl parentControl,
			ErrorProvider templateErrorProvider = null) :
			base(profileOrTGCombo, parentControl, templateErrorProvider)
		{
		}
		public ProfileSegmSystemTagChecker()
		{
		}
		#endregion

		#region abstract stuff
		
		protected override string GetItemName(ComboBox combo)
		{
			// Returns null when nothing is selected or the item is not a string. GetMeta then
			// returns null, and DoCheck does nothing.
			return combo.SelectedItem as string;
		}
		protected override SessionParameters GetMetaObj(string itemNameOrPath)
		{
			return GetMeta(itemNameOrPath);
		}

		#endregion
		
		#region public stuff
		
		public static SegProfileMetadataClass GetMeta(string itemNameOrPath)
		{
			if (itemNameOrPath == null)
				return null;
			
			string path = null;
			// A relative name that is not an existing directory is joined to the profiles folder,
			// so "MyProfile" becomes ProfilesFolderPath\MyProfile. A rooted path or an existing
			// directory is used as given.
			if (!Path.IsPathRooted(itemNameOrPath) && !Directory.Exists(itemNameOrPath))
			{
				path = Path.Combine(SegUtils.ProfilesFolderPath, itemNameOrPath);
			}
			else
			{
				path = itemNameOrPath;
			}
			return SegProfileMetadataClass.Deserialize(path);
		}
		
		public void Check()
		{
			Check(null);
		}
		public void Check(SegProfileMetadataClass meta)
		{
			DoCheck(meta);
		}

		public static void Check(SessionParameters meta, Control controlOfItem, ContainerControl parentControl,
			ErrorProvider templateErrorProvider = null)
		{
			// The profile name goes into the message only when the control is not a combo box,
			// because withoutNameInMessage is true for combos.
			string errMsg = GetError(meta as SegProfileMetadataClass, controlOfItem is ComboBox);
			if (!String.IsNullOrEmpty(errMsg))
			{
				ShowError(errMsg, controlOfItem, parentControl, templateErrorProvider);
			}
			else
			{
				RemoveError(controlOfItem, parentControl);
			}
		}

		public static void CheckByName(string itemNameOrPath, Control controlOfItem, ContainerControl parentControl,
			ErrorProvider templateErrorProvider = null)
		{
			var meta = GetMeta(itemNameOrPath);
			// When no metadata is found, any error already shown for the control stays as it is.
			if (meta != null)
			{
				Check(meta, controlOfItem, parentControl, templateErrorProvider);
			}
		}

		#endregion
		
		#region private stuff
		protected override string GetError_(SessionParameters meta)
		{
			// Instance checks always leave the profile name out of the message.
			return GetError(meta as SegProfileMetadataClass, true);
		}
		private static string GetError(SegProfileMetadataClass profileMeta, bool withoutNameInMessage)
		{
			if (profileMeta == null)
				return null;
			
			string systemName = SegmentationTask.SegmentationSystem;
			// This is a plain string comparison, so a null tag matches only another null.
			if (profileMeta.SegmentationSystem != systemName)
			{
				string message = RMW.GetStr("IDS_INCORRECT_SEGM_SYSTEM_TAG_OF_SEGM_PROFILE",
					typeof(TGSegmSystemTagChecker));
				string profName = profileMeta.Name;
				
				// The first format argument is the quoted name plus a space, or nothing, for
				// example "'P1' ". The second argument is the current dataset's caption.
				string msg = string.Format(message,
					// if the string isn't nul or the empty string - adding it to the message
					(!String.IsNullOrEmpty(profName) && !withoutNameInMessage) ? "'" + profName + "' " : "",
					DatasetUtilities.CurrentDataset.Caption);
				return msg;
			}
			return null;
		}
		
		public static bool ValidateGPValue(ESRI.ArcGIS.Geodatabase.IGPValue gpValue, string paramName, BaseGPFunction.GPParametersSupport paramsSupport,
			bool updateValues, bool withoutProfileNameInMessage = true)
		{
			// Sets the parameter's good or bad state. The out overload below passes setError false
			// and leaves the state to the caller.
			return DoValidateGPValue(gpValue, paramName, paramsSupport, updateValues, (string profileName) =>
				{
					return GetError(GetMeta(profileName), withoutProfileNameInMessage);
				});
		}

		public static bool ValidateGPValue(ESRI.ArcGIS.Geodatabase.IGPValue gpValue, string paramName, BaseGPFunction.GPParametersSupport paramsSupport,
			bool updateValues, out int errMsgID, out string errMsg, bool withoutProfileNameInMessage = true)
		{
			return DoValidateGPValue(gpValue, paramName, paramsSupport, updateValues, (string profileName) =>
				{
					return GetError(GetMeta(profileName), withoutProfileNameInMessage);
				}, out errMsgID, out errMsg, false);
		}

		public static bool ValidateGPValue(string paramName, BaseGPFunction.GPParametersSupport paramsSupport, bool updateValues, out int errMsgID, out string errMsg)
		{
			// Reads and unwraps the parameter's current value, then validates it through the out
			// overload, so no parameter state is set.
			ESRI.ArcGIS.Geodatabase.IGPValue gpValue = Utilities.UnwrapGPValue(paramsSupport.Name2Parameter(paramName).Value);
			return ValidateGPValue(gpValue, paramName, paramsSupport, updateValues,
				out errMsgID, out errMsg);
		}
		
		public static bool ValidateGPValue(string paramName, BaseGPFunction.GPParametersSupport paramsSupport, bool updateValues)
		{
			// Same as above, but goes through the overload that marks the parameter good or bad.
			ESRI.ArcGIS.Geodatabase.IGPValue gpValue = Utilities.UnwrapGPValue(paramsSupport.Name2Parameter(paramName).Value);
			return ValidateGPValue(gpValue, paramName, paramsSupport, updateValues);
		}
		#endregion
		
	}
}
