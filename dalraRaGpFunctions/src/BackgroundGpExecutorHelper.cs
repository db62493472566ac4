/*
 * Decides whether a geoprocessing tool runs in the current process or is handed to a separate
 * background geoprocessor, and then drives that hand-off. IsWorkerProcess must be called first. It
 * creates the background object and keeps it only when the process id that object reports differs
 * from the current one. ExecuteInBackground then turns every tool parameter into text, writing
 * input feature layers to temporary layer files, and runs the named tool through that object.
 * Dispose deletes those files, shuts the background object down and kills the process whose id it
 * reports.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;
using dalraRa.Common;
using static dalraRa.Common.BaseGPFunction;

namespace dalraRa.GpFunctions
{
	/// <summary>
	/// Summary description for BackgroundGpExecutorHelper.
	/// </summary>
	[System.Runtime.InteropServices.ComVisible(false)]
	public class BackgroundGpExecutorHelper : IDisposable
	{
		/// <summary>
		/// Paths of the layer files written by ExecuteInBackground; Dispose deletes them.
		/// </summary>
		private List<string> m_tempLayerFiles = new List<string>();
		/// <summary>
		/// Non-null only after IsWorkerProcess returned false; ExecuteInBackground and Dispose act
		/// on it only then.
		/// </summary>
		private BABackgroundGP.IBABackgroundGP m_backgroundGP = null;
		private bool m_disposed = false;
		private string m_name = string.Empty;
		private GPParametersSupport m_paramsSupport = null;

		public BackgroundGpExecutorHelper(GPParametersSupport paramsSupport, string toolName)
		{
			m_paramsSupport = paramsSupport;
			m_name = toolName;
		}

		/// <summary>
		/// Returns true when the tool should run here: either background execution is disabled, or
		/// the background object reports this same process id, in which case the object is
		/// released. Returns false and keeps the object when another process id is reported.
		/// </summary>
		public bool IsWorkerProcess()
		{
			m_backgroundGP = null;

			// check background
			if (Utilities.IsEnabledBackgroundExecuting())
			{
				// parent process is active
				m_backgroundGP = new BABackgroundGP.BABackgroundGPClass();

				int parentProcessId = 0, nThreadId = 0;
				m_backgroundGP.GetProcessThreadID(out parentProcessId, out nThreadId);

				if (parentProcessId != Process.GetCurrentProcess().Id) // background process
				{
					return false;
				}
				else
				{
					// error! -> execute in parent process
					if (System.Runtime.InteropServices.Marshal.IsComObject(m_backgroundGP)) System.Runtime.InteropServices.Marshal.ReleaseComObject(m_backgroundGP);
					m_backgroundGP = null;
				}
			}

			return true;
		}

		/// <summary>
		/// Returns false without doing anything unless IsWorkerProcess kept a background object.
		/// Each parameter becomes one string at its own index, so the array follows the tool's
		/// parameter order.
		/// </summary>
		public bool ExecuteInBackground(ITrackCancel trackCancel)
		{
			if (m_backgroundGP != null)
			{
				// add progress bar range!
				ProgressorUtilities.SetRange(trackCancel, 0, 100, 50);
				ProgressorUtilities.SetMessage(trackCancel, RMW.GetStr("IDS_PROCESSING"));

				m_tempLayerFiles.Clear();

				IArray parameters = m_paramsSupport.Parameters;

				string[] parameter = new string[parameters.Count];

				long nParameterCount = parameters.Count;
				string sTempFolder = Utilities.GetTemporaryFolder();

				for (int i = 0; i < nParameterCount; i++)
				{
					IGPParameter pParam = parameters.get_Element(i) as IGPParameter;

					if (pParam == null)
						throw new BAException("ExecuteFunction - incorrect parameter " + nParameterCount);

					if (pParam.Value is IGPFeatureLayer && pParam.Direction == esriGPParameterDirection.esriGPParameterDirectionInput)
					{
						IFeatureLayer pLayer = m_paramsSupport.DecodeFeatureLayer(pParam.Name);

						// A GUID file name keeps several layer parameters, or repeated runs, from
						// overwriting one another's files.
						string sNewLayerFile = Path.Combine(sTempFolder, System.Guid.NewGuid().ToString() + ".lyr");
						DBUtilities.SaveLayerFile(pLayer, sNewLayerFile);

						parameter[i] = sNewLayerFile;
						m_tempLayerFiles.Add(sNewLayerFile);
					}
					else
					{
						IGPValue value = pParam.Value;

						if (value != null)
						{
							parameter[i] = value.GetAsText();
						}
						else
						{
							// A parameter with no value is passed as "#" so that it still holds
							// its position in the array.
							parameter[i] = "#";
						}
					}
				}

				m_backgroundGP.AddToolbox(Utilities.BAToolboxPath);

				// add progress bar position
				ProgressorUtilities.DoStep(trackCancel);

				IGeoProcessorResult results = m_backgroundGP.Execute("ba", m_name, parameter, null) as IGeoProcessorResult;

				GPFunctionUtilities.CheckResultMessages(results);

				// add progress bar position
				ProgressorUtilities.DoStep(trackCancel);

				return true;
			}

			return false;
		}

		#region IDisposable Members

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		#endregion

		/// <summary>
		/// The m_disposed flag makes repeated calls do nothing. Files are deleted only when
		/// disposing is true, and delete failures are ignored so that one locked file does not stop
		/// the rest from being deleted.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (m_disposed)
			{
				return;
			}

			if (disposing)
			{
				// delete temporary layer files
				foreach (string file in m_tempLayerFiles)
				{
					if (!string.IsNullOrEmpty(file))
					{
						try
						{
							File.Delete(file);
						}
						catch { }
					}
				}

				m_tempLayerFiles = null;

				m_paramsSupport = null;

				m_name = string.Empty;
			}

			if (m_backgroundGP != null)
			{
				// The process id is read before Shutdown, while the object can still answer.
				// Failures from Shutdown and Kill are swallowed so the COM object is still
				// released afterwards.
				int parentProcessId = 0, nThreadId = 0;
				m_backgroundGP.GetProcessThreadID(out parentProcessId, out nThreadId);

				try
				{
					m_backgroundGP.Shutdown();
				}
				catch { }

				try
				{
					Process process = Process.GetProcessById(parentProcessId);
					process.Kill();
				}
				catch { }

				if (System.Runtime.InteropServices.Marshal.IsComObject(m_backgroundGP)) System.Runtime.InteropServices.Marshal.ReleaseComObject(m_backgroundGP);
				m_backgroundGP = null;
			}

			m_disposed = true;
		}
	}
}
