// Stand-in for the desktop GIS host's geoprocessing utilities: values to data and back, by catalog path.
using System;
using System.IO;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;

namespace ESRI.ArcGIS.Geoprocessing
{
    public partial interface IGPUtilities
    {
        IGPValue UnpackGPValue(object paramOrValue);
        void PackGPValue(IGPValue value, IGPParameter param);
        IFeatureLayer DecodeFeatureLayer(IGPValue value);
        void DecodeFeatureLayer(IGPValue value, out IFeatureClass featureClass, out IQueryFilter queryFilter);
        IFeatureClass DecodeFeatureClass(IGPValue value);
        IDETable DecodeDETable(IGPValue value);
        ITable DecodeTable(IGPValue value);
        ILayer DecodeLayer(IGPValue value);
        void DecodeTableView(IGPValue value, out ITable table, out IQueryFilter queryFilter);
        IFeatureClass OpenFeatureClassFromString(string catalogPath);
        ITable OpenTableFromString(string catalogPath);
        IDataElement MakeDataElement(string catalogPath, IWorkspace workspace, IName name);
        IGPValue MakeGPValueFromObject(object obj);
        ILayer FindMapLayer(string name);
        bool ValidateExists(IGPValue value, bool checkDerived);
        bool IsDerived(IGPValue value);
        bool IsDerived(IGPParameter parameter);
        bool Exists(IGPValue value);
        void Delete(IGPValue value);
        void ReleaseInternals();
        IGPMessages InternalValidate(IArray paramValues, bool updateValues, IGPEnvironmentManager envMgr);
    }

    public partial interface IGPUtilities2 : IGPUtilities { }
    public partial interface IGPUtilities3 : IGPUtilities2 { }

    public partial class GPUtilitiesClass : IGPUtilities3
    {
        public IGPValue UnpackGPValue(object paramOrValue)
        {
            if (paramOrValue is IGPParameter p) return p.Value;
            if (paramOrValue is IGPParameterEdit pe) return pe.Value;
            return paramOrValue as IGPValue;
        }

        public void PackGPValue(IGPValue value, IGPParameter param) { ((IGPParameterEdit)param).Value = value; }

        private static string PathOf(IGPValue value) { return value == null ? "" : value.GetAsText().Trim(); }

        /// <summary>The layer a value names: a layer object, a .lyr file or a feature class path; null for no value.</summary>
        public ILayer DecodeLayer(IGPValue value)
        {
            if (value is GPFeatureLayerClass gl && gl.Layer != null) return gl.Layer;
            var path = PathOf(value);
            if (path == "") return null;
            if (path.EndsWith(".lyr", StringComparison.OrdinalIgnoreCase))
            {
                if (!File.Exists(path.Replace('\\', '/'))) throw new System.Runtime.InteropServices.COMException("Layer file not found: " + path);
                var lf = new LayerFileClass();
                lf.Open(path);
                return lf.Layer;
            }
            var fc = DataStore.OpenPath(path);
            if (fc == null || fc.ShapeFieldName == null) throw new System.Runtime.InteropServices.COMException("Cannot open feature class: " + path);
            var layer = new FeatureLayerClass { FeatureClass = fc };
            if (value is GPFeatureLayerClass g2 && !string.IsNullOrEmpty(g2.WhereClause)) layer.DefinitionExpression = g2.WhereClause;
            return layer;
        }

        public IFeatureLayer DecodeFeatureLayer(IGPValue value) { return DecodeLayer(value) as IFeatureLayer; }

        public void DecodeFeatureLayer(IGPValue value, out IFeatureClass featureClass, out IQueryFilter queryFilter)
        {
            var layer = DecodeFeatureLayer(value);
            featureClass = layer.FeatureClass;
            var def = ((IFeatureLayerDefinition)layer).DefinitionExpression;
            queryFilter = string.IsNullOrEmpty(def) ? null : new QueryFilterClass { WhereClause = def };
        }

        public IFeatureClass DecodeFeatureClass(IGPValue value)
        {
            var path = PathOf(value);
            if (path.EndsWith(".lyr", StringComparison.OrdinalIgnoreCase) || value is GPFeatureLayerClass) return DecodeFeatureLayer(value).FeatureClass;
            return OpenFeatureClassFromString(path);
        }

        /// <summary>The data element describing the table a value names (its path, fields and shape).</summary>
        public IDETable DecodeDETable(IGPValue value)
        {
            if (value == null || value.IsEmpty()) return null;
            var table = DecodeTable(value);
            var t = (GdbTable)table;
            IDETable de = t.ShapeFieldName == null ? new DETableClass() : new DEFeatureClassClass
            {
                ShapeType = t.ShapeType, ShapeFieldName = t.ShapeFieldName, SpatialReference = t.SpatialReference, Extent = t.Extent,
            };
            de.CatalogPath = t.Path;
            de.Fields = (IFields)((IClone)t.Fields).Clone();
            de.OIDFieldName = t.OIDFieldName;
            de.HasOID = t.HasOID;
            return de;
        }

        /// <summary>The table a value names: a layer's feature class, or the table at its path.</summary>
        public ITable DecodeTable(IGPValue value)
        {
            var path = PathOf(value);
            if (value is GPFeatureLayerClass gl && gl.Layer is IFeatureLayer l) return (ITable)l.FeatureClass;
            if (path.EndsWith(".lyr", StringComparison.OrdinalIgnoreCase)) return (ITable)DecodeFeatureLayer(value).FeatureClass;
            return OpenTableFromString(path);
        }

        public void DecodeTableView(IGPValue value, out ITable table, out IQueryFilter queryFilter)
        {
            table = DecodeTable(value);
            var where = value is GPTableViewClass tv ? tv.WhereClause : null;
            queryFilter = string.IsNullOrEmpty(where) ? null : new QueryFilterClass { WhereClause = where };
        }

        public IFeatureClass OpenFeatureClassFromString(string catalogPath)
        {
            var t = DataStore.OpenPath(catalogPath);
            if (t == null || t.ShapeFieldName == null) throw new System.Runtime.InteropServices.COMException("Cannot open feature class: " + catalogPath);
            return t;
        }

        public ITable OpenTableFromString(string catalogPath)
        {
            var t = DataStore.OpenPath(catalogPath);
            if (t == null) throw new System.Runtime.InteropServices.COMException("Cannot open table: " + catalogPath);
            return t;
        }

        public IDataElement MakeDataElement(string catalogPath, IWorkspace workspace, IName name)
        {
            var t = DataStore.OpenPath(catalogPath);
            IDataElement de = t != null && t.ShapeFieldName == null ? new DETableClass() : new DEFeatureClassClass();
            de.CatalogPath = catalogPath;
            return de;
        }

        public IGPValue MakeGPValueFromObject(object obj)
        {
            if (obj is ILayer layer) return new GPFeatureLayerClass { Layer = layer, CatalogPath = layer is FeatureLayerClass fl && fl.FeatureClass is GdbTable t ? t.Path : layer.Name };
            if (obj is GdbTable table) return table.ShapeFieldName == null ? (IGPValue)new DETableClass { CatalogPath = table.Path } : new DEFeatureClassClass { CatalogPath = table.Path };
            return obj as IGPValue;
        }

        /// <summary>The map of the host running the tools; null when it has none.</summary>
        public static IMap Map { get; set; }

        /// <summary>The layer of that name in the host's map; null when there is no map or no such layer.</summary>
        public ILayer FindMapLayer(string name)
        {
            for (int i = 0; Map != null && i < Map.LayerCount; i++)
                if (Map.get_Layer(i).Name == name) return Map.get_Layer(i);
            return null;
        }

        /// <summary>
        /// checkDerived is ignored in this stub, and so is whether the value is derived; only
        /// existence is tested, by the same rules as Exists.
        /// </summary>
        public bool ValidateExists(IGPValue value, bool checkDerived) { return Exists(value); }
        /// <summary>
        /// Always false in this stub, so no value counts as derived; the host's utilities report
        /// whether the value is derived data.
        /// </summary>
        public bool IsDerived(IGPValue value) { return false; }
        public bool IsDerived(IGPParameter parameter) { return parameter != null && parameter.ParameterType == esriGPParameterType.esriGPParameterTypeDerived; }

        public bool Exists(IGPValue value)
        {
            if (value is GPFeatureLayerClass gl && gl.Layer != null) return true;
            var path = PathOf(value);
            if (path == "") return false;
            var unix = path.Replace('\\', '/');
            return File.Exists(unix) || Directory.Exists(unix) || DataStore.OpenPath(path) != null;
        }

        public void Delete(IGPValue value)
        {
            var t = DataStore.OpenPath(PathOf(value));
            if (t != null) t.Delete();
        }

        /// <summary>
        /// Does nothing in this stub; the host's utilities release the internal objects they hold
        /// here.
        /// </summary>
        public void ReleaseInternals() { }

        /// <summary>
        /// The host's own checks, one message per parameter: a required value is there, each value
        /// fits its data type and domain, and input data exists.
        /// </summary>
        public IGPMessages InternalValidate(IArray paramValues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            var messages = new GPMessagesClass();
            for (int i = 0; i < paramValues.Count; i++)
            {
                var p = (IGPParameter)paramValues.get_Element(i);
                var m = Check(p);
                messages.Add(m.IsError() ? m : CheckField(p, paramValues) ?? m);
            }
            return messages;
        }

        /// <summary>A field parameter names a field of the table it depends on, of a type its domain accepts.</summary>
        private IGPMessage CheckField(IGPParameter p, IArray paramValues)
        {
            var fields = p.Value as IGPMultiValue;
            var keys = fields == null ? null : p.Domain as GPFieldDomainClass;
            if (!(p.Value is IField) && (keys == null || keys.KeyFieldCount == 0) || p.Dependencies == null || p.Dependencies.Count == 0) return null;
            var name = p.Value.GetAsText();
            if (name.Length == 0 || name.StartsWith("<")) return null;
            ITable table = null;
            for (int i = 0; i < paramValues.Count; i++)
            {
                var dep = (IGPParameter)paramValues.get_Element(i);
                if (dep.Name != p.Dependencies.get_Element(0) as string || dep.Value == null || dep.Value.IsEmpty()) continue;
                try { table = DecodeTable(dep.Value); }
                catch (System.Runtime.InteropServices.COMException) { }
            }
            // Fields chosen from a list: each is a field of the table or one of the domain's key fields.
            for (int i = 0; keys != null && i < fields.Count; i++)
                if (!keys.Offers(fields.get_Value(i).GetAsText(), table))
                    return new GPMessageClass { Type = esriGPMessageType.esriGPMessageTypeError, ErrorCode = 728, Description = "Field " + fields.get_Value(i).GetAsText() + " does not exist within table" };
            if (table == null || fields != null) return null;
            int index = table.FindField(name);
            if (index < 0) return new GPMessageClass { Type = esriGPMessageType.esriGPMessageTypeError, ErrorCode = 728, Description = "Field " + name + " does not exist within table" };
            var domain = p.Domain as IGPFieldDomain;
            var member = domain == null ? null : domain.MemberOf((IGPValue)table.Fields.get_Field(index));
            return member != null && member.IsError() ? member : null;
        }

        private IGPMessage Check(IGPParameter p)
        {
            var ok = new GPMessageClass();
            if (!p.Enabled || p.ParameterType == esriGPParameterType.esriGPParameterTypeDerived) return ok;
            var value = p.Value;
            if (value == null || value.IsEmpty())
            {
                if (p.ParameterType == esriGPParameterType.esriGPParameterTypeRequired)
                    return new GPMessageClass { Type = esriGPMessageType.esriGPMessageTypeError, ErrorCode = 735, Description = "Value is required" };
                return ok;
            }
            var typeMsg = p.DataType == null ? null : p.DataType.ValidateValue(value, p.Domain is IGPFieldDomain ? null : p.Domain);
            if (typeMsg != null && typeMsg.IsError()) return typeMsg;
            if (p.Direction == esriGPParameterDirection.esriGPParameterDirectionInput && (value is IDataElement || value is IGPLayer) && !Exists(value))
                return new GPMessageClass { Type = esriGPMessageType.esriGPMessageTypeError, ErrorCode = 732, Description = "Dataset " + value.GetAsText() + " does not exist or is not supported" };
            return ok;
        }
    }
}
