/*
 * Registers the customer variant of the empty point layer tool as a COM-visible geoprocessing
 * function. Passing true to the base sets the customer flag, so the base asks for a link field
 * instead of a store ID and adds no store description field.
 */
using System.Runtime.InteropServices;
using dalraRa.Common;


namespace dalraRa.GpFunctions
{
	/// <summary>
	/// function for creation of store or customer layers from existing layer	
	/// </summary>
	/// 
	[Guid("ae44caef-1676-4a88-a74e-e45b58c2f0b8")]
	[ProgId("dalraRa.CustomerStoreSetup.GPCreateEmptyCustomerLayer")]
	public class GPCreateEmptyCustomerLayer : GPCreateEmptyLayerBase
	{
        #region constructors
		/// <summary>
		/// default constructor
		/// </summary>
		public GPCreateEmptyCustomerLayer():base(true)
		{
			Common.Logger.Trace("Create function", "dalraRa.CustomerStoreSetup", System.Diagnostics.TraceLevel.Verbose);
			m_name					= "CreateEmptyCustomerLayer";
			// Display name and description are resource strings looked up by key, not literal
			// text.
			m_displayName			= RMW.GetStr("IDS_GPSETUPCUSTEMPTY", this);
            m_category              = "Customer Setup";
			m_description			= RMW.GetStr("IDS_GPSETUPCUSTEMPTY2", this);
			m_funcFactory			= FunctionFactory.FunctionFactoryClass.Instance;  
			m_metadataFile			= "CreateEmptyCustomerLayer_ba.xml";
			m_helpContext			= 15020010;
		}
		#endregion
	}
}
