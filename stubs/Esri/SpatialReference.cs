// Stand-in for the desktop GIS host's spatial references; projection hands on to ProjNET.
using System;
using System.Collections.Generic;
using System.IO;
using ESRI.ArcGIS.esriSystem;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;

namespace ESRI.ArcGIS.Geometry
{
    public enum esriSRGeoCSType
    {
        esriSRGeoCS_WGS1984 = 4326,
        esriSRGeoCS_NAD1983 = 4269,
    }

    public enum esriSRProjCSType
    {
        esriSRProjCS_WGS1984_WebMercator = 3785,
        esriSRProjCS_WGS1984_WebMercatorMajorAuxSphere = 3857,
    }

    public enum esriSRUnitType
    {
        esriSRUnit_Meter = 9001,
        esriSRUnit_Foot = 9002,
        esriSRUnit_Kilometer = 9036,
        esriSRUnit_SurveyMile = 9035,
    }

    public partial interface ISpatialReference : IClone
    {
        string Name { get; }
        string Alias { get; }
        int FactoryCode { get; }
        void SetDomain(double xmin, double xmax, double ymin, double ymax);
        void GetDomain(out double xmin, out double xmax, out double ymin, out double ymax);
        void SetFalseOriginAndUnits(double falseX, double falseY, double xyUnits);
        void SetMDomain(double inMMin, double inMMax);
        void SetZDomain(double inZMin, double inZMax);
        void Changed();
    }

    public partial interface IGeographicCoordinateSystem : ISpatialReference { }

    public partial interface ILinearUnit
    {
        string Name { get; }
        double MetersPerUnit { get; }
        int FactoryCode { get; }
    }

    public partial class LinearUnitClass : ILinearUnit
    {
        public string Name { get; set; } = "Meter";
        public double MetersPerUnit { get; set; } = 1;
        public int FactoryCode { get; set; } = 9001;
    }

    public partial interface IProjectedCoordinateSystem : ISpatialReference
    {
        ILinearUnit CoordinateUnit { get; }
        IGeographicCoordinateSystem GeographicCoordinateSystem { get; }
    }

    public partial interface IUnknownCoordinateSystem : ISpatialReference { }

    public partial interface ISpatialReferenceResolution
    {
        double get_XYResolution(bool bStandardUnits);
        void set_XYResolution(bool bStandardUnits, double res);
        void ConstructFromHorizon();
        void SetDefaultXYResolution();
    }

    public partial interface ISpatialReferenceTolerance
    {
        double XYTolerance { get; set; }
        void SetDefaultXYTolerance();
    }

    public partial interface IESRISpatialReferenceGEN
    {
        void ExportToESRISpatialReference(out string str, out int cBytes);
    }

    /// <summary>A coordinate system known by its WKT (and factory code where it has one).</summary>
    public partial class SpatialReferenceBase : ISpatialReference, IGeographicCoordinateSystem, IProjectedCoordinateSystem,
        IUnknownCoordinateSystem, ISpatialReferenceResolution, ISpatialReferenceTolerance, IESRISpatialReferenceGEN
    {
        internal CoordinateSystem CS;
        private double m_xyTolerance = 0.001;

        public string Name { get { return CS == null ? "Unknown" : CS.Name; } }
        public string Alias { get { return Name; } }
        public int FactoryCode { get; internal set; }
        public string Wkt { get { return CS == null ? "" : CS.WKT; } }
        public bool IsGeographic { get { return CS is GeographicCoordinateSystem; } }

        /// <summary>
        /// One class implements every interface here, so a geographic or unknown system also casts
        /// to IProjectedCoordinateSystem, which ArcObjects refuses; its CoordinateUnit then reports
        /// metres.
        /// </summary>
        public ILinearUnit CoordinateUnit
        {
            get
            {
                var p = CS as ProjectedCoordinateSystem;
                var u = p == null ? null : p.LinearUnit;
                return new LinearUnitClass { Name = u == null ? "Meter" : u.Name, MetersPerUnit = u == null ? 1 : u.MetersPerUnit };
            }
        }

        public IGeographicCoordinateSystem GeographicCoordinateSystem
        {
            get
            {
                var p = CS as ProjectedCoordinateSystem;
                return p == null ? this : new SpatialReferenceBase { CS = p.GeographicCoordinateSystem };
            }
        }

        /// <summary>
        /// This setter and the ones below down to Changed keep nothing, whereas ArcObjects stores
        /// the domain, false origin and units; GetDomain always reports fixed bounds.
        /// </summary>
        public void SetDomain(double xmin, double xmax, double ymin, double ymax) { }
        public void GetDomain(out double xmin, out double xmax, out double ymin, out double ymax)
        {
            if (IsGeographic) { xmin = -400; xmax = 400; ymin = -400; ymax = 400; }
            else { xmin = -1e9; xmax = 1e9; ymin = -1e9; ymax = 1e9; }
        }
        public void SetFalseOriginAndUnits(double falseX, double falseY, double xyUnits) { }
        public void SetMDomain(double inMMin, double inMMax) { }
        public void SetZDomain(double inZMin, double inZMax) { }
        public void Changed() { }
        /// <summary>
        /// Resolution is always a tenth of the tolerance and ignores bStandardUnits, and the
        /// resolution setters below do nothing, whereas ArcObjects keeps resolution as a value of
        /// its own.
        /// </summary>
        public double get_XYResolution(bool bStandardUnits) { return m_xyTolerance / 10; }
        public void set_XYResolution(bool bStandardUnits, double res) { }
        public void ConstructFromHorizon() { }
        public void SetDefaultXYResolution() { }
        public double XYTolerance { get { return m_xyTolerance; } set { m_xyTolerance = value; } }
        public void SetDefaultXYTolerance() { m_xyTolerance = IsGeographic ? 8.983152841195215E-09 : 0.001; }

        public void ExportToESRISpatialReference(out string str, out int cBytes)
        {
            str = Wkt;
            cBytes = str.Length;
        }

        public bool IsEqual(IClone other) { return other is ISpatialReference sr && Same(this, sr); }
        public IClone Clone() { return new SpatialReferenceBase { CS = CS, FactoryCode = FactoryCode, m_xyTolerance = m_xyTolerance }; }

        /// <summary>True when both stand for the same coordinate system.</summary>
        public static bool Same(ISpatialReference a, ISpatialReference b)
        {
            var sa = a as SpatialReferenceBase;
            var sb = b as SpatialReferenceBase;
            if (sa == null || sb == null || sa.CS == null || sb.CS == null) return true;
            if (sa.FactoryCode != 0 && sa.FactoryCode == sb.FactoryCode) return true;
            return sa.CS.EqualParams(sb.CS);
        }

        /// <summary>Makes the function that takes coordinates from one system to the other.</summary>
        public static Func<double, double, double[]> Transform(ISpatialReference from, ISpatialReference to)
        {
            if (Same(from, to)) return (x, y) => new[] { x, y };
            var t = new CoordinateTransformationFactory().CreateFromCoordinateSystems(((SpatialReferenceBase)from).CS, ((SpatialReferenceBase)to).CS);
            return (x, y) => t.MathTransform.Transform(new[] { x, y });
        }

        public static SpatialReferenceBase FromWkt(string wkt)
        {
            if (string.IsNullOrWhiteSpace(wkt)) return new SpatialReferenceBase();
            var cs = (CoordinateSystem)ProjNet.IO.CoordinateSystems.CoordinateSystemWktReader.Parse(wkt);
            var sr = new SpatialReferenceBase { CS = cs };
            if (cs.AuthorityCode > 0) sr.FactoryCode = (int)cs.AuthorityCode;
            else if (cs is GeographicCoordinateSystem g && g.EqualParams(ProjNet.CoordinateSystems.GeographicCoordinateSystem.WGS84)) sr.FactoryCode = 4326;
            return sr;
        }
    }

    public partial class GeographicCoordinateSystemClass : SpatialReferenceBase { }
    public partial class ProjectedCoordinateSystemClass : SpatialReferenceBase { }
    public partial class UnknownCoordinateSystemClass : SpatialReferenceBase { }

    public partial interface ISpatialReferenceFactory
    {
        IGeographicCoordinateSystem CreateGeographicCoordinateSystem(int gcsType);
        IProjectedCoordinateSystem CreateProjectedCoordinateSystem(int pcsType);
        ISpatialReference CreateESRISpatialReferenceFromPRJFile(string prjFile);
        void CreateESRISpatialReference(string prj, out ISpatialReference sr, out int cBytesRead);
        ILinearUnit CreateUnit(int unitType);
    }

    public partial interface ISpatialReferenceFactory3 : ISpatialReferenceFactory { }

    public partial class SpatialReferenceEnvironmentClass : ISpatialReferenceFactory3
    {
        /// <summary>
        /// Only WGS 1984 and NAD 1983 are built and any other code throws ArgumentException,
        /// whereas ArcObjects accepts its whole table of geographic codes.
        /// </summary>
        public IGeographicCoordinateSystem CreateGeographicCoordinateSystem(int gcsType)
        {
            if (gcsType == 4326) return new SpatialReferenceBase { CS = ProjNet.CoordinateSystems.GeographicCoordinateSystem.WGS84, FactoryCode = 4326 };
            if (gcsType == 4269)
            {
                var sr = FromWktCode(Nad83Wkt);
                sr.FactoryCode = 4269;
                return sr;
            }
            throw new ArgumentException("Unknown geographic coordinate system " + gcsType);
        }

        /// <summary>
        /// Only Web Mercator codes are known, and all three give the same ProjNET system;
        /// ArcObjects builds any projected code in its table.
        /// </summary>
        public IProjectedCoordinateSystem CreateProjectedCoordinateSystem(int pcsType)
        {
            if (pcsType == 3857 || pcsType == 3785 || pcsType == 102100)
                return new SpatialReferenceBase { CS = ProjNet.CoordinateSystems.ProjectedCoordinateSystem.WebMercator, FactoryCode = pcsType };
            throw new ArgumentException("Unknown projected coordinate system " + pcsType);
        }

        public ISpatialReference CreateESRISpatialReferenceFromPRJFile(string prjFile)
        {
            return SpatialReferenceBase.FromWkt(File.ReadAllText(prjFile));
        }

        public void CreateESRISpatialReference(string prj, out ISpatialReference sr, out int cBytesRead)
        {
            sr = SpatialReferenceBase.FromWkt(prj);
            cBytesRead = prj == null ? 0 : prj.Length;
        }

        /// <summary>
        /// Any unit code but these three gives a metre, where ArcObjects builds the unit asked for.
        /// </summary>
        public ILinearUnit CreateUnit(int unitType)
        {
            switch (unitType)
            {
                case 9002: return new LinearUnitClass { Name = "Foot", MetersPerUnit = 0.3048, FactoryCode = 9002 };
                case 9036: return new LinearUnitClass { Name = "Kilometer", MetersPerUnit = 1000, FactoryCode = 9036 };
                case 9035: return new LinearUnitClass { Name = "Mile_US", MetersPerUnit = 1609.347218694, FactoryCode = 9035 };
                default: return new LinearUnitClass();
            }
        }

        private static SpatialReferenceBase FromWktCode(string wkt) { return SpatialReferenceBase.FromWkt(wkt); }

        private const string Nad83Wkt = "GEOGCS[\"GCS_North_American_1983\",DATUM[\"D_North_American_1983\",SPHEROID[\"GRS_1980\",6378137.0,298.257222101]],PRIMEM[\"Greenwich\",0.0],UNIT[\"Degree\",0.0174532925199433]]";
    }
}
