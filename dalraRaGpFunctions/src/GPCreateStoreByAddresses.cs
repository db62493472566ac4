/*
 * Registers the store variant of the address-based setup tool as a COM-visible geoprocessing
 * function. The constructor passes false to the base and fills the inherited name, category,
 * resource texts, metadata file and help context.
 */
using System.Runtime.InteropServices;
using dalraRa.Common;


namespace dalraRa.GpFunctions
{
	/// <summary>
	/// class to setup store layer from geocoded addresses
	/// </summary>
	/// 
	[ProgId("dalraRa.CustomerStoreSetup.GPCreateStoreByAddresses")]
	[Guid("e6a01895-50f7-436c-96e0-5b2f024fa263")]
	public class GPCreateStoreByAddresses : GPCreateByAddressBase
	{
		#region constructors
		/// <summary>
		/// default constructor
		/// </summary>
		public GPCreateStoreByAddresses():base(false)
		{
			m_name					= "CreateStoreWithAddressData";
			m_displayName			= RMW.GetStr("IDS_GPSTUPSTOREADDRESS", this);
            m_category              = "Store Setup";
			m_description			= RMW.GetStr("IDS_GPSTUPSTOREADDRESS2", this);
			m_funcFactory			= FunctionFactory.FunctionFactoryClass.Instance;  
			m_metadataFile			= "CreateStoreWithAddressData_ba.xml";	
				
			// Help context ids for the store setup tools here run from 15070001 to 15070005, one
			// per tool.
			m_helpContext			= 15070002;
		}
		#endregion
	}
}
