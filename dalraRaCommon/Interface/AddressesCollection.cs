using System;
using System.Collections;
using System.Linq;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Location;

namespace dalraRa.Common.Interface
{
    /// <summary>One value of an address, for one address field of the locator.</summary>
    public partial class AddressEntry
    {
        public string FieldName { get; set; }
        public string CurrentValue { get; set; } = "";
    }

    /// <summary>An address typed by the user, with the name of its site.</summary>
    public partial class GeocodingAddress
    {
        public ArrayList Entries { get; } = new ArrayList();
        public string SiteName { get; set; } = "";

        /// <summary>
        /// The address as the locator takes it: each address field's value, "SiteName", and
        /// "Address" (the address field of that name, else all values joined).
        /// </summary>
        public void FillPropertySet(out IPropertySet propertySet)
        {
            propertySet = new PropertySetClass();
            foreach (AddressEntry e in Entries) propertySet.SetProperty(e.FieldName, e.CurrentValue);
            propertySet.SetProperty("SiteName", SiteName);
            if (!Entries.Cast<AddressEntry>().Any(e => string.Equals(e.FieldName, "Address", StringComparison.OrdinalIgnoreCase)))
                propertySet.SetProperty("Address", string.Join(", ", Entries.Cast<AddressEntry>().Select(e => e.CurrentValue).Where(v => v != "")));
        }
    }

    /// <summary>
    /// Addresses typed for a locator. As text, addresses are separated by ';' and each is
    /// "Field=value|Field=value|..." with the locator's address field names, and SiteName for the
    /// name of the site; an address with no value for any locator field is left out.
    /// </summary>
    public partial class AddressesCollection
    {
        public ILocator Locator { get; set; }
        public ArrayList Items { get; private set; } = new ArrayList();

        public void SetAsText(string text)
        {
            Items = new ArrayList();
            var locatorFields = Locator == null ? null : ((IAddressInputs)Locator).AddressFields;
            foreach (var item in (text ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var values = item.Split('|').Where(p => p.Contains("="))
                    .ToDictionary(p => p.Substring(0, p.IndexOf('=')).Trim(), p => p.Substring(p.IndexOf('=') + 1).Trim(), StringComparer.OrdinalIgnoreCase);
                var address = new GeocodingAddress();
                string v;
                if (values.TryGetValue("SiteName", out v)) address.SiteName = v;
                if (locatorFields == null)
                {
                    foreach (var pair in values.Where(p => !string.Equals(p.Key, "SiteName", StringComparison.OrdinalIgnoreCase)))
                        address.Entries.Add(new AddressEntry { FieldName = pair.Key, CurrentValue = pair.Value });
                }
                else
                {
                    for (int i = 0; i < locatorFields.FieldCount; i++)
                    {
                        var name = locatorFields.get_Field(i).Name;
                        address.Entries.Add(new AddressEntry { FieldName = name, CurrentValue = values.TryGetValue(name, out v) ? v : "" });
                    }
                }
                if (address.Entries.Cast<AddressEntry>().Any(e => e.CurrentValue != ""))
                    Items.Add(address);
            }
        }
    }
}
