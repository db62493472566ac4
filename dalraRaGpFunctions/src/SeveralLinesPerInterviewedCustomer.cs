/*
 * Reads a patronage table with one row per customer, store and visit count, so one customer can
 * span several rows, and turns the counts into each customer's share of visits per store. The
 * three field names are set through properties that notify listeners on change and are saved as a
 * quoted, semicolon-separated string. Counts are first summed per store and customer and per
 * customer, and then each store entry is divided by that customer's total.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Runtime.InteropServices;

using ESRI.ArcGIS.Geodatabase;

using dalraRa.Common;

namespace dalraRa.GpFunctions
{
	/// <summary>
	/// Summary description for SeveralLinesPerInterviewedCustomer.
	/// </summary>
	[ComVisible(false)]
	public class SeveralLinesPerInterviewedCustomer : SurveyDataModel
	{
		#region Class member data Properties

		public string StoreIDField
		{
			get { return m_storeIDField; }
			set
			{
				bool storeChanged = m_storeIDField != value;
				m_storeIDField = value;
				if (storeChanged)
					InvokeModelChanged();
			}
		}
		private string m_storeIDField;

		public string StoreVisitCountField
		{
			get { return m_storeVisitCountField; }
			set
			{
				bool visitCountChanged = m_storeVisitCountField != value;
				m_storeVisitCountField = value;
				if (visitCountChanged)
					InvokeModelChanged();
			}
		}
		private string m_storeVisitCountField;

		#endregion
		
		public override SurveyFormat Format{ get {	return SurveyFormat.SeveralLinesPerCustomer; } }

		#region public method for serialization

		public override string GetAsText()
		{
			// Uses the same three-part layout that SetAsText parses back by position: customer
			// field, store field, count field.
			return "\"" + CustID + ";" + StoreIDField + ";" + StoreVisitCountField + "\"";
		}
		public override void SetAsText(string str)
		{
			if (str == null)
				return;

			str = str.Remove(0, 1); // remove first double quote
			str = str.Remove(str.Length-1, 1); // remove last double quote
			string[] parts = str.Split(new char[]{';'});
			if (parts == null)
				return;
			if (parts.Length > 0)
				CustID = parts[0];
			if (parts.Length > 1)
				StoreIDField = parts[1];
			if (parts.Length > 2)
				StoreVisitCountField = parts[2];
		}
		#endregion

		#region FillIntermediateData

		protected override void FillAuxilaryData(ICursor rowsCursor, 
			Dictionary<string, Dictionary<string, double>> store2custsMap,
			ArrayList totalListOfCustomers)
		{
			// old patronage filling approach
			// Each row has the following format:
			//<CustomerID>	<StoreID>	<% */(adjusted) visits in wrt to all number of customer interviews
			int customerIdx = rowsCursor.FindField(CustID);
			int storeIdx = rowsCursor.FindField(StoreIDField);
			int countIdx = rowsCursor.FindField(StoreVisitCountField);
			Dictionary<string, int> allSumPerCustomer = new Dictionary<string, int>(10);
			IRow row;
			while ((row = rowsCursor.NextRow()) != null)
			{
				string custID = row.get_Value(customerIdx).ToString();
				string storeID = row.get_Value(storeIdx).ToString();
				// The count is read as text and parsed as an integer, so a value such as "2.5" or
				// an empty cell counts as 0 visits.
				string noOfVisits = row.get_Value(countIdx).ToString();

				Dictionary<string, double> cust2BasketMap = null;
				if (!store2custsMap.TryGetValue(storeID, out cust2BasketMap))
				{
					cust2BasketMap = new Dictionary<string, double>(10);
					store2custsMap[storeID] = cust2BasketMap;
				}

				int visits = 0;
				try
				{ visits = Convert.ToInt32(noOfVisits); }
				catch {}

				// now we should send world (being cumulative sum) to the cust2BasketMap
				if (!allSumPerCustomer.ContainsKey(custID))
					allSumPerCustomer[custID] = visits;
				else
				{
					try { allSumPerCustomer[custID] = allSumPerCustomer[custID] + visits; }
					catch {}
				}

				double res = -1;
				// A row that repeats a store and customer adds to the stored count instead of
				// replacing it.
				if (!cust2BasketMap.TryGetValue(custID, out res))
					cust2BasketMap[custID] = visits;
				else
				{
					try { cust2BasketMap[custID] = cust2BasketMap[custID] + visits; }
					catch {}
				}

				if (!totalListOfCustomers.Contains(custID))
					totalListOfCustomers.Add(custID);

				ProgressorUtilities.TrackCancel(this.m_cancelTracker);
			}

			// now building proper percentage
			foreach (string storeID in store2custsMap.Keys)
			{
				Dictionary<string, double> storeStat = store2custsMap[storeID];
				// The keys are copied so values can be replaced during the loop. For example, rows
				// (C, A, 2), (C, B, 1) and (C, A, 1) give A 3 and B 1 out of a total of 4, so A
				// becomes 0.75 and B becomes 0.25.
				List<string> keys = new List<string>(storeStat.Keys);
				foreach (string key in keys)
				{
					try
					{
						// A customer whose visits total 0 gets a share of 0, since dividing 0 by 0
						// gives NaN rather than an exception that the catch would handle.
						storeStat[key] = allSumPerCustomer[key] == 0 ? 0 : storeStat[key] / allSumPerCustomer[key];
					}
					catch
					{
						storeStat[key] = 0;
					}
					ProgressorUtilities.CheckCancel(this.m_cancelTracker);
				}
			}
		}
		#endregion
	}
}
