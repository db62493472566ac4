/*
 * Validation helpers for a geoprocessing function's parameters, built on that function's
 * ParamsSupport object. GetDependentParameters lazily builds a reverse map from each parameter
 * name to the names of parameters that list it in ParameterDependencies.
 * SetEnableStateOfDependentParameters uses that map to enable or disable dependents from a boolean
 * parameter. The SetErrorIf methods each look up one parameter and mark it good or bad through
 * SetGoodParameter and SetBadParameter. A disabled parameter is marked good in every one of these
 * checks, and a name that does not resolve to a parameter is left unchanged.
 */
using System.Collections.Generic;
using System.IO;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.esriSystem;
using dalraRa.Common;
using ESRI.ArcGIS.DataSourcesGDB;


namespace dalraRa.GpFunctions
{
   //PURPOSE:
   //      This class encapsulates the logic of GP parameters' validation. 
   public class GPParametersValidationHelper
   {
         /// <summary>
         /// The function whose parameters are validated. Its ParamsSupport is captured once in the
         /// constructor into m_paramsSupport.
         /// </summary>
         BaseGPFunction m_gpFunction;
         BaseGPFunction.GPParametersSupport m_paramsSupport;
         /// <summary>
         /// Reverse dependency map filled on first use by GetDependentParameters. Its key is the
         /// name a parameter depends on, and its value lists the names of the parameters that
         /// depend on it.
         /// </summary>
         Dictionary<string, List<string>> m_parameterNameToDependentParameters = new Dictionary<string, List<string>>();

         public GPParametersValidationHelper(BaseGPFunction gpFunction)
         {
               m_gpFunction = gpFunction;
               m_paramsSupport = gpFunction.ParamsSupport;
         }

         // Parameters are dependent if one parameter's ParameterDependencies
         // property contains value of another parameter's Name property.
         // GetDependentParameters returns the names of the parameters that are dependent
         // on the parameter passed in as an argument.
         public IEnumerable<string> GetDependentParameters(string parameterName)
         {
               // The map is rebuilt whenever it is empty. If no parameter declares dependencies,
               // it stays empty and the parameter list is rescanned on every call.
               List<string> dependentParameters = null;

               if (m_parameterNameToDependentParameters == null || m_parameterNameToDependentParameters.Count == 0)
               {
                     if (m_parameterNameToDependentParameters == null)
                     {
                           m_parameterNameToDependentParameters = new Dictionary<string, List<string>>();
                     }
                     for (int i = 0; i < m_paramsSupport.Parameters.Count; i++)
                     {
                           IGPParameter parameter = (IGPParameter)m_paramsSupport.Parameters.get_Element(i);
                           IEnumBSTR enumParameterDependencies = parameter.ParameterDependencies;
                           if (enumParameterDependencies != null)
                           {
                                 enumParameterDependencies.Reset();
                                 string enumParameterDependency;
                                 while ((enumParameterDependency = enumParameterDependencies.Next()) != null)
                                 {
                                       dependentParameters = null;
                                       // Example: if parameter "B" lists "A" in its dependencies,
                                       // this step creates map["A"] and adds "B", so
                                       // GetDependentParameters("A") returns ["B"].
                                       if (!m_parameterNameToDependentParameters.TryGetValue(enumParameterDependency, out dependentParameters))
                                       {
                                             dependentParameters = new List<string>(1);
                                             m_parameterNameToDependentParameters.Add(enumParameterDependency, dependentParameters);
                                       }
                                       dependentParameters.Add(parameter.Name);
                                 }
                           }
                     }
               }

               dependentParameters = null;
               m_parameterNameToDependentParameters.TryGetValue(parameterName, out dependentParameters);
               // Unknown names get a new empty list instead of null, so callers can iterate the
               // result directly.
               return dependentParameters ?? new List<string>();
         }

         /// <summary>
         /// Does nothing unless the parameter's value is an IGPBoolean. Otherwise each dependent's
         /// Enabled is set to the boolean's value, and dependents that cannot be resolved by name
         /// are skipped.
         /// </summary>
         public void SetEnableStateOfDependentParameters(string checkboxParameterName)
         {
               IGPParameter checkboxParameter = m_paramsSupport.Name2Parameter(checkboxParameterName);
               if (checkboxParameter.Value is IGPBoolean)
               {
                     
                     foreach(string dependentParameterName in GetDependentParameters(checkboxParameter.Name))
                     {
                           IGPParameterEdit dependentParameter = (IGPParameterEdit)m_paramsSupport.Name2Parameter(dependentParameterName);
                           if (dependentParameter != null)
                           {
                                 dependentParameter.Enabled = ((IGPBoolean)checkboxParameter.Value).Value;
                           }
                     }
               }
         }

         /// <summary>
         /// Marks the parameter bad with code 80238 only when it is enabled and empty. Otherwise it
         /// marks it good.
         /// </summary>
         public void SetErrorIfParameterIsEmpty(string parameterName)
         {
               IGPParameter theParameter = m_paramsSupport.Name2Parameter(parameterName);
               if (theParameter != null)
               {
                     if (!theParameter.Enabled)
                     {
                           m_paramsSupport.SetGoodParameter(parameterName);
                           return;
                     }
                     if (m_paramsSupport.IsParameterEmpty(parameterName))
                     {
                           m_paramsSupport.SetBadParameter(parameterName, 80238);
                           return;
                     }
                     m_paramsSupport.SetGoodParameter(parameterName);
               }
         }

         /// <summary>
         /// The existence check runs only when the value is an IDEFile or IDETextFile. For any
         /// other value type, an enabled parameter keeps whatever state it had before.
         /// </summary>
         public void SetErrorIfFileExists(string fileParameterName)
         {
               IGPParameter theParameter = m_paramsSupport.Name2Parameter(fileParameterName);
               if (theParameter != null)
               {
                     if (!theParameter.Enabled)
                     {
                           m_paramsSupport.SetGoodParameter(fileParameterName);
                           return;
                     }
                     if (theParameter.Value is IDEFile || theParameter.Value is IDETextFile)
                     {
                           string fullPath = m_paramsSupport.GetGPValueAsText(fileParameterName);
                           if (File.Exists(fullPath))
                           {
                                 // An existing file makes the parameter bad with code 80056.
                                 m_paramsSupport.SetBadParameter(fileParameterName, 80056);
                                 return;
                           }
                           m_paramsSupport.SetGoodParameter(fileParameterName);
                     }
               }
         }

         /// <summary>
         /// This is the inverse of SetErrorIfFileExists: a path that does not exist gives code
         /// 80026. It has the same disabled-parameter and value-type rules.
         /// </summary>
         public void SetErrorIfFileDoesNotExist(string fileParameterName)
         {
               IGPParameter theParameter = m_paramsSupport.Name2Parameter(fileParameterName);
               if (theParameter != null)
               {
                     if (!theParameter.Enabled)
                     {
                           m_paramsSupport.SetGoodParameter(fileParameterName);
                           return;
                     }
                     if (theParameter.Value is IDEFile || theParameter.Value is IDETextFile)
                     {
                           string fullPath = m_paramsSupport.GetGPValueAsText(fileParameterName);
                           if (!File.Exists(fullPath))
                           {
                                 m_paramsSupport.SetBadParameter(fileParameterName, 80026);
                                 return;
                           }
                           m_paramsSupport.SetGoodParameter(fileParameterName);
                     }
               }
         }

         /// <summary>
         /// Applies only to IDEFolder values. An existing directory gives code 80057, and any other
         /// value type leaves an enabled parameter's state unchanged.
         /// </summary>
         public void SetErrorIfDirectoryExists(string directoryParameterName)
         {
               IGPParameter theParameter = m_paramsSupport.Name2Parameter(directoryParameterName);
               if (theParameter != null)
               {
                     if (!theParameter.Enabled)
                     {
                           m_paramsSupport.SetGoodParameter(directoryParameterName);
                           return;
                     }
                     if (theParameter.Value is IDEFolder)
                     {
                           string fullPath = m_paramsSupport.GetGPValueAsText(directoryParameterName);
                           if (Directory.Exists(fullPath))
                           {
                                 m_paramsSupport.SetBadParameter(directoryParameterName, 80057);
                                 return;
                           }
                           m_paramsSupport.SetGoodParameter(directoryParameterName);
                     }
               }
         }

         /// <summary>
         /// This is the inverse of SetErrorIfDirectoryExists: a missing directory gives code 80055.
         /// It has the same disabled-parameter and IDEFolder rules.
         /// </summary>
         public void SetErrorIfDirectoryDoesNotExist(string directoryParameterName)
         {
               IGPParameter theParameter = m_paramsSupport.Name2Parameter(directoryParameterName);
               if (theParameter != null)
               {
                     if (!theParameter.Enabled)
                     {
                           m_paramsSupport.SetGoodParameter(directoryParameterName);
                           return;
                     }
                     if (theParameter.Value is IDEFolder)
                     {
                           string fullPath = m_paramsSupport.GetGPValueAsText(directoryParameterName);
                           if (!Directory.Exists(fullPath))
                           {
                                 m_paramsSupport.SetBadParameter(directoryParameterName, 80055);
                                 return;
                           }
                           m_paramsSupport.SetGoodParameter(directoryParameterName);
                     }
               }
         }
   }
}
