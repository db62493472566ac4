using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.esriSystem;
using Microsoft.Win32;

namespace dalraRa.BAInterfaces
{
    /// <summary>A named list of fields (variables) the user keeps; category 1 holds the user's own lists.</summary>
    public partial interface IFieldList
    {
        string Name { get; }
        int CategoryNumber { get; }
        IArray Fields { get; }
    }

    /// <summary>The field lists kept in the settings.</summary>
    public partial interface IFieldListManager
    {
        /// <summary>Reads the lists again from the settings.</summary>
        void Update();
        /// <summary>Keeps a list of the user's own (category 1) under the name, replacing one of the same name.</summary>
        void AddCustomFieldList(string name, IArray fields);
        /// <summary>The lists (IFieldList items).</summary>
        IArray GetListsFields { get; }
    }

    public partial interface IFieldListManagerFactory
    {
        global::BAInterfaces.IFieldListManager GetFieldListManager { get; }
    }
}

namespace BAInterfaces
{
    public partial interface IFieldListManager : dalraRa.BAInterfaces.IFieldListManager { }
}

namespace dalraRa.Common
{
    /// <summary>
    /// The field lists in the registry: HKCU\Software\dalraRa\BusinessAnalyst\FieldLists\&lt;name&gt;
    /// with "Name", "Category" (1: the user's own) and "Fields" (the field names separated by ';').
    /// </summary>
    public partial class FieldListManager : global::BAInterfaces.IFieldListManager
    {
        public const string FieldListsKey = BARegistryUtilities.ProductKey + @"\FieldLists";
        private readonly List<FieldList> m_lists = new List<FieldList>();

        public partial class FieldList : dalraRa.BAInterfaces.IFieldList
        {
            public string Name { get; set; }
            public int CategoryNumber { get; set; }
            public IArray Fields { get; } = new ArrayClass();
        }

        public void Update()
        {
            m_lists.Clear();
            using (var key = Registry.CurrentUser.OpenSubKey(FieldListsKey))
            {
                if (key == null) return;
                foreach (string name in key.GetSubKeyNames())
                    using (var listKey = key.OpenSubKey(name))
                    {
                        var list = new FieldList { Name = (string)listKey.GetValue("Name", name), CategoryNumber = System.Convert.ToInt32(listKey.GetValue("Category", 1)) };
                        foreach (string field in ((string)listKey.GetValue("Fields", "")).Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries))
                            list.Fields.Add(field);
                        m_lists.Add(list);
                    }
            }
        }

        public void AddCustomFieldList(string name, IArray fields)
        {
            var names = new List<string>();
            for (int i = 0; i < fields.Count; i++)
                names.Add(fields.get_Element(i).ToString());
            using (var key = Registry.CurrentUser.CreateSubKey(FieldListsKey + @"\" + name))
            {
                key.SetValue("Name", name);
                key.SetValue("Category", 1);
                key.SetValue("Fields", string.Join(";", names));
            }
            Update();
        }

        public IArray GetListsFields
        {
            get
            {
                IArray lists = new ArrayClass();
                foreach (var list in m_lists)
                    lists.Add(list);
                return lists;
            }
        }
    }

    [Guid("0D82591D-579C-4be4-806A-05314F94DE8F")]
    public partial class FieldListManagerFactory : dalraRa.BAInterfaces.IFieldListManagerFactory
    {
        public global::BAInterfaces.IFieldListManager GetFieldListManager { get { return new FieldListManager(); } }
    }
}
