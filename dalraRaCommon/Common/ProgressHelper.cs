using System.Collections.Generic;
using ESRI.ArcGIS.esriSystem;

namespace BACommon.Utilities.ProgressHelper
{
    /// <summary>One part of a run's progress: started, then finished.</summary>
    public partial interface IAction
    {
        void Start();
        void Finish();
    }

    /// <summary>A part made of steps.</summary>
    public partial interface IIteration : IAction
    {
        void DoStep();
    }

    /// <summary>
    /// The progress of a run made of parts, each with its label, number of steps and weight: the
    /// progressor goes over the whole run, each part taking its weight's share.
    /// </summary>
    public partial class ProgressHandler
    {
        private readonly ITrackCancel m_trackCancel;
        private readonly List<Iteration> m_actions = new List<Iteration>();

        public ProgressHandler(ITrackCancel trackCancel) { m_trackCancel = trackCancel; }

        public IEnumerable<IAction> Actions { get { return m_actions; } }

        public void AddIteration(string label, int steps, int weight)
        {
            m_actions.Add(new Iteration(this, label, steps, weight));
        }

        /// <summary>Sets the progressor's range: 100 positions for each unit of weight.</summary>
        public void FinishInitialize()
        {
            int total = 0;
            foreach (var a in m_actions) { a.Offset = total; total += a.Weight * 100; }
            dalraRa.Common.ProgressorUtilities.SetRange(m_trackCancel, 0, total, 1);
        }

        private class Iteration : IIteration
        {
            private readonly ProgressHandler m_owner;
            private readonly string m_label;
            private readonly int m_steps;
            private int m_done;
            public int Weight { get; private set; }
            public int Offset { get; set; }

            public Iteration(ProgressHandler owner, string label, int steps, int weight)
            {
                m_owner = owner; m_label = label; m_steps = steps; Weight = weight;
            }

            public void Start()
            {
                m_done = 0;
                dalraRa.Common.ProgressorUtilities.SetMessage(m_owner.m_trackCancel, m_label);
                dalraRa.Common.ProgressorUtilities.SetPosition(m_owner.m_trackCancel, Offset);
            }

            public void DoStep()
            {
                m_done++;
                int share = m_steps <= 0 ? Weight * 100 : Weight * 100 * System.Math.Min(m_done, m_steps) / m_steps;
                dalraRa.Common.ProgressorUtilities.SetPosition(m_owner.m_trackCancel, Offset + share);
            }

            public void Finish() { dalraRa.Common.ProgressorUtilities.SetPosition(m_owner.m_trackCancel, Offset + Weight * 100); }
        }
    }
}
