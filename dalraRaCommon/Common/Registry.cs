/*
 * Reads the product's settings from the registry and builds the current data set from them. The
 * "Default Dataset ID" global property picks the data set, whose properties are then read under
 * its own key. A missing key or value gives null rather than an exception; only
 * CheckDatasetProperty turns a missing value into an error.
 */
using System;
using Microsoft.Win32;
using BACommonInterfacesLib;

namespace dalraRa.Common
{
    public enum RegistryRoots
    {
        LocalMachine,
        CurrentUser,
        /// <summary>
        /// These aliases share their values with LocalMachine and CurrentUser, so either spelling
        /// selects the same hive.
        /// </summary>
        HKEY_LOCAL_MACHINE = LocalMachine,
        HKEY_CURRENT_USER = CurrentUser,
    }

    /// <summary>
    /// The product's settings in the registry: global properties under
    /// HKCU\Software\dalraRa\BusinessAnalyst\Properties and the properties of each data set under
    /// HKCU\Software\dalraRa\BusinessAnalyst\Datasets\&lt;ID&gt;.
    /// </summary>
    public static partial class BARegistryUtilities
    {
        public const string ProductKey = @"Software\dalraRa\BusinessAnalyst";
        private const string PropertiesKey = ProductKey + @"\Properties";
        private const string DatasetsKey = ProductKey + @"\Datasets";

        private static RegistryKey Root(RegistryRoots root)
        {
            // Any value other than LocalMachine, including the CurrentUser alias, maps to the
            // current user's hive.
            return root == RegistryRoots.LocalMachine ? Registry.LocalMachine : Registry.CurrentUser;
        }

        public static object GetValue(RegistryRoots root, string key, string name)
        {
            // A missing key and a missing value both give null. The opened key is disposed after
            // the single read.
            using (var k = Root(root).OpenSubKey(key))
                return k == null ? null : k.GetValue(name);
        }

        public static object GetGlobalProperty(string name)
        {
            return GetValue(RegistryRoots.CurrentUser, PropertiesKey, name);
        }

        public static object GetDatasetProperty(string name)
        {
            var id = DatasetUtilities.CurrentDatasetID;
            // With no current data set nothing is read. For example, id "A1" reads from
            // Software\dalraRa\BusinessAnalyst\Datasets\A1.
            return id == null ? null : GetValue(RegistryRoots.CurrentUser, DatasetsKey + "\\" + id, name);
        }

        /// <summary>Throws when the current data set has no such property.</summary>
        public static void CheckDatasetProperty(string name)
        {
            // The property name fills the resource text's {0}. Where the resource has no entry,
            // the message is just the id.
            if (GetDatasetProperty(name) == null)
                throw new BAException(string.Format(RMW.GetStr("IDS_NO_DATASET_PROPERTY", typeof(BARegistryUtilities)), name));
        }
    }

    /// <summary>The data set the product works with: the one the "Default Dataset ID" property names.</summary>
    public static partial class DatasetUtilities
    {
        private partial class Dataset : IDSDataset
        {
            public string ID { get; set; }
            public string Caption { get; set; }
        }

        public static string CurrentDatasetID
        {
            get
            {
                var id = BARegistryUtilities.GetGlobalProperty("Default Dataset ID") as string;
                // An empty or non-string value counts as no data set, so callers only test for
                // null.
                return string.IsNullOrEmpty(id) ? null : id;
            }
        }

        /// <summary>True when a data set is chosen and its settings are there.</summary>
        public static bool IsDatasetAvailable
        {
            get
            {
                var id = CurrentDatasetID;
                if (id == null) return false;
                // Opens the same path that data set properties are read from, but only checks that
                // the key exists, not any value in it.
                using (var k = Registry.CurrentUser.OpenSubKey(BARegistryUtilities.ProductKey + @"\Datasets\" + id))
                    return k != null;
            }
        }

        public static IDSDataset CurrentDataset
        {
            get
            {
                if (!IsDatasetAvailable) return null;
                var id = CurrentDatasetID;
                // A data set with no Caption value, or a non-string one, takes its ID as the
                // caption.
                return new Dataset { ID = id, Caption = BARegistryUtilities.GetDatasetProperty("Caption") as string ?? id };
            }
        }
    }
}
