using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using dalraRa.Common;

namespace dalraRa.ReportingRuntime
{
    /// <summary>The code of a survey product (characteristic): a number where the code reads as one.</summary>
    public partial class ProdCode
    {
        public ProdCode(string code)
        {
            Code = code ?? "";
            long n;
            isNumeric = long.TryParse(Code, NumberStyles.Integer, CultureInfo.InvariantCulture, out n);
            numValue = n;
        }

        public string Code { get; private set; }
        public bool isNumeric { get; private set; }
        public long numValue { get; private set; }
    }

    /// <summary>A survey characteristic: per segment, the adults of the base who have it and their index (100: the average).</summary>
    public partial interface IMRICharacteristic
    {
        ProdCode ProdCode { get; }
        string Description { get; }
        double GetValue(string clusterID);
        double GetIndex(string clusterID);
    }

    /// <summary>The characteristics of one survey group (e.g. "Sports").</summary>
    public partial interface IMRIGroup
    {
        string Name { get; }
        int Length { get; }
        IMRICharacteristic this[int index] { get; }
    }

    /// <summary>The survey data: its groups by name.</summary>
    public partial interface IMRIDataProvider
    {
        string[] Groups { get; }
        /// <summary>The group of that name, null when the survey has none.</summary>
        IMRIGroup GetGroup(string name);
    }

    /// <summary>
    /// The consumer survey data of the current data set: "mri.csv" in its data folder, a header line and then one
    /// line per characteristic and segment: GROUP,CODE,DESCRIPTION,SEGMENT,COUNT,INDEX (COUNT: the adults of the
    /// segment who have the characteristic). Groups and characteristics keep the order of the file.
    /// </summary>
    public partial class MRISurveyData : IMRIDataProvider
    {
        public const string FileName = "mri.csv";
        private readonly List<Group> m_groups = new List<Group>();

        public MRISurveyData()
        {
            string file = Path.Combine(BDSLib.BDSData.Folder ?? "", FileName);
            if (!File.Exists(file)) throw new BAException("No survey data: " + file);
            foreach (string line in File.ReadAllLines(file).Skip(1).Where(l => l.Trim().Length > 0))
            {
                string[] v = line.Split(',').Select(s => s.Trim()).ToArray();
                if (v.Length < 6) throw new BAException("Bad survey data line: " + line);
                var group = m_groups.FirstOrDefault(g => g.Name == v[0]);
                if (group == null) m_groups.Add(group = new Group(v[0]));
                var item = group.Items.FirstOrDefault(c => c.ProdCode.Code == v[1]);
                if (item == null) group.Items.Add(item = new Characteristic(new ProdCode(v[1]), v[2]));
                item.Values[v[3]] = double.Parse(v[4], CultureInfo.InvariantCulture);
                item.Indexes[v[3]] = double.Parse(v[5], CultureInfo.InvariantCulture);
            }
        }

        public string[] Groups { get { return m_groups.Select(g => g.Name).ToArray(); } }

        public IMRIGroup GetGroup(string name)
        {
            return m_groups.FirstOrDefault(g => g.Name == name);
        }

        private class Group : IMRIGroup
        {
            public Group(string name) { Name = name; }
            public readonly List<Characteristic> Items = new List<Characteristic>();
            public string Name { get; private set; }
            public int Length { get { return Items.Count; } }
            public IMRICharacteristic this[int index] { get { return Items[index]; } }
        }

        private class Characteristic : IMRICharacteristic
        {
            public Characteristic(ProdCode code, string description) { ProdCode = code; Description = description; }
            public readonly Dictionary<string, double> Values = new Dictionary<string, double>();
            public readonly Dictionary<string, double> Indexes = new Dictionary<string, double>();
            public ProdCode ProdCode { get; private set; }
            public string Description { get; private set; }
            public double GetValue(string clusterID) { double v; return Values.TryGetValue(clusterID ?? "", out v) ? v : 0; }
            public double GetIndex(string clusterID) { double v; return Indexes.TryGetValue(clusterID ?? "", out v) ? v : 0; }
        }
    }

    public static partial class MRIAlgorithms
    {
        /// <summary>The index of each characteristic of the group for the segments: their indexes weighted by the segments' targets (0 without targets).</summary>
        public static double[] CalculateIndices(TapSegmentCollection segments, IMRIGroup group)
        {
            var result = new double[group.Length];
            double total = segments.Sum(s => (double)s.TargetNumber);
            for (int i = 0; i < group.Length && total > 0; i++)
                result[i] = segments.Sum(s => s.TargetNumber * group[i].GetIndex(s.ClusterID)) / total;
            return result;
        }
    }

    /// <summary>The parameters every report tool has: its title and its output folder.</summary>
    public static partial class GPReportingBase
    {
        public const string TITLE_PARAM_NAME = "TitleParameterName";
        public const string OUTPUT_DIRECTORY_PARAM_NAME = "OutputDirectoryParameterName";
    }
}

namespace dalraRa.Common
{
    public static partial class Logger
    {
        /// <summary>Traces the message under the type name of its sender.</summary>
        public static void Trace(string message, object sender, System.Diagnostics.TraceLevel level)
        {
            Trace(message, sender == null ? "dalraRa" : sender.GetType().Name, level);
        }
    }
}
