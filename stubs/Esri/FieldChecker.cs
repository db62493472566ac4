// Stand-in for the desktop GIS host's field checker: makes field and table names valid for a workspace.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ESRI.ArcGIS.esriSystem;

namespace ESRI.ArcGIS.Geodatabase
{
    public enum esriFieldNameErrorType
    {
        esriNoFieldError = 0,
        esriSQLReservedWord = 1,
        esriDuplicatedFieldName = 2,
        esriInvalidCharacter = 3,
        esriInvalidFieldNameLength = 4,
    }

    public partial interface IFieldError
    {
        int FieldIndex { get; }
        esriFieldNameErrorType FieldError { get; }
    }

    public partial interface IEnumFieldError
    {
        IFieldError Next();
        void Reset();
    }

    public partial interface IFieldChecker
    {
        IWorkspace ValidateWorkspace { get; set; }
        IWorkspace InputWorkspace { get; set; }
        void Validate(IFields fields, out IEnumFieldError error, out IFields fixedFields);
        int ValidateTableName(string tableName, out string fixedName);
        void ValidateField(int index, IFields fields, out IEnumFieldError error, out IFields fixedFields);
    }

    internal partial class FieldErrors : IEnumFieldError, IFieldError
    {
        private readonly List<KeyValuePair<int, esriFieldNameErrorType>> m_errors;
        private int m_pos = -1;
        public FieldErrors(List<KeyValuePair<int, esriFieldNameErrorType>> errors) { m_errors = errors; }
        public IFieldError Next() { m_pos++; return m_pos < m_errors.Count ? this : null; }
        public void Reset() { m_pos = -1; }
        public int FieldIndex { get { return m_errors[m_pos].Key; } }
        public esriFieldNameErrorType FieldError { get { return m_errors[m_pos].Value; } }
    }

    /// <summary>
    /// Field names: letters, digits and '_' only, not starting with a digit, unique, and at most 10
    /// characters in a folder (shapefile) workspace or 64 in a geodatabase.
    /// </summary>
    public partial class FieldCheckerClass : IFieldChecker
    {
        public IWorkspace ValidateWorkspace { get; set; }
        public IWorkspace InputWorkspace { get; set; }

        private int MaxLength
        {
            get { return ValidateWorkspace == null || ValidateWorkspace.Type == esriWorkspaceType.esriFileSystemWorkspace ? 10 : 64; }
        }

        public void Validate(IFields fields, out IEnumFieldError error, out IFields fixedFields)
        {
            var errors = new List<KeyValuePair<int, esriFieldNameErrorType>>();
            var result = new FieldsClass();
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < fields.FieldCount; i++)
            {
                var f = (IFieldEdit)((IClone)fields.get_Field(i)).Clone();
                // SQL reserved words are never detected in this stub, so esriSQLReservedWord is
                // never reported. The host's field checker does flag and rename fields whose names
                // are reserved words in the target workspace.
                var name = Regex.Replace(f.Name ?? "", "[^A-Za-z0-9_]", "_");
                var kind = name != f.Name ? esriFieldNameErrorType.esriInvalidCharacter : esriFieldNameErrorType.esriNoFieldError;
                if (name.Length > 0 && char.IsDigit(name[0])) { name = "F" + name; kind = esriFieldNameErrorType.esriInvalidCharacter; }
                if (name.Length > MaxLength) { name = name.Substring(0, MaxLength); kind = esriFieldNameErrorType.esriInvalidFieldNameLength; }
                var unique = name;
                for (int n = 1; used.Contains(unique); n++)
                {
                    var suffix = "_" + n;
                    unique = (name.Length + suffix.Length > MaxLength ? name.Substring(0, MaxLength - suffix.Length) : name) + suffix;
                    kind = esriFieldNameErrorType.esriDuplicatedFieldName;
                }
                used.Add(unique);
                if (kind != esriFieldNameErrorType.esriNoFieldError) errors.Add(new KeyValuePair<int, esriFieldNameErrorType>(i, kind));
                if (f.AliasName == f.Name) f.AliasName = f.Name;
                f.Name = unique;
                result.AddField(f);
            }
            error = errors.Count == 0 ? null : new FieldErrors(errors);
            fixedFields = result;
        }

        public void ValidateField(int index, IFields fields, out IEnumFieldError error, out IFields fixedFields)
        {
            // The index is ignored here and every field is checked and returned, whereas the
            // host's ValidateField checks only the field at that index.
            Validate(fields, out error, out fixedFields);
        }

        public int ValidateTableName(string tableName, out string fixedName)
        {
            fixedName = Regex.Replace(tableName ?? "", "[^A-Za-z0-9_]", "_");
            if (fixedName.Length > 0 && char.IsDigit(fixedName[0])) fixedName = "T" + fixedName;
            return fixedName == tableName ? 0 : 1;
        }
    }
}
