/*
 * Shows or clears a Windows Forms error icon beside a profile or target group combo box, and turns
 * geoprocessing parameter values into good or bad parameter state, based on a metadata check that
 * subclasses supply. Each instance owns one ErrorProvider for its combo. DoCheck asks the subclass
 * for the selected item's name, loads metadata through GetMetaObj when none is passed, and then
 * sets or removes the error according to GetError_. The static overloads instead share one
 * ErrorProvider per parent container, kept in a static dictionary. Static ShowError fills that
 * dictionary lazily, and an entry is removed when its parent's handle is destroyed.
 */
using System.Windows.Forms;
using System;
using dalraRa.Common;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;
using System.Collections.Generic;

namespace dalraRa.GpFunctions
{
	public abstract class BaseSegmSystemTagChecker
	{
		#region members

		/// <summary>
		/// Holds one shared provider per parent for the static ShowError, RemoveError and IsOK
		/// overloads. Only static ShowError adds entries.
		/// </summary>
		private static Dictionary<ContainerControl, ErrorProvider> containerControlToErrorProvider = new Dictionary<ContainerControl, ErrorProvider>();
		
		protected ComboBox m_profileOrTGCombo;
		protected ContainerControl m_parentControl;

		/// <summary>
		/// Instance IsOK reads only this provider, so errors set through the static overloads are
		/// not seen by it.
		/// </summary>
		protected ErrorProvider errorProvider;
		protected ErrorProvider templateErrorProvider;
		#endregion

		#region abstract stuff

		/// <summary>
		/// DoCheck always computes this name but passes it to GetMetaObj only when the caller gave
		/// no metadata.
		/// </summary>
		protected abstract string GetItemName(ComboBox item);
		protected abstract Common.SessionParameters GetMetaObj(string itemName);

		/// <summary>
		/// A non-empty result means the check failed, and DoCheck shows it. A null or empty result
		/// makes DoCheck remove the error.
		/// </summary>
		protected abstract string GetError_(Common.SessionParameters meta);

		#endregion

		#region construction

		/// <param name="profileOrTGCombo">Profile or TG combo box.</param>
		/// <param name="parentControl">Parent of <see cref="profileOrTGCombo"/> control.</param>
		/// <param name="templateErrorProvider">Another style for <see cref="ErrorProvider"/> of the parent.</param>
		protected BaseSegmSystemTagChecker(ComboBox profileOrTGCombo, ContainerControl parentControl, ErrorProvider templateErrorProvider = null)
		{
			m_profileOrTGCombo = profileOrTGCombo;
			m_parentControl = parentControl;
			this.templateErrorProvider = templateErrorProvider;

			// Only this constructor creates the provider, and the instance IsOK, ShowError and
			// RemoveError depend on it.
			errorProvider = new ErrorProvider(parentControl);
			SetErrorProviderOptions(errorProvider, m_profileOrTGCombo, templateErrorProvider);
		}
		
		/// <summary>
		/// Sets <paramref name="errorProvider"/>'s options according to <paramref name="templateErrorProvider"/>'s options.
		/// </summary>
		/// <param name="errorProvider"></param>
		/// <param name="control"></param>
		/// <param name="templateErrorProvider"></param>
		static void SetErrorProviderOptions(ErrorProvider errorProvider, Control control, ErrorProvider templateErrorProvider)
		{
			// MiddleLeft is kept unless a template supplies an alignment for the same control. If
			// reading the template's alignment throws, MiddleLeft still stays.
			ErrorIconAlignment alignment = ErrorIconAlignment.MiddleLeft;
			if (templateErrorProvider != null)
			{
				// blink style
				errorProvider.BlinkStyle = templateErrorProvider.BlinkStyle;

				// icon
				errorProvider.Icon = templateErrorProvider.Icon;

				// alignment
				try
				{
					alignment = templateErrorProvider.GetIconAlignment(control);
				}
				catch { }
			}
			else
			{
				// With no template, the icon does not blink.
				errorProvider.BlinkStyle = ErrorBlinkStyle.NeverBlink;
			}
			errorProvider.SetIconAlignment(control, alignment);
		}
		#endregion
		
		#region public stuff

		protected BaseSegmSystemTagChecker()
		{
		}
		
		public bool IsOK()
		{
			// Null or empty error text means the last check passed or no check has run.
			return String.IsNullOrEmpty(errorProvider.GetError(m_profileOrTGCombo));
		}
		
		/// <param name="controlOfItem">Control to check error for.</param>
		/// <param name="parentControl"><paramref name="controlOfItem"/>'s parent.</param>
		public static bool IsOK(Control controlOfItem, ContainerControl parentControl)
		{
			ErrorProvider provider;
			// If no provider exists for this parent, no error was ever shown through the static
			// overloads, so the control counts as valid.
			if (!containerControlToErrorProvider.TryGetValue(parentControl, out provider) || provider == null)
			{
				return true;
			}
			return String.IsNullOrEmpty(provider.GetError(controlOfItem));
		}

		protected void DoCheck(Common.SessionParameters meta)
		{
			string path = GetItemName(m_profileOrTGCombo);
			// If the lookup by name also yields null, the error state already on the combo is left
			// unchanged.
			if (null == meta)
			{
				meta = GetMetaObj(path);
			}
			if (null != meta)
			{
				string errMsg = GetError_(meta);
				if (!String.IsNullOrEmpty(errMsg))
				{
					ShowError(errMsg);
				}
				else
				{
					RemoveError();
				}
			}
		}
		
		/// <summary>
		/// Discards the message ID and text. Because setError defaults to true, the parameter state
		/// is always set.
		/// </summary>
		protected static bool DoValidateGPValue(IGPValue gpValue, string paramName, Common.BaseGPFunction.GPParametersSupport paramsSupport, bool updateValues,
			Func<string, string> getterErrorForItemName)
		{
			int tmp;
			string tmp1;
			return DoValidateGPValue(gpValue, paramName, paramsSupport, updateValues, getterErrorForItemName, out tmp, out tmp1);
		}
		
		protected static bool DoValidateGPValue(IGPValue gpValue, string paramName, Common.BaseGPFunction.GPParametersSupport paramsSupport, bool updateValues,
			Func<string, string> getterErrorForItemName, out int errMsgID, out string errMsg, bool setError = true)
		{
			if (null == gpValue)
			{
				Utilities.UnwrapGPValue(paramsSupport.Name2Parameter(paramName).Value);
			}

			errMsg = null;
			errMsgID = -1;
			// The value's text is the item name being checked, and a null value behaves like empty
			// text.
			string item = (null == gpValue) ? null : gpValue.GetAsText();
			IGPParameter param = paramsSupport.Name2Parameter(paramName);
			// An unknown parameter name counts as valid, and no state is set.
			if (null == param)
				return true;

			bool isOk;
			// A non-empty item is judged by the callback. An empty value fails only when the
			// parameter is required, with a localized message naming its display name. An empty
			// optional value passes. For example, an empty required parameter returns false with
			// errMsgID 80292.
			if (!String.IsNullOrEmpty(item))
			{
				errMsgID = 80292;
				errMsg = getterErrorForItemName(item);
				isOk = String.IsNullOrEmpty(errMsg);
			}
			else if (param.ParameterType == esriGPParameterType.esriGPParameterTypeRequired)
			{
				errMsgID = 80292;
				errMsg = string.Format(RMW.GetStr("IDS_GP_ERR_PARAMETER_CANNOT_BE_EMPTY_WITH_NAME", typeof(BaseSegmSystemTagChecker)),
					paramsSupport.Name2Parameter(paramName).DisplayName);
				isOk = false;
			}
			else
			{
				isOk = true;
			}

			// With setError false, the caller gets only the return value and the out values, and
			// the parameter state is not touched.
			if (setError)
			{
				if (isOk)
				{
					paramsSupport.SetGoodParameter(paramName);
				}
				else
				{
					if (null != errMsg)
						paramsSupport.SetBadParameter(paramName, errMsgID, errMsg);
					else
						paramsSupport.SetBadParameter(paramName, errMsgID);
				}
			}
			return isOk;
		}
		
		public void ShowError(string errorMsg)
		{
			errorProvider.SetError(m_profileOrTGCombo, errorMsg);
		}

		public void RemoveError()
		{
			errorProvider.SetError(m_profileOrTGCombo, null);
		}
		
		/// <summary>
		/// The first call for a parent creates its provider and styles it from the template and
		/// this first control. Later controls under the same parent reuse that styling.
		/// </summary>
		public static void ShowError(string errorMsg, Control controlToShowErrorFor, ContainerControl parentControl,
			ErrorProvider templateErrorProvider = null)
		{
			if (parentControl == null || controlToShowErrorFor == null)
				return;

			ErrorProvider errorProvider;
			if (!containerControlToErrorProvider.TryGetValue(parentControl, out errorProvider))
			{
				errorProvider = new ErrorProvider(parentControl);
				SetErrorProviderOptions(errorProvider, controlToShowErrorFor, templateErrorProvider);
				containerControlToErrorProvider.Add(parentControl, errorProvider);
			}

			errorProvider.SetError(controlToShowErrorFor, errorMsg);

			// Clean up resources
			parentControl.HandleDestroyed += (s, e) =>
			{
				// Once the entry is gone, the next static ShowError creates a fresh provider, and
				// static IsOK reports true until then.
				if (containerControlToErrorProvider.ContainsKey(parentControl))
				{
					containerControlToErrorProvider.Remove(parentControl);
				}
			};
		}
		
		public static void RemoveError(Control controlOfItem, ContainerControl parentControl)
		{
			if (null == parentControl || null == controlOfItem)
				return;

			ErrorProvider errorProvider;
			// Nothing is cleared when the parent has no provider.
			if (containerControlToErrorProvider.TryGetValue(parentControl, out errorProvider) &&
				null != errorProvider)
			{
				errorProvider.SetError(controlOfItem, null);
			}
		}

		#endregion

	}
}
