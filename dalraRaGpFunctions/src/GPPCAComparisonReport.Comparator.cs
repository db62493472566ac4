/*
 * Reads two files of principal-component clusters and compares them by the variables they contain.
 * A file path goes through GetClustersFromXmlFile, which parses the XML into ClusterInfo objects
 * that each hold VariableInfo entries. The constructor flattens each set of clusters into a
 * field-name-to-variable map. Compare then splits the field names into three groups: present in
 * both sets, present only in the first, and present only in the second. Every failure (null
 * argument, missing file, missing node or attribute, or a number that will not parse) is raised as
 * a BAGPException with code 80292 and a localized message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.Geoprocessing;
using dalraRa.Common;

namespace dalraRa.GpFunctions
{
   
   /// <summary>
   /// Holds one name-keyed variable map per input set, built once in the constructor. All lookups
   /// and comparisons afterward read only these two maps.
   /// </summary>
   public class ComparatorOfTwoSetsOfClusters
      {
            /// <summary>
            /// Keyed by VariableInfo.FieldName using the default case-sensitive ordinal string
            /// comparison. A field name appears at most once even if several clusters list it.
            /// </summary>
            private Dictionary<string, VariableInfo> m_variableNameToVariableForSet1;
            private Dictionary<string, VariableInfo> m_variableNameToVariableForSet2;

            /// <summary>
            /// Both arguments are checked before either map is built, so a null second set fails
            /// without any parsing work. The error names the null argument.
            /// </summary>
            public ComparatorOfTwoSetsOfClusters(IEnumerable<ClusterInfo> clustersSet1, IEnumerable<ClusterInfo> clustersSet2)
            {
                  if (clustersSet1 == null)
                  {
                        string message = string.Format(RMW.GetStr("IDS_ERR_MSG_ARGUMENT_IS_NULL", typeof(GPPCAComparisonReport)), "clustersSet1");
                        throw new BAGPException(80292, null, message);
                  }

                  if (clustersSet2 == null)
                  {
                        string message = string.Format(RMW.GetStr("IDS_ERR_MSG_ARGUMENT_IS_NULL", typeof(GPPCAComparisonReport)), "clustersSet2");
                        throw new BAGPException(80292, null, message);
                  }

                  m_variableNameToVariableForSet1 = GetVariableNameToVariable(clustersSet1);
                  m_variableNameToVariableForSet2 = GetVariableNameToVariable(clustersSet2);
            }

            /// <summary>
            /// Both files are fully parsed before the main constructor runs, so a bad second file
            /// throws even if the first file is valid.
            /// </summary>
            public ComparatorOfTwoSetsOfClusters(string pathToFirstVcdFile, string pathToSecondVcdFile) : this(GetClustersFromXmlFile(pathToFirstVcdFile), GetClustersFromXmlFile(pathToSecondVcdFile))
            {
            }

            /// <summary>
            /// Returns null rather than throwing when the field name is not in the first set.
            /// </summary>
            public VariableInfo GetVariableFromFirstSet(string fieldName)
            {
                  VariableInfo result = null;
                  m_variableNameToVariableForSet1.TryGetValue(fieldName, out result);
                  return result;
            }

            public VariableInfo GetVariableFromSecondSet(string fieldName)
            {
                  VariableInfo result = null;
                  m_variableNameToVariableForSet2.TryGetValue(fieldName, out result);
                  return result;
            }

            /// <summary>
            /// Each variable lands in exactly one of the three outputs. A field in both sets gives
            /// one pair, with the first set's object in VariableInSet1. For example, a first set
            /// {A, B} and a second set {B, C} give both = [B], first only = [A] and second only =
            /// [C]. The lists are filled in the order the maps enumerate their values; nothing here
            /// reorders them.
            /// </summary>
            public void Compare(out IEnumerable<VariableExistingInBothSets> enumSortedVariablesInBothSets, out IEnumerable<VariableInfo> enumSortedVariablesInFirstSetOnly, out IEnumerable<VariableInfo> enumSortedVariablesInSecondSetOnly)
            {
                  // The outputs are cleared before any work so they hold a defined value on every
                  // path.
                  enumSortedVariablesInBothSets = null;
                  enumSortedVariablesInFirstSetOnly = enumSortedVariablesInSecondSetOnly = null;

                  List<VariableExistingInBothSets> sortedVariablesInBothSets = new List<VariableExistingInBothSets>();
                  List<VariableInfo> sortedVariablesInFirstSetOnly = new List<VariableInfo>();
                  List<VariableInfo> sortedVariablesInSecondSetOnly = new List<VariableInfo>();

                  foreach (VariableInfo variableInSet1 in m_variableNameToVariableForSet1.Values)
                  {
                        VariableInfo variableInSet2 = null;
                        if (m_variableNameToVariableForSet2.TryGetValue(variableInSet1.FieldName, out variableInSet2))
                        {
                              sortedVariablesInBothSets.Add(new VariableExistingInBothSets(variableInSet1, variableInSet2));
                        }
                        else
                        {
                              sortedVariablesInFirstSetOnly.Add(variableInSet1);
                        }
                  }

                  // This second pass only collects names missing from the first map, because the
                  // pairs were already made in the first pass.
                  foreach (VariableInfo variableInSet2 in m_variableNameToVariableForSet2.Values)
                  {
                        VariableInfo variableInSet1 = null;
                        if (!m_variableNameToVariableForSet1.TryGetValue(variableInSet2.FieldName, out variableInSet1))
                        {
                              sortedVariablesInSecondSetOnly.Add(variableInSet2);
                        }
                  }

                  enumSortedVariablesInBothSets = sortedVariablesInBothSets;
                  enumSortedVariablesInFirstSetOnly = sortedVariablesInFirstSetOnly;
                  enumSortedVariablesInSecondSetOnly = sortedVariablesInSecondSetOnly;
            }

            /// <summary>
            /// Clusters whose Variables is null are skipped. A cluster that was never assigned
            /// variables returns null from that getter.
            /// </summary>
            public static Dictionary<string, VariableInfo> GetVariableNameToVariable(IEnumerable<ClusterInfo> clusters)
            {
                  Dictionary<string, VariableInfo> result = new Dictionary<string, VariableInfo>();

                  foreach (ClusterInfo cluster in clusters)
                  {
                        if (cluster.Variables != null)
                        {
                              foreach (VariableInfo variable in cluster.Variables)
                              {
                                    // If two clusters share a field name, the first one enumerated
                                    // wins and later duplicates are dropped, so Add never throws
                                    // on a repeated key.
                                    if (!result.ContainsKey(variable.FieldName))
                                    {
                                          result.Add(variable.FieldName, variable);
                                    }
                              }
                        }
                  }

                  return result;
            }

            /// <summary>
            /// Expects an AutoVariableClusters root whose children are clusters, each child having
            /// variables. Every cluster needs primaryFieldName, alias and eigenValue attributes.
            /// Every variable needs fieldName, varName and coefficient attributes. Parsing stops at
            /// the first missing attribute or bad number.
            /// </summary>
            public static List<ClusterInfo> GetClustersFromXmlFile(string vcdFilePath)
            {
                  string message;

                  // The null case is checked separately so it reports the argument name instead of
                  // a missing-file message.
                  if (vcdFilePath == null)
                  {
                        message = string.Format(RMW.GetStr("IDS_ERR_MSG_ARGUMENT_IS_NULL", typeof(GPPCAComparisonReport)), "vcdFilePath");
                        throw new BAGPException(80292, null, message);
                  }

                  // An empty path and a path that does not exist both produce the
                  // file-does-not-exist error.
                  if (string.IsNullOrEmpty(vcdFilePath) || !File.Exists(vcdFilePath))
                  {
                        message = string.Format(RMW.GetStr("IDS_ERR_MSG_FILE_DOES_NOT_EXIST", typeof(GPPCAComparisonReport)), vcdFilePath);
                        throw new BAGPException(80292, null, message);
                  }

                  var document = XMLUtilities.OpenXMLFile(vcdFilePath);
                  System.Xml.XmlNode autoVariableClustersNode = null;
                  // Any exception from the XPath selection is discarded here, so it is reported as
                  // the node-not-found error below.
                  try
                  {
                        autoVariableClustersNode = document.SelectSingleNode("AutoVariableClusters");
                  }
                  catch
                  {
                  }
                  if (autoVariableClustersNode == null)
                  {
                        string msg = RMW.GetStr("IDS_ERR_MSG_CANNOT_FIND_NODE_IN_XML_FILE", typeof(GPPCAComparisonReport));
                        string message2 = string.Format(msg, "AutoVariableClusters", vcdFilePath);
                        throw new BAGPException(80292, null, message2);
                  }

                  // Every child node counts as a cluster. A child without the required attributes,
                  // including a node with no attribute collection, makes GetAttributeNode throw.
                  System.Xml.XmlNodeList clusters = autoVariableClustersNode.ChildNodes;
                  List<ClusterInfo> result = new List<ClusterInfo>();
                  for (int i = 0; i < clusters.Count; i++)
                  {
                        System.Xml.XmlNode cluster = clusters[i];
                        
                        // The cluster attributes are read in this fixed order, so the first one
                        // missing is the one named in the error.
                        string primaryFieldName = GetAttributeNode(cluster, "primaryFieldName", vcdFilePath).Value;
                        string primaryFieldAlias = GetAttributeNode(cluster, "alias", vcdFilePath).Value;
                        string eigenValueStr = GetAttributeNode(cluster, "eigenValue", vcdFilePath).Value;
                        double eigenValue;
                        if (!ConvertToDouble(eigenValueStr, out eigenValue))
                        {
                              string format = RMW.GetStr("IDS_ERR_PCA_CR_CANNOT_CONVERT_EIGENVALUE_ATTRIBUTE_TO_DOUBLE", typeof(GPPCAComparisonReport));
                              string message2 = string.Format(format, eigenValueStr, "eigenValue", primaryFieldName, vcdFilePath);
                              throw new BAGPException(80292, null, message2);
                        }

                        // The cluster is created before its variables so each VariableInfo can
                        // hold a reference back to it.
                        var newCluster = new ClusterInfo(primaryFieldName, primaryFieldAlias, eigenValue);

                        List<VariableInfo> variables = new List<VariableInfo>();
                        foreach (System.Xml.XmlNode variable in cluster.ChildNodes)
                        {
                              string fieldName = GetAttributeNode(variable, "fieldName", vcdFilePath).Value;
                              string fieldAlias = GetAttributeNode(variable, "varName", vcdFilePath).Value;
                              string coefficientStr = GetAttributeNode(variable, "coefficient", vcdFilePath).Value;
                              double coefficient;
                              if (!ConvertToDouble(coefficientStr, out coefficient))
                              {
                                    string format = RMW.GetStr("IDS_ERR_PCA_CR_CANNOT_CONVERT_COEFFICIENT_ATTRIBUTE_TO_DOUBLE", typeof(GPPCAComparisonReport));
                                    string message2 = string.Format(format, coefficientStr, "coefficient", fieldName, primaryFieldName, vcdFilePath);
                                    throw new BAGPException(80292, null, message2);
                              }
                              var newVariable = new VariableInfo(fieldName, fieldAlias, coefficient, newCluster);
                              variables.Add(newVariable);
                        }

                        // The setter copies the list into a new one. A cluster with no child nodes
                        // gets an empty list, not null.
                        newCluster.Variables = variables;
                        result.Add(newCluster);
                  }

                  return result;
            }

            /// <summary>
            /// Wraps attribute lookup so that a missing attribute always throws a BAGPException
            /// naming the attribute, the node name and the file. Exceptions from the lookup itself
            /// are discarded and treated as not found.
            /// </summary>
            public static System.Xml.XmlNode GetAttributeNode(System.Xml.XmlNode node, string attributeName, string xmlFilePath)
            {
                  System.Xml.XmlNode result = null;
                  try
                  {
                        result = node.Attributes.GetNamedItem(attributeName);
                  }
                  catch
                  {
                  }
                  if (result == null)
                  {
                        string format = RMW.GetStr("IDS_ERR_MSG_CANNOT_FIND_ATTRIBUTE_OF_XML_NODE", typeof(GPPCAComparisonReport));
                        string message = string.Format(format, attributeName, node.Name, xmlFilePath);
                        throw new BAGPException(80292, null, message);
                  }
                  return result;
            }

            /// <summary>
            /// Accepts either '.' or ',' as the decimal mark by rewriting both to the current
            /// culture's separator before parsing. For example, "0.75" under a culture that uses
            /// ',' becomes "0,75" and parses to 0.75. It returns false instead of throwing when
            /// parsing fails.
            /// </summary>
            public static bool ConvertToDouble(string str, out double result)
            {
                  string runtimeCultureDecimalSeparator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
                  // Both characters are replaced, so any ',' used as a group separator is also
                  // turned into the decimal separator.
                  string stringNumber = str.Replace(".", runtimeCultureDecimalSeparator).Replace(",", runtimeCultureDecimalSeparator);
                  return double.TryParse(stringNumber, out result);

            }
      }
   
   /// <summary>
   /// One principal component: its primary field, that field's alias, its eigenvalue, and the
   /// variables loaded on it.
   /// </summary>
   public class ClusterInfo
   {
         private List<VariableInfo> m_variables;

         public ClusterInfo(string primaryFieldName, string primaryFieldAlias, double eigenValue)
         {
               PrimaryFieldName = primaryFieldName;
               PrimaryFieldAlias = primaryFieldAlias;
               EigenValue = eigenValue;
         }

         public string PrimaryFieldName { get; private set; }
         public string PrimaryFieldAlias { get; private set; }
         public double EigenValue { get; private set; }

         /// <summary>
         /// The setter always stores a new list, so later changes to the caller's collection do not
         /// affect the cluster. Until the setter is first called, the getter returns null.
         /// </summary>
         public IEnumerable<VariableInfo> Variables
         {
               get
               {
                     return m_variables;
               }
               set
               {
                     if (value != null)
                     {
                           m_variables = new List<VariableInfo>(value);
                     }
                     else
                     {
                           m_variables = new List<VariableInfo>();
                     }
               }
         }
   }
   
   /// <summary>
   /// One variable loaded on a cluster. It holds the field name, the alias taken from the varName
   /// attribute, the coefficient, and a reference back to its cluster.
   /// </summary>
   public class VariableInfo
   {
         public VariableInfo(string fieldName, string fieldAlias, double coefficient, ClusterInfo cluster)
         {
               FieldName = fieldName;
               FieldAlias = fieldAlias;
               Coefficient = coefficient;
               Cluster = cluster;
         }

         public string FieldName { get; private set; }
         public string FieldAlias { get; private set; }
         public double Coefficient { get; private set; }

         /// <summary>
         /// This is the only settable property here. Reassigning it does not update either
         /// cluster's Variables list.
         /// </summary>
         public ClusterInfo Cluster { get; set; }
   }

   /// <summary>
   /// Pairs the first set's and the second set's variable for one field name found in both sets.
   /// </summary>
   public class VariableExistingInBothSets
   {
         public VariableInfo VariableInSet1;
         public VariableInfo VariableInSet2;

         public VariableExistingInBothSets(VariableInfo variableInSet1, VariableInfo variableInSet2)
         {
               VariableInSet1 = variableInSet1;
               VariableInSet2 = variableInSet2;
         }

         /// <summary>
         /// Taken from the first set's variable. Compare pairs variables by an exact key match, so
         /// it equals the second set's FieldName.
         /// </summary>
         public string FieldName
         {
               get
               {
                     return VariableInSet1.FieldName;
               }
         }
   }
}
