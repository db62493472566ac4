/*
 * Sortable records for customer counting: a customer's ID, volume and feature OID, and an ID
 * paired with a segment code. Both order by ID, then the second value, so sorted lists of each
 * merge in one pass.
 */
namespace dalraRa.GpFunctions
{
	using System;

	struct CustomerInfo : IComparable<CustomerInfo>
	{
		public string IdFieldValue;
		public double fVolumeInfo;
		public int GeocodedFeatureOID;

		public int CompareTo(CustomerInfo other)
		{
			int c = IdFieldValue.CompareTo(other.IdFieldValue);
			return c == 0 ? fVolumeInfo.CompareTo(other.fVolumeInfo) : c;
		}
	}

	struct Id2DomCode : IComparable<Id2DomCode>
	{
		public string IdFieldValue;
		public string nDomCode;

		public int CompareTo(Id2DomCode other)
		{
			var fc = IdFieldValue.CompareTo(other.IdFieldValue);
			return fc == 0 ? nDomCode.CompareTo(other.nDomCode) : fc;
		}
	}
}
