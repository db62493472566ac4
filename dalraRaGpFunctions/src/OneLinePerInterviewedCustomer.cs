/*
 * Reads a patronage table with one row per interviewed customer and one visit-count column per
 * store, and converts the counts into each customer's share of visits per store. The stores are
 * (store ID, field name) pairs kept in an ArrayList, and every method that edits them raises the
 * model-changed notification. The object enumerates its own pairs through one shared cursor.
 * GetAsText and FillAuxilaryData therefore call Reset before each pass, and an enumeration of the
 * same instance cannot be nested inside another. Pairs are saved as "id:field" entries after the
 * customer field name.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Collections;
using System.Runtime.InteropServices;

using ESRI.ArcGIS.Geodatabase;

using dalraRa.Common;

namespace dalraRa.GpFunctions
{
	/// <summary>
	/// Summary description for OneLinePerInterviewedCustomer.
	/// </summary>
	[ComVisible(false)]
	public class OneLinePerInterviewedCustomer : SurveyDataModel, IEnumerator, IEnumerable
	{
		#region nested types

		/// <summary>
		/// Links a store ID, which becomes the key in the store map, to the name of the column
		/// holding that store's visit counts. The fields are mutable so SetValues can edit a pair
		/// in place.
		/// </summary>
		public class Pair
		{
			public string m_id;
			public string m_fieldName;
			public Pair(string id, string fldName)
			{
				m_id = id;
				m_fieldName = fldName;
			}
		}
		#endregion

		#region Class methods

		public void Add(string id, string fldName)
		{
			m_pairs.Add(new Pair(id, fldName));
			InvokeModelChanged();
		}
		/// <summary>
		/// Updates the first pair whose store ID matches, otherwise appends a new pair. Either way
		/// exactly one change notification is raised.
		/// </summary>
		public void SetValues(string id, string fldName)
		{
			bool res = false;
			foreach (Pair entry in m_pairs)
				if (entry.m_id == id)
				{
					entry.m_fieldName = fldName;
					res = true;
					InvokeModelChanged();
					return;
				}
			if (!res)
				Add(id, fldName);
		}
		public int Count
		{
			get
			{
				return m_pairs.Count;
			}
		}

		#endregion

		#region Class member data Properties

		private ArrayList m_pairs = new ArrayList();
		#endregion

		#region Class member data Properties

		/// <summary>
		/// A value of -1 means the cursor is before the first pair, so MoveNext must be called
		/// before Current is read.
		/// </summary>
		private int m_curIndex = -1;
		#endregion

		#region Clear
		public void Clear()
		{
			m_pairs.Clear();
			InvokeModelChanged();
		}
		#endregion

		public override SurveyFormat Format{ get {	return SurveyFormat.OneLinePerCustomer; } }

		#region public method for serialization

		#region RemoveAt

		public void RemoveAt(int idx)
		{
			m_pairs.RemoveAt(idx);
			InvokeModelChanged();
		}
		#endregion

		public override string GetAsText()
		{
			StringBuilder sb = new StringBuilder();

			IEnumerator enumer = GetEnumerator();
			enumer.Reset();
			while (enumer.MoveNext())
			{
				if (sb.Length > 0)
					sb.Append(";");
				sb.Append(((OneLinePerInterviewedCustomer.Pair)enumer.Current).m_id)
					.Append(":")
					.Append(((OneLinePerInterviewedCustomer.Pair)enumer.Current).m_fieldName);
			}
			return "\"" + CustID + ";" + sb.ToString() + "\"";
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
			Clear();
			for (int i=1; i<parts.Length; ++i)
			{
				string fn_storeID = parts[i];
				if (fn_storeID != string.Empty)
				{
					string[] pair = fn_storeID.Split(new char[]{':'});
					// Entries that do not split into exactly two non-empty parts are dropped. For
					// example, "A:F1" is kept, while "B:" and "A:F1:x" are skipped.
					if (pair.Length == 2 && pair[0] != null && pair[0]!="" && pair[1] != null && pair[1]!="")
						Add(pair[0], pair[1]);
				}
			}
		}
		#endregion

		#region FillIntermediateData

		protected override void FillAuxilaryData(ICursor rowsCursor, 
			Dictionary<string, Dictionary<string, double>> store2custsMap,
			ArrayList totalListOfCustomers)
		{
			// new patronage filling approach
			int customerIdx = rowsCursor.FindField(CustID);
			// Field indexes are looked up once, in pair order. The row loop walks the pairs in the
			// same order, so ii stays in step with the enumerator.
			int[] storesFldIdxs = new int[this.Count];
			int ii = 0;
			IEnumerator enumer = GetEnumerator();
			enumer.Reset();
			while (enumer.MoveNext())
			{
				storesFldIdxs[ii++] = rowsCursor.FindField(((Pair)enumer.Current).m_fieldName);
			}
			
			Dictionary<string, int> allSumPerCustomer = new Dictionary<string, int>(10);
			IRow row;
			while ((row = rowsCursor.NextRow()) != null)
			{
				string custID = row.get_Value(customerIdx).ToString();
				ii = 0;
				enumer.Reset();
				while (enumer.MoveNext())
				{
					Pair entry = (OneLinePerInterviewedCustomer.Pair)enumer.Current;
					Dictionary<string, double> cust2BasketMap = null;
					if (!store2custsMap.TryGetValue(entry.m_id, out cust2BasketMap))
					{
						cust2BasketMap = new Dictionary<string, double>(10);
						store2custsMap[entry.m_id] = cust2BasketMap;
					}
					// A cell value that Convert.ToInt32 rejects counts as 0 visits.
					int visits = 0;

					try
					{ visits = Convert.ToInt32(row.get_Value(storesFldIdxs[ii])); }
					catch {}

					// now we should send world (being cumulative sum) to the cust2BasketMap
					if (!allSumPerCustomer.ContainsKey(custID))
						allSumPerCustomer[custID] = visits;
					else
					{
						try { allSumPerCustomer[custID] = allSumPerCustomer[custID] + visits; }
						catch {}
					}

					// Every customer gets an entry under every configured store, even with 0
					// visits, and repeated rows for one customer add up.
					if (!cust2BasketMap.ContainsKey(custID))
						cust2BasketMap[custID] = visits;
					else
						try { cust2BasketMap[custID] = cust2BasketMap[custID] + visits; }
						catch {}

					if (!totalListOfCustomers.Contains(custID))
						totalListOfCustomers.Add(custID);
					++ii;
				}
				ProgressorUtilities.TrackCancel(m_cancelTracker);
			}
			
			// now building proper percentage
			foreach (string storeID in store2custsMap.Keys)
			{
				Dictionary<string, double> storeStat = store2custsMap[storeID];
				// Keys are copied first because assigning through the indexer while enumerating
				// Keys would invalidate that enumeration. For example, 3 visits to A and 1 to B
				// give a total of 4, so A becomes 0.75 and B becomes 0.25.
				List<string> keys = new List<string>(storeStat.Keys);
				foreach (string key in keys)
				{
					try
					{
						// A total of 0 is set to 0 directly, because a 0/0 division on doubles
						// does not throw.
						storeStat[key] = allSumPerCustomer[key] == 0 ? 0 : storeStat[key] / allSumPerCustomer[key];
					}
					catch
					{
						storeStat[key] = 0;
					}
					ProgressorUtilities.CheckCancel(m_cancelTracker);
				}
			}
		}
		#endregion

		#region IEnumerator Members

		public void Reset()
		{
			m_curIndex = -1;
		}
		public object Current
		{
			get {return m_pairs[m_curIndex]; }
		}
		public bool MoveNext()
		{
			++m_curIndex;
			if (m_curIndex >= m_pairs.Count)
				return false;
			return true;
		}

		#endregion

		#region IEnumerable Members

		public IEnumerator GetEnumerator()
		{
			return this;
		}

		#endregion
	}
}
