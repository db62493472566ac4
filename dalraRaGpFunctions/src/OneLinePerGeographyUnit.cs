/*
 * Turns a patronage table in which each row already gives one customer's share of visits to one
 * store into the store-to-customer map that the base class calibrates from. The customer, store
 * and share field names are set through properties that raise the model-changed notification only
 * when the value differs. Together they are saved and restored as one quoted, semicolon-separated
 * string.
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
	/// Summary description for OneLinePerGeographyUnit.
	/// </summary>
	[ComVisible(false)]
	public class OneLinePerGeographyUnit : SurveyDataModel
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

		public string StoreVisitPercentageField
		{
			get { return m_storeVisitPercentageField; }
			set
			{
				bool storePercentageChanged = m_storeVisitPercentageField != value;
				m_storeVisitPercentageField = value;
				if (storePercentageChanged)
					InvokeModelChanged();
			}
		}
		private string m_storeVisitPercentageField;

		#endregion
		
		public override SurveyFormat Format{ get {	return SurveyFormat.OneLinePerGeographyUnit; } }
		#region public method for serialization

		public override string GetAsText()
		{
			// The layout is the customer, store and share field names in that order. SetAsText
			// reads them back by position, so both methods must keep the same order.
			return "\"" + CustID + ";" + StoreIDField + ";" + StoreVisitPercentageField + "\"";
		}
		public override void SetAsText(string str)
		{
			if (str == null)
				return;

			// Missing trailing parts leave their properties unchanged. For example, "\"C;S\"" sets
			// only CustID and StoreIDField.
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
				StoreVisitPercentageField = parts[2];
		}
		#endregion

		#region FillIntermediateData

		protected override void FillAuxilaryData(ICursor rowsCursor, 
			Dictionary<string, Dictionary<string, double>> store2custsMap,
			ArrayList totalListOfCustomers)
		{
			int customerIdx = rowsCursor.FindField(CustID);
			int storeIdx = rowsCursor.FindField(StoreIDField);
			int percentIdx = rowsCursor.FindField(StoreVisitPercentageField);

			IRow row;
			while ((row = rowsCursor.NextRow()) != null)
			{
				string custID = row.get_Value(customerIdx).ToString();
				string storeID = row.get_Value(storeIdx).ToString();
				// The share is stored as read, with no division by a total. A later row for the
				// same store and customer overwrites the earlier one.
				double percentVisits = Convert.ToDouble(row.get_Value(percentIdx));

				Dictionary<string, double> cust2BasketMap = null;
				if (!store2custsMap.TryGetValue(storeID, out cust2BasketMap))
				{
					cust2BasketMap = new Dictionary<string, double>(10);
					store2custsMap[storeID] = cust2BasketMap;
				}

				cust2BasketMap[custID] = percentVisits;

				// The list keeps first-seen order and no duplicates, and FillOutputData uses each
				// customer's position in it as the column index.
				if (!totalListOfCustomers.Contains(custID))
					totalListOfCustomers.Add(custID);
				
				ProgressorUtilities.TrackCancel(this.m_cancelTracker);
			}
		}
		#endregion
	}
}
