using System;
using System.Collections.Generic;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Location;
using Microsoft.Win32;

namespace dalraRa.Common
{
    public static partial class GeocodingUtilities
    {
        /// <summary>
        /// Geocodes a table into a new point feature class: the locator's match fields, the
        /// table's own fields (fieldsToCopy maps each output name to its input name) and the
        /// additional fields, all made valid for the workspace (fixedAddFields are the additional
        /// fields as created). matchFields lists the table field for each locator address field.
        /// </summary>
        public static IFeatureClass GeocodeTable(IFeatureWorkspace workspace, string fcName, ITable table, ILocator locator,
            string matchFields, ITrackCancel trackCancel, out IPropertySet fieldsToCopy, IFields addFields,
            out IFields fixedAddFields, out string customerProfilePath)
        {
            var geocoding = (IAddressGeocoding)locator;
            IFieldsEdit fields = new FieldsClass();
            var locatorFields = geocoding.MatchFields;
            for (int i = 0; i < locatorFields.FieldCount; i++) fields.AddField(locatorFields.get_Field(i));
            var inputNames = new List<string>();
            for (int i = 0; i < table.Fields.FieldCount; i++)
            {
                var f = table.Fields.get_Field(i);
                if (f.Type == esriFieldType.esriFieldTypeOID || f.Type == esriFieldType.esriFieldTypeGeometry) continue;
                fields.AddField(f);
                inputNames.Add(f.Name);
            }
            int firstAdded = fields.FieldCount;
            for (int i = 0; i < addFields.FieldCount; i++) fields.AddField(addFields.get_Field(i));

            IFieldChecker checker = new FieldCheckerClass();
            checker.ValidateWorkspace = (IWorkspace)workspace;
            IEnumFieldError errors;
            IFields fixedFields;
            checker.Validate(fields, out errors, out fixedFields);

            fieldsToCopy = new PropertySetClass();
            for (int i = 0; i < inputNames.Count; i++)
                fieldsToCopy.SetProperty(fixedFields.get_Field(locatorFields.FieldCount + i).Name, inputNames[i]);
            IFieldsEdit added = new FieldsClass();
            for (int i = firstAdded; i < fixedFields.FieldCount; i++) added.AddField(fixedFields.get_Field(i));
            fixedAddFields = added;

            var featureClass = workspace.CreateFeatureClass(fcName, fixedFields, null, null, esriFeatureType.esriFTSimple, "Shape", "");
            geocoding.MatchTable(table, matchFields, "", featureClass, "", fieldsToCopy, trackCancel);
            customerProfilePath = "";
            return featureClass;
        }

        /// <summary>Whether the address engine geocodes a batch without stopping for questions.</summary>
        public static void SetCentrusUninterruptedBatching(bool uninterrupted)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Centrus\ESRILocator"))
                key.SetValue("UninterruptedBatching", uninterrupted ? 1 : 0, RegistryValueKind.DWord);
        }
    }
}
