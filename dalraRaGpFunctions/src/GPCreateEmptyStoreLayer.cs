using System.Runtime.InteropServices;
using dalraRa.Common;


namespace dalraRa.GpFunctions
{
	/// <summary>
	/// function for creation of store or customer layers from existing layer	
	/// </summary>
	/// 
	[Guid("46ec2635-7b18-47b8-ae1c-8db12cca81ee")]
	[ProgId("dalraRa.CustomerStoreSetup.GPCreateEmptyStoreLayer")]
	public class GPCreateEmptyStoreLayer : GPCreateEmptyLayerBase
	{
        #region constructors
		/// <summary>
		/// default constructor
		/// </summary>
		public GPCreateEmptyStoreLayer():base(false)
		{
			// The store variant (customer flag false) adds ST_DESC and uses the StoreIDField
			// parameter.
			m_name					= "CreateEmptyStoreLayer";
			m_displayName			= RMW.GetStr("IDS_GPSTUPSTOREEMPTY", this);
            m_category              = "Store Setup";
			m_description			= RMW.GetStr("IDS_GPSTUPSTOREEMTPY2", this);
			m_funcFactory			= FunctionFactory.FunctionFactoryClass.Instance;  
			m_metadataFile			= "CreateEmptyStoreLayer_ba.xml";		
				
			// Help topic id for this tool in the help file.
			m_helpContext			= 15070001;
		}
		#endregion
	}
}
