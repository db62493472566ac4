using System;
using System.IO;
using System.Drawing.Imaging;
using System.Collections;
using System.Windows.Forms;
using System.Reflection;
using System.Runtime.InteropServices;

using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.DataSourcesGDB;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.NetworkAnalyst;
using ESRI.ArcGIS.Location;
using ESRI.ArcGIS.Output; 

using dalraRa;
using dalraRa.FunctionFactory;
using dalraRa.Common;
using dalraRa.ReportingRuntime;
using dalraRa.BusinessObjects;
using BAInterfaces;
using BACommonInterfaces;
using BAChart;
using dalraRa.BackgroundGP;

namespace dalraRa.GpFunctions
{
	#region TradeArea Related GPs
	#region Distance Decay
	//------------------------------------------------------
	//-------------- GPDistanceDecay -----------------------
	//------------------------------------------------------
	[ComVisible(false)]
	public abstract class GPDistanceDecay : BaseReportsGPFunction
	{
		#region Members
		//IN Parameters names
		protected const string IN_MP_LAYER = "MarketPenetrationLayer"; // input layer to be used for Market Penetration function
		protected const string IN_USE_SELECTED_MP_AREAS = "MarketPenetrationUseSelectedMPAreas";
		protected const string IN_MP_AREA_ID = "MarketPenetrationAreaID";
		public const string IN_MP_AREA_DESCR = "IN_MP_AREA_DESCR";

		//Member variables
		protected IGPFunction m_areaFunction;
		protected IGPFunction m_marketPenetrationFunction = new GPMarketPenetration();

		protected IArray m_areaParameters;
		protected IArray m_marketPenetrationParameters;
		#endregion

		#region ctor
		public GPDistanceDecay()
		{
		}
		#endregion

		#region Override public Properties

		public override IArray ParameterInfo
		{
			get
			{				
				try
				{
					//Clear the parameters collection.
					m_paramsSupport.Clear();

					//If already created, then return it
					if (m_paramsSupport.Parameters != null && m_paramsSupport.Parameters.Count > 0)
					{
						return m_paramsSupport.Parameters;
					}

					// Both child functions' ParameterInfo is read here and again at the end;
					// CreatePenetrationParameters and Validate index into these cached arrays, so
					// they must be set before either runs.
					m_areaParameters = m_areaFunction.ParameterInfo;
					m_marketPenetrationParameters = m_marketPenetrationFunction.ParameterInfo;

					//Rewrite parameters of trade area function
					if (m_areaParameters != null)
					{
						for (int i = 0; i < m_areaParameters.Count; i++)
						{
							IGPParameter parameter = (IGPParameter)m_areaParameters.get_Element(i);
							// Only the Trade Area output named "OutputFeatureClass" is renamed to
							// IN_MP_LAYER and disabled; that shared name is what binds it to the
							// Market Penetration input in CreateAreaParameters and Validate.
							if (parameter.Direction == esriGPParameterDirection.esriGPParameterDirectionOutput
								&& parameter.Name == "OutputFeatureClass") //Ring output
							{
								IGPParameterEdit parameterEdit = (IGPParameterEdit)parameter;
								parameterEdit.Enabled = false;
								parameterEdit.Name = IN_MP_LAYER;
								parameterEdit.DisplayName = RMW.GetStr("IDS_GP_P_LYR_FOR_CALC_MARKET_PEN", this);                                
							}

                            // Traverse-street parameters are hidden from the combined tool;
                            // CreateAreaParameters later supplies them with fixed values so the
                            // Trade Area function still gets a full parameter list.
                            if ((parameter.Name != "ShowTraverceStreets") && 
                                (parameter.Name != "JoinStreetAttr") && 
                                (parameter.Name != "OutTraveseFeatureClass"))
                            {
                                this.m_paramsSupport.AddParameter(parameter);
                            }
						}
					}

					//Rewrite parameters of market penetration function
					System.Collections.ArrayList parameters = new System.Collections.ArrayList();
					if (m_marketPenetrationParameters != null)
					{
						for (int i = 0; i < m_marketPenetrationParameters.Count; i++)
						{
							IGPParameter parameter = (IGPParameter)m_marketPenetrationParameters.get_Element(i);
							IGPParameterEdit parameterEdit = (IGPParameterEdit)parameter;

							//1. Not display the input parameter (InputLayer) since the input is already delivered from Trade Area function
							//2. Not display the parameters named "MarketPenetrationUseSelectedMPAreas", "MarketPenetrationAreaID" and "MarketPenetrationAreaDescr" get only default values
							//3. Not display "RingsCollection" parameter.
							if (parameter.Name != GPDistanceDecay.IN_MP_LAYER && parameter.Name != IN_USE_SELECTED_MP_AREAS
								&& (parameter.Name != IN_MP_AREA_ID) && parameter.Name != IN_MP_AREA_DESCR && (parameter.Name != "RingsCollection"))
							{
								// Clearing the category shows Market Penetration parameters
								// ungrouped in the combined dialog.
								parameterEdit.Category = "";
								parameters.Add(parameter);
							}
						}						
					}

                    //Rearrange market penetration parameters
					SortParametersByDisplayOrder(parameters);
					if (parameters != null)
					{
						for (int i = 0; i < parameters.Count; i++)
						{
							m_paramsSupport.AddParameter((IGPParameter)parameters[i]);
						}
					}

					m_paramsSupport.RearrangeParameters();
					m_areaParameters = m_areaFunction.ParameterInfo;
					m_marketPenetrationParameters = m_marketPenetrationFunction.ParameterInfo;
				}
				catch(Exception ex)				
				{
					MsgUtilities.ShowErrorDlg(ex);
				}
				return m_paramsSupport.Parameters;
			}
		}
		#endregion

		#region Override Public Methods
		public override IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
		{
			base.Validate (paramvalues, updateValues, envMgr);
			IGPMessages messages = new GPMessagesClass();

			try
			{
				//Validate area parameters
				IGPMessages areaMessages = ValidateAreaParameters(paramvalues, updateValues, envMgr);

				//Validate market penetration parameters
				IGPMessages marketPenetrationMessages = ValidateMarketPenetrationParameters(paramvalues, updateValues, envMgr); 

				//Check if one of the validation results failed
				for (int i = 0 ; i < paramvalues.Count ; i++)
				{
					IGPParameter parameter = (IGPParameter)paramvalues.get_Element(i);
					string paramName = parameter.Name;
					IGPMessage message = null;
					// A name can exist in both child functions; "OutputFeatureClass" in the
					// combined list is the Market Penetration output, while IN_MP_LAYER maps back
					// to the Trade Area output, so each error is read from the function that owns
					// it.
					if (paramName == "OutputFeatureClass")
					{
						int paramIndex = this.FindParameterInArray(paramName, m_marketPenetrationParameters);
						message =  marketPenetrationMessages.GetMessage(paramIndex);
					}
					else if (paramName == IN_MP_LAYER)
					{
						paramName = "OutputFeatureClass";
						int paramIndex = this.FindParameterInArray(paramName, m_areaParameters);
						message = areaMessages.GetMessage(paramIndex);
					}
					else
					{
						// Market Penetration is searched first, so a name shared by both functions
						// reports the Market Penetration message.
						int paramIndex = FindParameterInArray(paramName, m_marketPenetrationParameters);
						
						if (paramIndex >= 0)
						{
							message = marketPenetrationMessages.GetMessage(paramIndex);
						}
						else
						{
							paramIndex = FindParameterInArray(paramName, m_areaParameters);
							message = areaMessages.GetMessage(paramIndex);
						}
					}

					// Only errors are forwarded; warnings and informative messages from either
					// child function are dropped.
					if (message != null && message.IsError())
					{
						messages.Add(message);
					}
				}

			}
			catch (System.Exception ex)
			{
				MsgUtilities.ShowErrorDlg(ex);
			}

			return messages;
		}

		#endregion

		#region Override Protected Methods
		/// <summary>
		/// Init base class, load input parameters.
		/// </summary>
		/// <param name="messages">Interface to propagate messages down the main function</param>
		/// <returns>true if succeeded.</returns>
		protected override bool InitFunction(IGPMessages messages)
		{
			try
			{
				base.InitFunction(messages);
			}
			catch (CancelException)
			{
				throw;
			}
			catch (Exception ex)
			{
				throw new BAGPException(IMessageNo.GP_INIT, ex, this.DisplayName);
			}
			return true;
		}

		/// <summary>
		/// Execute function. 
		/// </summary>
		/// <param name="messages"> Interface to propagate messages down the main function</param>
		protected override void ExecuteFunction(IGPMessages messages)
		{
			ITrackCancel trackCancel = null;
			try
			{				
				//Prepare parameters for Trade Area function
				IArray areaParams = CreateAreaParameters(m_paramsSupport.Parameters);
											
				//Prepare parameters for Market Penetration function
                IArray marketPenetrationParams = CreatePenetrationParameters(m_paramsSupport.Parameters);
  
				//Execute Trade Area function
				ExecuteGPFunction(m_areaFunction, areaParams);

				//Set output layer parameter to layers to prepared for the next (i.e. Market Penetration function) 
				int paramIndex = FindParameterInArray("OutputFeatureClass", areaParams);
				bool isMultivalue;
				IGPValue outputValue = m_paramsSupport.UnpackGPValue(areaParams, paramIndex, out isMultivalue);
		
				//Actually, don't use the output of Trade Area function directly for Market Penetration function.
				//Instead, re-open the feature layer as a seperate file so that we can delete the temporary ring shapefiles easily.
				//This workaround is necessary since Market Penetration function automatically creates 
				//absolute layer path in the source of the dataset that is to be referenced by a html element as a hyperlink.
				
				//Since the output folder of Trade Area function will be deleted after the calculation and the file path saved in the source will be broken
				//we have to makging a copy of the Trade Area result in another seperate folder.
				DBUtilities.WorkspaceType ws = default(DBUtilities.WorkspaceType);
				string wsName = "", fileName = "", workspace = "";
				GPFunctionUtilities.ParseOutputDEFeatureClass(outputValue, m_paramsSupport.EnvManager, ref ws, ref wsName, ref fileName, ref workspace);
				// The copy is opened from the workspace path itself, so its folder is what gets
				// refreshed before the layer file is opened below.
				string fullFolderPath = System.IO.Path.GetDirectoryName(workspace);

				//Force the Arc GIS to get refreshed
				BAInterfaces.IBADesktopUtilities v = Common.Utilities.DesktopUtilities;
				if (v != null)
				{
					v.RefreshFolder(fullFolderPath);
				}


				//Set output to the parameter for the Market Penetration function				
				paramIndex = this.FindParameterInArray(IN_MP_LAYER, marketPenetrationParams);				
				IGPParameterEdit outputParamEdit = (IGPParameterEdit)marketPenetrationParams.get_Element(paramIndex);

				// The Market Penetration input is rebuilt from a reopened layer rather than the
				// Trade Area output value, so the temporary ring files stay deletable after the
				// report records their path.
				ILayer layer = DBUtilities.OpenLayerFile(workspace, true);
				IGPFeatureLayer featureLayer = (IGPFeatureLayer)m_ipGPUtilities.MakeGPLayerFromLayer(layer);
				outputParamEdit.Value = (IGPValue)featureLayer.DEFeatureClass;

				//Every gp tollbox has a own progressor to show status texts. 
				//Here we use the progrssor instead to show the status texts for Market Penetration function anyway.
				try
				{
                    // Failure to create the progressor is ignored; Market Penetration then runs
                    // with a null trackCancel.
                    if (v != null)
					    trackCancel = v.CreateStepProgressor((object)Utilities.GetApplicationObject(), "Processing...", 0, 1);
				}
				catch
				{
				}

                //Set market penetration related parameters
                ((GPMarketPenetration)m_marketPenetrationFunction).AddRingAndRingDefnFields = true;
                ((GPMarketPenetration)m_marketPenetrationFunction).ReportSubtitle = RMW.GetStr("IDS_DISTANCE_DECAY_AREAS_REPORT", this);
                
                //Execute Market Penetration function
                ((BaseGPFunction)m_marketPenetrationFunction).ExecuteInternally(marketPenetrationParams, trackCancel, m_paramsSupport.EnvManager, messages);
						
				//Progressor used for the Market Penetration function should be hidden.
				//Release the progressor.
			}
			finally
			{
				// The progressor is hidden and released even when either child function throws, so
				// no COM reference or visible dialog outlives the run.
				if (trackCancel != null)
				{
					ProgressorUtilities.HideProgressor(trackCancel);
					if (Marshal.IsComObject(trackCancel)) Marshal.ReleaseComObject(trackCancel);
				}
			}
		}

		/// <summary>
		/// Clean up function; delete temporary objects.
		/// </summary>
		protected override void CleanUpFunction()
		{
			base.CleanUpFunction();
            try
            {
                //Release temporary feature layer shapefiles
				IGPValue outputValue = m_paramsSupport.UnpackGPValue(GPDistanceDecay.IN_MP_LAYER);
				DBUtilities.WorkspaceType ws = default(DBUtilities.WorkspaceType);
				string wsName = "", fileName = "", shpFullName = "";
				GPFunctionUtilities.ParseOutputDEFeatureClass(outputValue, m_paramsSupport.EnvManager, ref ws, ref wsName, ref fileName, ref shpFullName);
				m_ipGPUtilities.Delete (outputValue);		// clean up out temporary polygon feature class/shapefile
				System.IO.File.Delete(shpFullName);
            }
            catch { }
		}
		#endregion

		#region Protected Methods
		//Utility method to execute GP function and check results
		protected void ExecuteGPFunction(IGPFunction function, IArray parameters)
		{
		    IGPMessages messages = new GPMessagesClass();
			try
			{
				BaseGPFunction gpFunction = function as BaseGPFunction;
				if (gpFunction != null)				
				{
					try
					{
						// The wizard flag is passed on only for this call and always reset in
						// finally, so the shared child instance does not keep it for later runs.
						gpFunction.InvokedFromWizard = this.InvokedFromWizard;
						gpFunction.ExecuteInternally(parameters, m_trackCancel, m_paramsSupport.EnvManager, messages);
					}
					finally
					{
						gpFunction.InvokedFromWizard = false;
					}
				}
				else
				{
					function.Execute(parameters, m_trackCancel, m_paramsSupport.EnvManager, messages);
				}

				// Error messages from the child function are checked here; cancel and Excel
				// exceptions pass through unchanged and everything else is wrapped with the
				// child's display name.
				GPFunctionUtilities.CheckMessages(messages);		

			}
			catch (CancelException)
			{
				throw;
			}
			catch (ExcelException)
			{
				throw;
			}
			catch(Exception exc)
			{
				throw new BAGPException(IMessageNo.GP_FUNC_INVOCATION, exc, function.DisplayName);
			}
		}

		//validate Trade Area function parameters
		protected IGPMessages ValidateAreaParameters(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
		{
			IArray areaParamValues = this.CreateAreaParameters(paramvalues);
			IGPMessages areaMessages = m_areaFunction.Validate(areaParamValues, updateValues, envMgr);
			
			//Copy back areaParamValues of Trade Area function to the current parameters
			for (int i = 0 ; i < areaParamValues.Count ; i++)
			{
				IGPParameter parameter = (IGPParameter)areaParamValues.get_Element(i);
				string paramName = parameter.Name;
				if (paramName == "OutputFeatureClass")
				{
					paramName = IN_MP_LAYER;
				}
				int paramIndex = FindParameterInArray(paramName, paramvalues);
				if (paramIndex >= 0)
				{
                   
					IGPParameter originalParam = (IGPParameter)paramvalues.get_Element(paramIndex);
                   
					IGPParameterEdit parameterEdit = (IGPParameterEdit)originalParam;
					// Values changed by the Trade Area validation are copied onto the combined
					// parameters, making them visible to the Market Penetration validation that
					// follows.
					parameterEdit.Value = parameter.Value;
				}
			}
			return areaMessages;
		}
      
		//Utility method to create areaParamValues for Trade Area function
		protected IArray CreateAreaParameters(IArray paramValues)
		{
			IArray areaParams = new ESRI.ArcGIS.esriSystem.ArrayClass();

			IArray ipParamsArr = m_areaFunction.ParameterInfo;
			for (int i = 0; i < ipParamsArr.Count; i++)
			{
				IGPParameter parameter = (IGPParameter)ipParamsArr.get_Element(i);
				// The Trade Area function's own parameter objects get values written in place and
				// are passed on without copying.
				IGPParameterEdit parameterDup = (IGPParameterEdit)parameter;

				string paramName = parameter.Name;
				//Change the output parameter name of Trade Area function to "MarketPenetratoinLayer"
				//This is for binding the output layer of Trade Area function to the input layer of Market Penetration function
				if (paramName == "OutputFeatureClass")
				{
					paramName = IN_MP_LAYER;
				}

				int paramIndex = FindParameterInArray(paramName, paramValues);
				if (paramIndex >= 0)
				{
					IGPParameter originalParam = (IGPParameter)paramValues.get_Element(paramIndex);
					parameterDup.Value = originalParam.Value;

					//Add Trade Area parameters that is common and same with Desity Decay function
					areaParams.Add(parameter);
				}
                else if (paramName == "OutTraveseFeatureClass")
                {
                    IClone clone = parameter as IClone;
                    IGPParameter emptyParam = (IGPParameter)clone.Clone();
                    emptyParam.Value.SetAsText("");
                    areaParams.Add(emptyParam);
                }
                else if (paramName == "JoinStreetAttr")
                {
                    IClone clone = parameter as IClone;
                    IGPParameter emptyParam = (IGPParameter)clone.Clone();
                    emptyParam.Value.SetAsText("False");
                    areaParams.Add(emptyParam);
                }
                else if (paramName == "ShowTraverceStreets")
                {
                    IClone clone = parameter as IClone;
                    IGPParameter emptyParam = (IGPParameter)clone.Clone();
                    emptyParam.Value.SetAsText("False");
                    areaParams.Add(emptyParam);
                }
                else if (paramName == "Solver_Id")
                {
                    IClone clone = parameter as IClone;
                    IGPParameter emptyParam = (IGPParameter)clone.Clone();
                    // The solver is always the factory default algorithm; the combined tool offers
                    // no choice.
                    emptyParam.Value.SetAsText(BAServiceAreaSolversFactory.DefaultAlgorithm);
                    areaParams.Add(emptyParam);
                }
			}

			return areaParams;
		}

		//validate Market Penetration function parameters
		protected IGPMessages ValidateMarketPenetrationParameters(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
		{
			IArray marketPenetrationParams = CreatePenetrationParameters(paramvalues);
			return m_marketPenetrationFunction.Validate(marketPenetrationParams, updateValues, envMgr);
		}

      
		//Utility method to create parameters for Market Penetration function
		protected IArray CreatePenetrationParameters(IArray paramValues)
		{
			IArray marketPenetrationParams = new ESRI.ArcGIS.esriSystem.ArrayClass();

			for (int i = 0; i < this.m_marketPenetrationParameters.Count; i++)
			{
				IGPParameter parameter = (IGPParameter)m_marketPenetrationParameters.get_Element(i);					
				string paramName = parameter.Name;

                // Parameters found by name are passed on as the combined tool's own objects, so
                // values set on them, such as the layer in ExecuteFunction, reach Market
                // Penetration directly.
                int paramIndex = FindParameterInArray(paramName, paramValues);					
                if (paramIndex >= 0)
                {
                    IGPParameter originalParam = (IGPParameter)paramValues.get_Element(paramIndex);
                  
                    marketPenetrationParams.Add(originalParam);
                }
                else if (paramName == IN_USE_SELECTED_MP_AREAS) //All chracteristic need to be set as False, since no need to calculate area characteristic for inside area 
                {
                    IClone clone = parameter as IClone;
                    IGPParameter emptyParam = (IGPParameter)clone.Clone();
                    emptyParam.Value.SetAsText("False");
                    marketPenetrationParams.Add(emptyParam);
                }
                else if (paramName == IN_MP_AREA_ID)
                {
                    IClone clone = parameter as IClone;
                    IGPParameter emptyParam = (IGPParameter)clone.Clone();
                    emptyParam.Value.SetAsText("AREA_ID");
                    marketPenetrationParams.Add(emptyParam);
                }
                else if (paramName == IN_MP_AREA_DESCR)
                {
                    IClone clone = parameter as IClone;
                    IGPParameter emptyParam = (IGPParameter)clone.Clone();
                    emptyParam.Value.SetAsText("AREA_DESC");
                    marketPenetrationParams.Add(emptyParam);
                }				
			}

			return marketPenetrationParams;
		}
		#endregion

		#region Private Methods		
		/// <summary>
		/// Finds GP parameter in array with given name.
		/// </summary>
		/// <param name="searchParamName">Parameter name to search for in array.</param>
		/// <param name="array">GP parameters array where specified to search in.</param>
		/// <returns>Index of a parameter in array or -1 if not found.</returns>
		protected int FindParameterInArray(string searchParamName, IArray array)
		{
			// Returns the first match; -1 means absent, and callers passing -1 to GetMessage or
			// get_Element rely on that name being present.
			for (int i = 0; i < array.Count; i++)
			{
				IGPParameter parameter = (IGPParameter)array.get_Element(i);
				if (parameter.Name == searchParamName)
				{
					return i;
				}
			}
			return -1;
		}		

		/// <summary>
		/// Sorts array of gp parameters by display order.
		/// </summary>
		/// <param name="parameters"></param>
		protected void SortParametersByDisplayOrder(ArrayList parameters)
		{
			parameters.Sort(new GPParamsOrderComparer());
		}
		#endregion

		#region Inner classes
		private class GPParamsOrderComparer : IComparer
		{
			/// <summary>
			/// Orders by ascending DisplayOrder; equal orders compare as 0, and ArrayList.Sort is
			/// not stable, so their relative order may change.
			/// </summary>
			int IComparer.Compare(Object lhs, Object rhs)
			{
				IGPParameter l = (IGPParameter)lhs;
				IGPParameter r = (IGPParameter)rhs;
				if (l.DisplayOrder > r.DisplayOrder)
				{
					return 1;
				}
				if (l.DisplayOrder < r.DisplayOrder)
				{
					return -1;
				}
				return 0;
			}
		}


		#endregion
  	}
	//------------------------------------------------------
	//-------------- GPDistanceDecayByDT -------------------
	//------------------------------------------------------
	[Guid("1A9B4290-D7C5-416f-8B72-75CB12958247")]	        
    [ProgId("dalraRa.TradeArea.GPDistanceDecayByDT")]	
	public class GPDistanceDecayByDT : GPDistanceDecay
	{
		#region ctor
		public GPDistanceDecayByDT()
		{				
			m_name = "DistanceDecayByDriveTime";
			m_displayName = RMW.GetStr("IDS_GP_DISTANCE_DECAY_BY_DT_DNAME", this);
			m_category = "Analysis";
			m_description = RMW.GetStr("IDS_GP_DISTANCE_DECAY_BY_DT_DESCR", this);
			m_funcFactory = FunctionFactoryClass.Instance;
			m_metadataFile = "trade_areas_distance_decay_drive_time.xml";
			m_helpContext = -1;
			//Trade Area function
			m_areaFunction = new GPDriveTime();
		}
		#endregion		
	}
	//------------------------------------------------------
	//--------------- GPDistanceDecayByRing ----------------
	//------------------------------------------------------
	[Guid("A3531C4E-3F52-4b3a-8D99-C50BFAD9CBB0")]
    [ProgId("dalraRa.TradeArea.GPDistanceDecayByRing")]	
	public class GPDistanceDecayByRing : GPDistanceDecay
	{
		#region ctor
		public GPDistanceDecayByRing()
		{				
			m_name = "DistanceDecayByRing";
			m_displayName = RMW.GetStr("IDS_GP_DISTANCE_DECAY_BY_RING_DNAME", this);
			m_category = "Analysis";
			m_description = RMW.GetStr("IDS_GP_DISTANCE_DECAY_BY_RING_DESCR", this);
			m_funcFactory = FunctionFactoryClass.Instance;
			m_metadataFile = "trade_areas_distance_decay_ring.xml";
			m_helpContext = -1;
			//Trade Area function
			m_areaFunction = new GPSimpleRing();
		}
		#endregion
	}
    #endregion
    #endregion
}
