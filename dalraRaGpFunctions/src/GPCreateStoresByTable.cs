using System;
using System.Runtime.InteropServices;
using dalraRa.Common;


namespace dalraRa.GpFunctions
{
	/// <summary>
	/// function for creation of store or customer layers from existing layer	
	/// </summary>
	/// 
	[Guid("0E043871-1B40-496f-BC21-0027362463A9")]
	[ProgId("dalraRa.CustomerStoreSetup.GPCreateStoresByTable")]
	public class GPCreateStoresByTable : GPCreateByTableBase
	{
		#region constructors
		/// <summary>
		/// default constructor
		/// </summary>
		public GPCreateStoresByTable():base(false)
		{	
			// Store variant (customer flag false) of setup from a table; the metadata file follows
			// the tool name.
			m_name					= "SetupStoreByTable";
			m_displayName			= RMW.GetStr("IDS_SETUPSTORETABDATA", this);
            m_category              = "Store Setup";
			m_description			= RMW.GetStr("IDS_SETUPSTORETABDATA2", this);
			m_funcFactory			= FunctionFactory.FunctionFactoryClass.Instance;  
            m_metadataFile			= "SetupStoreByTable_ba.xml";	
		
			// Help topic id for this tool in the help file.
			m_helpContext			= 15070004;
		}
		#endregion
	}
}
