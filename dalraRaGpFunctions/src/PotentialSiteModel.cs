/*
 * Turns a potential-site choice into a point and into text and back. PotentialSiteSelectorModel
 * pairs a selector type with one IPotentialSiteModel, and its text form is the type name, a colon,
 * then that model's own payload. Setting Type replaces the site model, so SetAsText must set Type
 * before it hands the payload to the new model. Each model splits its payload at the first colon.
 * FromAddressModel reuses the coordinate parsing for everything after its address, and Location
 * yields either a feature's shape or a WGS84 point built from stored coordinates.
 */
using System;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

using dalraRa.Common;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.esriSystem;

namespace dalraRa.GpFunctions
{
	[System.Runtime.InteropServices.ComVisible(false)]
	public class PotentialSiteSelectorModel
	{
		/// <summary>
		/// Text stores the member name, not its number, because GetAsText uses ToString and
		/// SetAsText uses Enum.Parse, so renaming a member breaks saved text.
		/// </summary>
		public enum SiteSelectorType
		{
			FromLayer=0,
			ByCoordinates,
			ByAddress
		};

		SiteSelectorType m_type;
		public SiteSelectorType Type
		{
			get{return m_type;}
			// Setting Type always replaces SiteModel with a new, empty model of that kind.
			set
			{
				m_type = value;
				switch (m_type)
				{ 
					case SiteSelectorType.FromLayer:
						this.SiteModel = new FromLayerModel();
						break;
					case SiteSelectorType.ByAddress:
						this.SiteModel = new FromAddressModel();
						break;
					case SiteSelectorType.ByCoordinates:
						this.SiteModel = new FromCoordinatesModel();
						break;
				}
			}
		}

		/// <summary>
		/// Stays null until Type or SiteModel is set; the constructor creates none, so a new
		/// selector's GetAsText returns "FromLayer:" from the default type.
		/// </summary>
		IPotentialSiteModel m_siteModel;
		public IPotentialSiteModel SiteModel
		{
			get{return m_siteModel;}
			set{m_siteModel = value;}
		}

		public string GetAsText()
		{
			string siteModelText = "";
			if (this.SiteModel != null)
				siteModelText = this.SiteModel.GetAsText();

			return this.Type.ToString() + ":" + siteModelText;
		}

		public void SetAsText(string text)
		{
			// Only the first colon splits, so the payload may hold more colons.
			int pos = text.IndexOf(":");
			if (pos != -1)
			{
				// An unknown type name or a payload that fails to parse is silently ignored.
				try 
				{
					// Type must be set first because its setter creates the model that the next
					// line fills; "ByAddress:A:1.5:2.5" gives type ByAddress and payload
					// "A:1.5:2.5".
					this.Type = (SiteSelectorType)Enum.Parse(typeof(SiteSelectorType), text.Substring(0, pos));
					this.SiteModel.SetAsText(text.Substring(pos+1));
				}
				catch
				{}
			}
		}

		public PotentialSiteSelectorModel()
		{}
		
	}

	public interface IPotentialSiteModel
	{
		IPoint Location {get; set;}		
		string GetAsText();		
		void SetAsText(string text);
	}

	[System.Runtime.InteropServices.ComVisible(false)]
	public class FromLayerModel : IPotentialSiteModel
	{
		IFeatureLayer m_potentialStoreLayer;
		public IFeatureLayer PotentialStoreLayer
		{
			get{return m_potentialStoreLayer;}
			set
			{
				m_potentialStoreLayer = value;
				// A null layer leaves the previous feature class in place.
				if (value != null)
					m_potentialStoreFC = value.FeatureClass;
			}
		}

		IFeatureClass m_potentialStoreFC;
		public IFeatureClass PotentialStoreFC
		{
			get{return m_potentialStoreFC;}
			set{m_potentialStoreFC = value;}
		}

		/// <summary>
		/// -1 means no particular feature: Location then uses the first feature of the class.
		/// </summary>
		int m_storeOID = -1;
		public int StoreOID
		{
			get{return m_storeOID;}
			set{m_storeOID = value;}
		}

		public string GetAsText()
		{
			if (this.PotentialStoreLayer == null)
				return "";

			IGPUtilities gpUtils = new GPUtilitiesClass();						

			// The layer part is the geoprocessing text of the layer, and SetAsText turns it back
			// into a layer through a feature-layer value.
			IGPValue gpValue = gpUtils.MakeGPLayerFromLayer(this.PotentialStoreLayer) as IGPValue;

			string layerName = gpValue.GetAsText();

			return layerName + ":" + this.StoreOID.ToString();
		}

		public void SetAsText(string text)
		{
			int pos = text.IndexOf(":");
			if (pos != -1)
			{
				string str = text.Substring(0, pos);
				
				IGPDataType gpFeatureLayerType = new GPFeatureLayerTypeClass();
				IGPValue gpValue = gpFeatureLayerType.CreateValue(str);
				
				this.PotentialStoreLayer = DBUtilities.GetFeatureLayer(gpValue);
				
				try
				{
					// If the OID part fails to parse, the previous StoreOID is kept.
					this.StoreOID = int.Parse(text.Substring(pos+1));
				}
				catch
				{}
			}
		}

		public IPoint Location
		{
			get
			{
				try
				{
					// A missing OID throws and a non-point shape fails the cast; both end as null.
					if ( this.PotentialStoreFC != null && this.StoreOID != -1)
					{
						return this.PotentialStoreFC.GetFeature(this.StoreOID).ShapeCopy as IPoint;
					}
					if (this.PotentialStoreFC != null && this.StoreOID == -1)
					{
						IQueryFilter queryFilter = new QueryFilterClass();
						queryFilter.SubFields = this.PotentialStoreFC.ShapeFieldName;
						IFeatureCursor cursor = this.PotentialStoreFC.Search(queryFilter, true);
						IFeature feature = cursor.NextFeature();

						// The cursor is released before ShapeCopy; an empty class leaves feature
						// null, which the catch turns into null.
						if (System.Runtime.InteropServices.Marshal.IsComObject(cursor)) System.Runtime.InteropServices.Marshal.ReleaseComObject(cursor);
						cursor = null;

						return feature.ShapeCopy as IPoint;
					}
				}
				catch
				{}

				return null;
			}
			// Assigning Location has no effect; the point comes only from the feature class and
			// StoreOID.
			set
			{
				// nothing to do here
			}
		}

	}

	[System.Runtime.InteropServices.ComVisible(false)]
	public class FromCoordinatesModel : IPotentialSiteModel
	{

		double m_latitude;
		public double Latitude
		{
			get{return m_latitude;}
			set{m_latitude = value;}
		}

		double m_longtitude;
		public double Longtitude
		{
			get{return m_longtitude;}
			set{m_longtitude = value;}
		}

		public virtual string GetAsText()
		{
			// Latitude comes first, so 45.5 and -122.6 give "45.5:-122.6"; SetAsText reads them
			// back in that order.
			return this.Latitude.ToString() + ":" + this.Longtitude.ToString();
		}

		public virtual void SetAsText(string text)
		{
			int pos = text.IndexOf(":");
			if (pos != -1)
			{
				try
				{
					// Each half parses on its own, so a bad latitude keeps the old latitude but
					// still sets the longitude.
					this.Latitude = double.Parse(text.Substring(0, pos));
				}
				catch
				{}

				try
				{
					this.Longtitude = double.Parse(text.Substring(pos+1));
				}
				catch
				{}
			}
		}

		public IPoint Location
		{
			get
			{
				// Longitude goes to X and latitude to Y, in WGS84.
				IPoint pt = new PointClass();
				pt.SpatialReference = SRUtilities.CreateWGS84SR();
				pt.X = Longtitude;
				pt.Y = Latitude;
				return pt;
			}
			set
			{
				// Copies the value, projects the copy to WGS84, and keeps only its coordinates.
				IClone cloneValue = value as IClone;
				IPoint newPoint = (IPoint)cloneValue.Clone();
				newPoint.Project(SRUtilities.CreateWGS84SR());
				this.Longtitude = newPoint.X;
				this.Latitude = newPoint.Y;
			}
		}
	}

	public class FromAddressModel : FromCoordinatesModel
	{
		string m_addressString;
		public string AddressString
		{
			get{return m_addressString;}
			set{m_addressString = value;}
		}
		public override string GetAsText()
		{
			return this.AddressString + ":" + base.GetAsText();
		}

		public override void SetAsText(string text)
		{
			int pos = text.IndexOf(":");
			if (pos != -1)
			{
				// The address is everything before the first colon: "A:1.5:2.5" gives address A,
				// latitude 1.5 and longitude 2.5. Text with no colon changes nothing.
				this.AddressString = text.Substring(0, pos);
				base.SetAsText(text.Substring(pos+1));
			}
		}

	}
}
