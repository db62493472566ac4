using System;
using System.Collections.Generic;
using System.Linq;
using dalraRa.Common;
using ESRI.ArcGIS.esriSystem;

namespace dalraRa.BACommon.Utilities.ProgressHelper
{
    /// <summary>A step of a tool's run shown on the progressor: its message while it runs.</summary>
    public interface IAction
    {
        string Message { get; }
        void Start();
        void Finish();
    }

    /// <summary>A step whose progress is set as a fraction of it.</summary>
    public interface ISingleAction : IAction
    {
        void SetProgress(double fraction);
    }

    /// <summary>A step made of a number of equal steps.</summary>
    public interface IIteration : IAction
    {
        void DoStep();
    }

    /// <summary>
    /// Splits the progressor (0 .. 100) among the steps of a run by their weights; the steps are started and
    /// finished in the order they were added.
    /// </summary>
    public class ProgressHandler
    {
        private readonly ITrackCancel m_trackCancel;
        private readonly List<Step> m_actions = new List<Step>();
        private double m_totalWeight;

        public ProgressHandler(ITrackCancel trackCancel)
        {
            m_trackCancel = trackCancel;
        }

        public IEnumerable<IAction> Actions { get { return m_actions.Cast<IAction>(); } }

        public void AddSingleAction(string message, double weight)
        {
            m_actions.Add(new Step(this, message, 1, weight));
        }

        public void AddIteration(string message, int count, double weight)
        {
            m_actions.Add(new Step(this, message, count, weight));
        }

        /// <summary>Gives each step its share of the progressor.</summary>
        public void FinishInitialize()
        {
            m_totalWeight = m_actions.Sum(a => Math.Max(0, a.Weight));
            double start = 0;
            foreach (var a in m_actions)
            {
                a.From = start;
                start += m_totalWeight > 0 ? 100 * Math.Max(0, a.Weight) / m_totalWeight : 0;
                a.To = start;
            }
            ProgressorUtilities.SetRange(m_trackCancel, 0, 100);
        }

        private void Show(string message, double position)
        {
            if (message != null) ProgressorUtilities.SetMessage(m_trackCancel, message);
            ProgressorUtilities.SetPosition(m_trackCancel, (int)Math.Round(position));
            ProgressorUtilities.TrackCancel(m_trackCancel);
        }

        private sealed class Step : IIteration, ISingleAction
        {
            private readonly ProgressHandler m_owner;
            private readonly int m_count;
            private int m_done;

            public Step(ProgressHandler owner, string message, int count, double weight)
            {
                m_owner = owner;
                Message = message;
                m_count = Math.Max(1, count);
                Weight = weight;
            }

            public string Message { get; private set; }
            public double Weight { get; private set; }
            public double From { get; set; }
            public double To { get; set; }

            public void Start() { m_done = 0; m_owner.Show(Message, From); }

            public void DoStep()
            {
                m_done = Math.Min(m_count, m_done + 1);
                m_owner.Show(null, From + (To - From) * m_done / m_count);
            }

            public void Finish() { m_owner.Show(null, To); }

            public void SetProgress(double fraction) { m_owner.Show(null, From + (To - From) * Math.Max(0, Math.Min(1, fraction))); }
        }
    }
}
