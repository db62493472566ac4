/*
 * Registers the store variant of the tool that sets up a layer from existing data. Passing false
 * to GPCreateByLayerBase marks it as a store tool, and the constructor only fills the inherited
 * identity fields.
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
	[Guid("AB03929A-9B91-4705-84DA-0D1D66467164")]
	[ProgId("dalraRa.CustomerStoreSetup.GPCreateStoresByLayer")]
	public class GPCreateStoresByLayer : GPCreateByLayerBase
	{
		#region constructors
		/// <summary>
		/// default constructor
		/// </summary>
		public GPCreateStoresByLayer():base(false)
		{	
			m_name					= "SetupStoreByExistingData";
			m_displayName			= RMW.GetStr("IDS_GPSETUPSTOREEXISTINGDATA", this);
            // This category groups the tool with the other store tools rather than under Customer
            // Setup.
            m_category              = "Store Setup";
			m_description			= RMW.GetStr("IDS_GPSETUPSTOREEXISTINGDATA2", this);
			m_funcFactory			= FunctionFactory.FunctionFactoryClass.Instance;  
            m_metadataFile			= "SetupStoreByExistingData_ba.xml";	
		
			m_helpContext			= 15070003;
		}
		#endregion
	}
}
