// Stand-in for the desktop GIS host's location-allocation solver (ESRI.ArcGIS.NetworkAnalyst), on the straight-line
// costs of the other solvers here: it chooses facilities among the candidates one at a time, each time the one that
// adds most to the problem's goal, and allocates each demand point.
using System;
using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;
using Nts = NetTopologySuite.Geometries;

namespace ESRI.ArcGIS.NetworkAnalyst
{
    /// <summary>
    /// Location-allocation. "Facilities" rows have FacilityType (0 candidate, 1 required: an existing store, 2 competitor),
    /// Weight (attractiveness, 1 when none) and Name; "DemandPoints" rows Weight and Name. Solving sets FacilityType 3 on
    /// each chosen candidate with its DemandCount and DemandWeight, on each demand point the FacilityID (1-based row of
    /// the facility it goes to most, empty when none) and AllocationWeight (the weight our facilities capture), and
    /// fills "LALines" (FacilityID, DemandID, Weight, Total_&lt;impedance&gt;, a straight line).
    /// Goals: MaximizeAttendance, the demand weight reaching our nearest facility, less with the cost (1 - f(cost)/f(cutoff));
    /// MaximizeMarketShare, each demand split among all facilities within the cutoff by weight / f(cost) (Huff), our share
    /// counted; TargetMarketShare, as few candidates as reach the target share. f is the cost (linear), cost^parameter
    /// (power) or exp(parameter * cost) (exponential).
    /// </summary>
    public partial interface INALocationAllocationSolver
    {
        esriNALocationAllocationProblemType ProblemType { get; set; }
        int NumberFacilitiesToLocate { get; set; }
        double DefaultCutoff { get; set; }
        esriNAImpedanceTransformationType ImpedanceTransformation { get; set; }
        double TransformationParameter { get; set; }
        double TargetMarketSharePercentage { get; set; }
        esriNATravelDirection TravelDirection { get; set; }
    }

    public partial class NALocationAllocationSolverClass : NASolverBase, INALocationAllocationSolver
    {
        public override string Name { get { return "Location-Allocation Solver"; } }
        protected override string[] ClassNames { get { return new[] { "Facilities", "DemandPoints", "Barriers", "LALines" }; } }

        public esriNALocationAllocationProblemType ProblemType { get; set; } = esriNALocationAllocationProblemType.esriNALocationAllocationProblemMaximizeAttendance;
        public int NumberFacilitiesToLocate { get; set; } = 1;
        public double DefaultCutoff { get; set; }
        public esriNAImpedanceTransformationType ImpedanceTransformation { get; set; }
        public double TransformationParameter { get; set; } = 1;
        public double TargetMarketSharePercentage { get; set; } = 10;
        public esriNATravelDirection TravelDirection { get; set; }

        private double F(double cost)
        {
            switch (ImpedanceTransformation)
            {
                case esriNAImpedanceTransformationType.esriNAImpedanceTransformationPower: return Math.Pow(cost, TransformationParameter);
                case esriNAImpedanceTransformationType.esriNAImpedanceTransformationExponential: return Math.Exp(TransformationParameter * cost);
                default: return cost;
            }
        }

        private bool Reaches(double cost) { return DefaultCutoff <= 0 || cost <= DefaultCutoff; }

        protected override bool SolveContext(INAContext context, IGPMessages messages, ITrackCancel trackCancel)
        {
            var facilities = context.get_NAClass("Facilities");
            var demands = context.get_NAClass("DemandPoints");
            var lines = context.get_NAClass("LALines");
            lines.DeleteAllRows();
            var f = Enumerable.Range(0, facilities.RowCount).Select(facilities.get_Row).ToList();
            var d = Enumerable.Range(0, demands.RowCount).Select(demands.get_Row).ToList();
            if (d.Count == 0 || !f.Any(r => Type(r) == 0)) return false;
            var frame = new Frame(f.Concat(d).Select(r => r.Shape));
            var fc = f.Select(r => frame.Local(r.Shape)).ToList();
            var dc = d.Select(r => frame.Local(r.Shape)).ToList();
            var cost = new double[d.Count, f.Count];
            for (int i = 0; i < d.Count; i++)
                for (int j = 0; j < f.Count; j++) cost[i, j] = dc[i].Distance(fc[j]) / MetresPerCost;
            var weight = d.Select(Weight).ToArray();
            double total = weight.Sum();

            var ours = new HashSet<int>(Enumerable.Range(0, f.Count).Where(j => Type(f[j]) == 1));
            var chosen = new List<int>();
            bool target = ProblemType == esriNALocationAllocationProblemType.esriNALocationAllocationProblemTargetMarketShare;
            while (true)
            {
                if (trackCancel != null && !trackCancel.Continue()) return false;
                if (!target && chosen.Count >= NumberFacilitiesToLocate) break;
                if (target && total > 0 && Goal(ours, f, weight, cost) / total * 100 >= TargetMarketSharePercentage) break;
                int best = -1;
                double bestValue = double.NegativeInfinity;
                for (int j = 0; j < f.Count; j++)
                {
                    if (Type(f[j]) != 0 || ours.Contains(j)) continue;
                    ours.Add(j);
                    double v = Goal(ours, f, weight, cost);
                    ours.Remove(j);
                    if (v > bestValue) { bestValue = v; best = j; }
                }
                if (best < 0) break;
                ours.Add(best);
                chosen.Add(best);
            }

            var sr = d[0].Shape.SpatialReference;
            foreach (int j in chosen) { f[j].set_Value("FacilityType", 3); f[j].set_Value("DemandCount", 0); f[j].set_Value("DemandWeight", 0.0); }
            for (int i = 0; i < d.Count; i++)
            {
                int to = -1;
                double captured = Captured(i, ours, f, weight, cost, out to);
                d[i].set_Value("FacilityID", to < 0 ? null : (object)(to + 1));
                d[i].set_Value("AllocationWeight", captured);
                if (to < 0 || !ours.Contains(to)) continue;
                if (chosen.Contains(to))
                {
                    f[to].set_Value("DemandCount", Convert.ToInt32(f[to].get_Value("DemandCount")) + 1);
                    f[to].set_Value("DemandWeight", Convert.ToDouble(f[to].get_Value("DemandWeight")) + captured);
                }
                var line = lines.CreateRow();
                line.Shape = frame.Back(Nts.GeometryFactory.Default.CreateLineString(new[] { dc[i], fc[to] }), sr, esriGeometryType.esriGeometryPolyline);
                line.set_Value("FacilityID", to + 1);
                line.set_Value("DemandID", i + 1);
                line.set_Value("Weight", captured);
                line.set_Value("Total_" + ImpedanceAttributeName, cost[i, to]);
            }
            return true;
        }

        private static int Type(INARow r) { var v = r.get_Value("FacilityType"); return v == null ? 0 : Convert.ToInt32(v); }

        private static double Weight(INARow r) { var v = r.get_Value("Weight"); return v == null || v is DBNull ? 1 : Convert.ToDouble(v); }

        private double Goal(HashSet<int> ours, List<INARow> f, double[] weight, double[,] cost)
        {
            double sum = 0;
            int to;
            for (int i = 0; i < weight.Length; i++) sum += Captured(i, ours, f, weight, cost, out to);
            return sum;
        }

        /// <summary>The weight of demand i our facilities capture, and the facility it goes to most (-1: none within the cutoff).</summary>
        private double Captured(int i, HashSet<int> ours, List<INARow> f, double[] weight, double[,] cost, out int to)
        {
            to = -1;
            if (ProblemType == esriNALocationAllocationProblemType.esriNALocationAllocationProblemMaximizeAttendance)
            {
                foreach (int j in ours)
                    if (Reaches(cost[i, j]) && (to < 0 || cost[i, j] < cost[i, to])) to = j;
                if (to < 0) return 0;
                double decay = DefaultCutoff > 0 ? Math.Max(0, 1 - F(cost[i, to]) / F(DefaultCutoff)) : 1;
                return weight[i] * decay;
            }
            double all = 0, mine = 0, best = 0;
            for (int j = 0; j < f.Count; j++)
            {
                int type = Type(f[j]);
                if (type == 0 && !ours.Contains(j) || !Reaches(cost[i, j])) continue;
                double pull = Weight(f[j]) / Math.Max(F(cost[i, j]), 1e-9);
                all += pull;
                if (ours.Contains(j)) mine += pull;
                if (pull > best) { best = pull; to = j; }
            }
            return all > 0 ? weight[i] * mine / all : 0;
        }
    }
}
