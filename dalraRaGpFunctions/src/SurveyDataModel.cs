/*
 * Base for the survey formats that turn a patronage table into the inputs of a Huff model
 * calibration. FillCalibrationData runs the steps in order. First it opens a cursor over every
 * row, and the subclass's FillAuxilaryData builds a store-to-customer map of visit shares plus an
 * ordered customer list. Then FillOutputData looks up each store and customer feature, measures
 * store-to-customer distances, and writes three jagged tables indexed by store row and customer
 * column. The maps from those row and column numbers back to IDs stay on the instance after the
 * call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Collections;
using System.Runtime.InteropServices;

using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.DataSourcesGDB;
using ESRI.ArcGIS.esriSystem;

using BACommonInterfacesLib;

using dalraRa.Common;

namespace dalraRa.GpFunctions
{
	/// <summary>
	/// Summary description for SurveyDataModel.
	/// </summary>
	[ComVisible(false)]
	public abstract class SurveyDataModel
	{
		#region nested

		/// <summary>
		/// Records, for each customer point added to the point collection, the customer and store
		/// IDs. NoOfCust holds the customer's column index, so each distance can be placed once it
		/// comes back.
		/// </summary>
		private struct LocStorage
		{
			public string Customer;
			public string Store;
			public int NoOfCust;
			
			public LocStorage(string customer, string store, int noOfCust)
			{
				Customer = customer;
				Store = store;
				NoOfCust = noOfCust;
			}
		}

		public delegate void OnModelChanged();

		#endregion
		#region Class data

		/// <summary>
		/// Set by FillCalibrationData and read during that call by the subclass and FillOutputData
		/// for cancel checks.
		/// </summary>
		protected ITrackCancel m_cancelTracker;

		private OnModelChanged gc;

		#region Class data mambers

		/// <summary>
		/// Holds the name of the customer ID field in the patronage table, which the subclasses
		/// pass to FindField.
		/// </summary>
		private string m_BGID; // Customer ID

		#endregion

		#region Index2 map of Origins and Destinations

		/// <summary>
		/// Maps an output row number to its store ID. It is cleared and refilled by each
		/// FillOutputData run.
		/// </summary>
		private Hashtable m_index2DestMap = new Hashtable(4);
		public Hashtable Index2DestMap
		{
			get {return m_index2DestMap; }
		}
		/// <summary>
		/// Maps an output column number to its customer ID, set only for customers listed under a
		/// store whose feature was found.
		/// </summary>
		private Hashtable m_index2OrigMap = new Hashtable(15);
		public Hashtable Index2OrigMap
		{
			get {return m_index2OrigMap; }
		}

		#endregion

		#region a few calls for engine functions

		private IGPEnvironmentManager m_envMgr;
		public IGPEnvironmentManager EnvMgr
		{
			get { return m_envMgr; }
			set { m_envMgr = value; }
		}

		#endregion

		#endregion


		#region public Properties

		/// <summary>
		/// Add and remove swap the delegate with a compare-and-exchange loop. If another thread
		/// changed gc between the read and the exchange, the loop retries with the newer value, so
		/// a concurrent change is not overwritten.
		/// </summary>
		public event OnModelChanged ModelChanged
		{
			add
			{
				OnModelChanged newgc = gc;
				OnModelChanged oldgc;
				do
				{
					oldgc = newgc;
					OnModelChanged combinedgc = (OnModelChanged)System.Delegate.Combine(oldgc, value);
					newgc =
						System.Threading.Interlocked.CompareExchange<OnModelChanged>(ref gc, combinedgc, oldgc);
				}
				while (newgc != oldgc);
			}
			remove
			{
				OnModelChanged newgc = gc;
				OnModelChanged oldgc;
				do
				{
					oldgc = newgc;
					OnModelChanged removedgc = (OnModelChanged)System.Delegate.Remove(oldgc, value);
					newgc =
						System.Threading.Interlocked.CompareExchange<OnModelChanged>(ref gc, removedgc, oldgc);
				}
				while (newgc != oldgc);
			}
		}

		public string CustID
		{
			get{ return m_BGID ; }
			set
			{
				bool customerChanged = m_BGID != value;
				m_BGID = value;
				if (customerChanged)
					InvokeModelChanged();
			}
		}

		#endregion

		public void InvokeModelChanged()
		{
			if (gc != null)
				gc();
		}

		public abstract SurveyFormat Format {get;}
		public abstract string GetAsText();
		public abstract void SetAsText(string str);

		public virtual void FillCalibrationData(ITable patronizeITable, IFeatureClass storeFC, IFeatureClass custFC,
			string storeIDFld, string custIDFld,
			ArrayList attractionFields, HuffModelParametersMetadata hmMeta,
			ITrackCancel cancelTracker, out double[][] patronizeTbl, out double[][] distancesTbl, out double[][] attractionsTbl)
		{
			m_cancelTracker = cancelTracker;
			ICursor rowsCursor = patronizeITable.Search(null, false);
			Dictionary<string, Dictionary<string, double>> store2custsMap = new Dictionary<string, Dictionary<string, double>>(4);
			ArrayList totalListOfCustomers = new ArrayList(20);
			FillAuxilaryData(rowsCursor, store2custsMap, totalListOfCustomers);
			FillOutputData(storeFC, custFC, storeIDFld, custIDFld,
				attractionFields,
				store2custsMap, totalListOfCustomers,
				hmMeta,
				out patronizeTbl, out distancesTbl, out attractionsTbl);
		}
		public override string ToString()
		{
			return GetAsText();
		}

		protected abstract void FillAuxilaryData(ICursor rowsCursor, Dictionary<string, Dictionary<string, double>> store2custsMap, 
			ArrayList totalListOfCustomers);

		#region Private helper functions (internal)

		/// <summary>
		/// Parses with the current culture and writes with the invariant one, so the SQL literal
		/// uses a dot as its decimal separator. Text that is not a number yields NULL in the where
		/// clause.
		/// </summary>
		private static string ToSqlNumber(string id)
		{
			decimal number;
			if (decimal.TryParse(id, NumberStyles.Float, CultureInfo.CurrentCulture, out number))
				return number.ToString(CultureInfo.InvariantCulture);
			return "NULL";
		}

		protected virtual void FillOutputData(IFeatureClass storeFC, IFeatureClass custFC,
			string storeIDFld, string custIDFld, 
			ArrayList attractionFields, 
			Dictionary<string, Dictionary<string, double>> stores2custsMap, ArrayList totalListOfCustomers,
			HuffModelParametersMetadata hmMeta,
			out double[][] patronizeTbl, out double[][] distancesTbl, out double[][] attractionsTbl)
		{
			m_index2DestMap.Clear();
			m_index2OrigMap.Clear();

			int storeidIdx = storeFC.Fields.FindField(storeIDFld);
			esriFieldType storeIDType = storeFC.Fields.get_Field(storeidIdx).Type;
			int[] attrsIdx = new int[attractionFields.Count];
			for (int i=0; i<attrsIdx.Length; ++i)
				attrsIdx[i] = storeFC.Fields.FindField(attractionFields[i].ToString());

			int custidIdx = custFC.Fields.FindField(custIDFld);
			esriFieldType custIDType = custFC.Fields.get_Field(custidIdx).Type;

			// Each store in the map has one slot. A store whose feature is not found fills no slot
			// and does not advance curStore, so trailing slots can remain null.
			patronizeTbl = new double[stores2custsMap.Count][];
			distancesTbl = new double[stores2custsMap.Count][];
			attractionsTbl = new double[stores2custsMap.Count][];

			int curStore = 0;
			IQueryFilter custFilter = Utilities.CreateSAGeometryFilter(custFC, new string[] { custIDFld,  custFC.ShapeFieldName }, EnvMgr);
			IQueryFilter storeFilter = Utilities.CreateSAGeometryFilter(storeFC, EnvMgr);
			IFeatureCursor storeCursor = null;
			IFeature storeFeature = null;
			IFeature custFeature = null;

			// Preparing table for Huff calibration call
			ITable odTravelTimeTable = hmMeta.CreateDriveTimeTable(); 
			// Each customer-store distance is also written as a row of the table from hmMeta,
			// through one reused row buffer and an insert cursor that is released after the loop.
			int customerFldIdx = odTravelTimeTable.FindField("CustID");
			int storeFldIdx = odTravelTimeTable.FindField("StoreID");
			int distFldIdx = odTravelTimeTable.FindField("Dist");
			ICursor yetAnotherTTableCursor = odTravelTimeTable.Insert(false);
			IRowBuffer rowBuffer = odTravelTimeTable.CreateRowBuffer();

			foreach (string storeID in stores2custsMap.Keys)
			{
				m_index2DestMap[curStore] = storeID;
				
				if (storeIDType == esriFieldType.esriFieldTypeString)
				{
					// Single quotes are doubled for the SQL string literal, so a'b becomes 'a''b'.
					string sqlStoreID = storeID.ToString().Replace("'", "''");
					storeFilter.WhereClause = string.Format("{0} = '{1}'", storeIDFld, sqlStoreID);
				}
				else
					storeFilter.WhereClause = string.Format("{0} = {1}", storeIDFld, ToSqlNumber(storeID));
				
				try
				{
					storeCursor = storeFC.Search(storeFilter, false);
				}
				catch(Exception e)
				{
					throw new BAUserInfoException(
						"Can't find store ID \"" + storeID.ToString() + "\" in Competitive Stores layer", e);
				}
				// Only the first matching store feature is used, and the cursor is released right
				// after reading it.
				storeFeature = storeCursor.NextFeature();
				if (Marshal.IsComObject(storeCursor)) Marshal.ReleaseComObject(storeCursor);
				if (storeFeature != null)
				{
					IPoint storePnt = storeFeature.ShapeCopy as IPoint;
					attractionsTbl[curStore] = new double[attrsIdx.Length];
					for (int i=0; i<attrsIdx.Length; ++i)
					{
						// An attraction value that cannot be converted leaves its cell at 0.
						try
						{
							object attract = storeFeature.get_Value(attrsIdx[i]);
							attractionsTbl[curStore][i] = Convert.ToDouble(attract);
						}
						catch {}
					}
				
					Dictionary<string, double> cust2BasketMap = stores2custsMap[storeID];
					patronizeTbl[curStore] = new double[totalListOfCustomers.Count];
					distancesTbl[curStore] = new double[totalListOfCustomers.Count];
					IPointCollection destPnts = new MultipointClass();
					ArrayList attributesStorage = new ArrayList();

					foreach (string custID in cust2BasketMap.Keys)
					{
						int custIdx = totalListOfCustomers.IndexOf(custID);
						m_index2OrigMap[custIdx] = custID;
						try
						{
							// The share is stored even when the customer's feature is not found
							// afterwards. In that case only the distance cell stays 0.
							patronizeTbl[curStore][custIdx] = cust2BasketMap[custID];
						}
						catch {}

						if (custIDType == esriFieldType.esriFieldTypeString)
						{
							custFilter.WhereClause = string.Format("{0} = '{1}'", custIDFld, custID.Replace("'", "''"));
						}
						else
							custFilter.WhereClause = string.Format("{0} = {1}", custIDFld, ToSqlNumber(custID));

						IFeatureCursor custCursor = custFC.Search(custFilter, false);
						custFeature = custCursor.NextFeature();
						if (Marshal.IsComObject(custCursor)) Marshal.ReleaseComObject(custCursor);
						if (custFeature != null)
						{
							IPoint custPnt = HuffModelUtilities.GetCentroid(custFeature.Shape);
							if (custPnt != null)
							{
								// Points and LocStorage entries are added together, so the i-th
								// returned distance matches attributesStorage[i]. Customers
								// without a feature or centroid are left out of both.
								HuffModelUtilities.AddToPointCollection(ref destPnts, custPnt);
								attributesStorage.Add( new LocStorage(custID, storeID, custIdx) );
							}
						}
					}
					
					// calculate distances to the destination points
					IExternalODMatrixSolver odTravelTimeSolver = HuffModelUtilities.GetODMSolver(hmMeta.TypeOfTravelTime);
					double[] distances = (double[])odTravelTimeSolver.CalculateDistances(storePnt, destPnts);
					
					// fill local table by distances
					for (int i=0; i<attributesStorage.Count; ++i)
					{
						LocStorage prop = (LocStorage)attributesStorage[i];
						// The customer's column index puts the distance in the same column as its
						// share.
						distancesTbl[curStore][prop.NoOfCust] = distances[i];
						// fill yet another helper table
						rowBuffer.set_Value(customerFldIdx, prop.Customer);
						rowBuffer.set_Value(storeFldIdx, prop.Store);
						rowBuffer.set_Value(distFldIdx, distances[i]);
						yetAnotherTTableCursor.InsertRow(rowBuffer);
						ProgressorUtilities.TrackCancel(this.m_cancelTracker);
					}
				
					++curStore;
				}
			}
			if (Marshal.IsComObject(yetAnotherTTableCursor)) Marshal.ReleaseComObject(yetAnotherTTableCursor);
		}

		#endregion
	}
}
