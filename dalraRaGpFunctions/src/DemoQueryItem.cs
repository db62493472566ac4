using System.Globalization;

using dalraRa.Common;

namespace dalraRa.GpFunctions
{
	/// <summary>
	/// DemoQueryItem defines the data that identifies a single demographic characeristic (such as income).
	/// </summary>
	public class DemoQueryItem
	{
		private string  m_fieldName   = "";
		private string  m_fieldAlias  = "";
		private string  m_categoryName = "";
		/// <summary>
		/// Positive infinity as floor and negative infinity as ceiling mean "no bound"; every
		/// reader of these values tests for exactly those two sentinels.
		/// </summary>
		private double  m_floorValue   = double.PositiveInfinity;
		private double  m_ceilingValue = double.NegativeInfinity;
		private bool    m_isUsed        = true;
		private double  m_average		= 0;
		private double  m_stdDev		= 0;

		/// <summary>
		/// Constructor
		/// </summary>
		public DemoQueryItem()
		{
		}

		#region public_properties

		/// <summary>
		/// Name of the DB Field Associated with this demo characteristic
		/// </summary>
		public string FieldName
		{
			get
			{
				return m_fieldName;
			}
			set
			{
				m_fieldName = value;
			}
		}

		/// <summary>
		/// Displayed name (string)for this demographic field.
		/// </summary>
		public string FieldAlias
		{
			get
			{
				return m_fieldAlias ;
			}
			set
			{
				m_fieldAlias = value;
			}
		}

		/// <summary>
		/// Category name of thfis demographic field
		/// </summary>
		public string CategoryName
		{
			get
			{
				return m_categoryName ; 
			}

			set
			{
				m_categoryName = value ;
			}
		}

		/// <summary>
		/// The minimum value of this Query Item. 
		/// </summary>
		public double FloorValue
		{
			get
			{
				return  m_floorValue ; 
			}
			set
			{
				m_floorValue = value ;
			}

		}
		/// <summary>
		/// The maximum (inclusive) value of this query Item.
		/// </summary>
		public double CeilingValue
		{
			get
			{
				return m_ceilingValue; 
			}
			set
			{
				m_ceilingValue = value;
			} 
		}
		
		/// <summary>
		/// During the query configuration stage, this property determines if this characteristics 
		/// is actually participated in the query.
		/// </summary>
		public bool IsUsed
		{
			get
			{
				return m_isUsed ; 
			}
			set
			{
				m_isUsed = value ;
			}
		}

		/// <summary>
		/// Average value of field
		/// </summary>
		public double Average
		{
			get
			{
				return m_average;
			}
			set
			{
				m_average = value;
			}
		}

		/// <summary>
		/// Standard deviation for field
		/// </summary>
		public double StdDev
		{
			get
			{
				return m_stdDev;
			}
			set
			{
				m_stdDev = value;
			}
		}
		#endregion public_properties

		/// <summary>
		/// Generates query message to be displayed in the report
		/// </summary>
		/// <returns>Query string</returns>
		public override string ToString()
		{
			// The normal return string will include the demographic fields alias name, as displayed in the target locator.
			string returnString = m_fieldAlias;
			bool isFloor = !double.IsPositiveInfinity(m_floorValue);
			bool isCeiling = !double.IsNegativeInfinity(m_ceilingValue);

			// Need to handle automatic localization of decimal and thousands separators.
			CultureInfo aCultureInfo = CultureInfo.CurrentUICulture;
			// A fresh culture with user overrides off gives a writable NumberFormatInfo; clearing
			// the currency symbol does not touch the shared culture.
			NumberFormatInfo aNumberFormatInfo = new CultureInfo(aCultureInfo.LCID, false).NumberFormat;
			aNumberFormatInfo.CurrencySymbol = "";

			if (isFloor && isCeiling)
			{
				// Range form uses "N" formatting, so 1234.5 shows with grouping and the culture's
				// default decimals, e.g. "1,234.50"; single bounds use "G" without grouping.
				returnString = returnString + RMW.GetStr("IDS__BETWEEN", this) + m_floorValue.ToString("N", aNumberFormatInfo) +
					RMW.GetStr("IDS__AND_", this) + m_ceilingValue.ToString("N", aNumberFormatInfo);
			}
			else
			{
				// Without both bounds at most one of these branches runs, since floor and ceiling
				// are each reported separately.
				if (isFloor)
				{
					returnString = returnString + RMW.GetStr("IDS__GREATER_THAN", this) + m_floorValue.ToString("G", aNumberFormatInfo);
				}
				if (isCeiling)
				{
					returnString = returnString + RMW.GetStr("IDS__LESS_THAN", this) + m_ceilingValue.ToString("G", aNumberFormatInfo); 
				}
			}
			return returnString;
		}
	}
}
