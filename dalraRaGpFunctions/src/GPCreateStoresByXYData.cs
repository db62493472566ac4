/*
 * Registers the store variant of the XY-data setup tool as a COM-visible geoprocessing function.
 * The constructor passes false to GPCreateByXYDataBase and then fills the inherited identity
 * fields.
 */
using System;
using System.Runtime.InteropServices;
using dalraRa.Common;


namespace dalraRa.GpFunctions
{
	/// <summary>
	/// function for creation of store or customer layers from existing layer	
	/// </summary>
	/// 
	[Guid("CB051A52-CCFB-4f88-98BC-ECF577F81D99")]
	[ProgId("dalraRa.CustomerStoreSetup.GPCreateStoresByXYData")]
	public class GPCreateStoresByXYData : GPCreateByXYDataBase
	{
		#region constructors
		/// <summary>
		/// default constructor
		/// </summary>
		public GPCreateStoresByXYData():base(false)
		{	
			
			// Clears the customer flag again after the base constructor has run, so the store
			// setting holds whatever that constructor assigned.
			m_customer				= false;
			m_name					= "SetupStoreByXYData";
			m_displayName			= RMW.GetStr("IDS_GPSETUPSTOREXYDATA", this);
            m_category              = "Store Setup";
			m_description			= RMW.GetStr("IDS_GPSETUPSTOREXYDATA2", this);
			m_funcFactory			= FunctionFactory.FunctionFactoryClass.Instance;  
            // The metadata file name is m_name with the suffix _ba.xml, as in the other tools.
            m_metadataFile			= "SetupStoreByXYData_ba.xml";

			m_helpContext			= 15070005;
		}
		#endregion
	}
}
