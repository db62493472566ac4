// Stand-in for the desktop GIS host's system library (arrays, UIDs, names, property sets, cancel trackers, licensing codes).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ESRI.ArcGIS.esriSystem
{
    public partial interface IArray
    {
        int Count { get; }
        object get_Element(int index);
        Indexed<int, object> Element { get; }
        void Add(object unk);
        void Insert(int index, object unk);
        void Remove(int index);
        void RemoveAll();
    }

    public partial class ArrayClass : IArray, IEnumerable
    {
        protected readonly List<object> m_items = new List<object>();
        public int Count { get { return m_items.Count; } }
        public object get_Element(int index) { return m_items[index]; }
        public Indexed<int, object> Element { get { return new Indexed<int, object>(get_Element, (i, v) => m_items[i] = v); } }
        public void Add(object unk) { m_items.Add(unk); }
        public void Insert(int index, object unk) { m_items.Insert(index, unk); }
        public void Remove(int index) { m_items.RemoveAt(index); }
        public void RemoveAll() { m_items.Clear(); }
        public IEnumerator GetEnumerator() { return m_items.GetEnumerator(); }
    }

    public partial interface IClone
    {
        IClone Clone();
    }

    public partial interface UID
    {
        object Value { get; set; }
        int SubType { get; set; }
    }

    public partial class UIDClass : UID
    {
        /// <summary>
        /// Value keeps any object in this stub, while the ArcObjects UID accepts only a GUID or
        /// ProgID string.
        /// </summary>
        public object Value { get; set; }
        public int SubType { get; set; }
    }

    public partial interface IName
    {
        string NameString { get; set; }
        object Open();
    }

    public partial interface IProgressor
    {
        string Message { get; set; }
        void Show();
        void Hide();
    }

    public partial interface IStepProgressor : IProgressor
    {
        int MinRange { get; set; }
        int MaxRange { get; set; }
        int StepValue { get; set; }
        int Position { get; set; }
        void Step();
        int OffsetPosition(int offset);
    }

    /// <summary>Progress of a run: keeps the position and the last message.</summary>
    public partial class StepProgressorClass : IStepProgressor
    {
        public string Message { get; set; }
        public int MinRange { get; set; }
        public int MaxRange { get; set; }
        public int StepValue { get; set; } = 1;
        public int Position { get; set; }
        /// <summary>
        /// Show and Hide have empty bodies here, so no progress bar appears, unlike ArcObjects,
        /// where they show and hide the progressor.
        /// </summary>
        public void Show() { }
        public void Hide() { }
        public void Step() { Position = Math.Min(MaxRange, Position + StepValue); }
        public int OffsetPosition(int offset) { int old = Position; Position += offset; return old; }
    }

    public partial interface ITrackCancel
    {
        IProgressor Progressor { get; set; }
        bool CancelOnClick { get; set; }
        bool CancelOnKeyPress { get; set; }
        bool Continue();
        void Cancel();
        void Reset();
        bool ProcessMessages { get; set; }
    }

    public partial class TrackCancelClass : ITrackCancel
    {
        private bool m_cancelled;
        public IProgressor Progressor { get; set; } = new StepProgressorClass();
        public bool CancelOnClick { get; set; }
        public bool CancelOnKeyPress { get; set; }
        public bool ProcessMessages { get; set; }
        /// <summary>
        /// Continue only reports whether Cancel has been called since the last Reset, and
        /// CancelOnClick, CancelOnKeyPress and ProcessMessages are kept but ignored; in ArcObjects,
        /// Continue also checks for the user's cancel key or click.
        /// </summary>
        public bool Continue() { return !m_cancelled; }
        public void Cancel() { m_cancelled = true; }
        public void Reset() { m_cancelled = false; }
    }

    public partial interface IPropertySet
    {
        int Count { get; }
        void SetProperty(string name, object value);
        object GetProperty(string name);
        void RemoveProperty(string name);
        void GetAllProperties(out object names, out object values);
        void SetProperties(object names, object values);
        bool IsEqual(IPropertySet other);
    }

    /// <summary>Named values, names compared without case.</summary>
    public partial class PropertySetClass : IPropertySet, IClone
    {
        private readonly List<KeyValuePair<string, object>> m_items = new List<KeyValuePair<string, object>>();

        public int Count { get { return m_items.Count; } }

        public void SetProperty(string name, object value)
        {
            int i = m_items.FindIndex(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase));
            if (i >= 0) m_items[i] = new KeyValuePair<string, object>(name, value);
            else m_items.Add(new KeyValuePair<string, object>(name, value));
        }

        public object GetProperty(string name)
        {
            int i = m_items.FindIndex(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase));
            if (i < 0) throw new System.Runtime.InteropServices.COMException("Property not found: " + name);
            return m_items[i].Value;
        }

        public void RemoveProperty(string name)
        {
            m_items.RemoveAll(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase));
        }

        public void GetAllProperties(out object names, out object values)
        {
            names = m_items.Select(p => p.Key).ToArray();
            values = m_items.Select(p => p.Value).ToArray();
        }

        public void SetProperties(object names, object values)
        {
            var n = (Array)names;
            var v = (Array)values;
            for (int i = 0; i < n.Length; i++) SetProperty((string)n.GetValue(i), v.GetValue(i));
        }

        public bool IsEqual(IPropertySet other)
        {
            if (other == null || other.Count != Count) return false;
            foreach (var p in m_items)
            {
                object v;
                try { v = other.GetProperty(p.Key); } catch { return false; }
                if (!Equals(v, p.Value)) return false;
            }
            return true;
        }

        public bool IsEqual(IClone other) { return other is IPropertySet p && IsEqual(p); }
        public IClone Clone()
        {
            var copy = new PropertySetClass();
            foreach (var p in m_items) copy.SetProperty(p.Key, p.Value);
            return copy;
        }
    }

    public enum esriLicenseExtensionCode
    {
        esriLicenseExtensionCodeNetwork = 1,
        esriLicenseExtensionCodeBusiness = 30,
        esriLicenseExtensionCodeBusinessPremium = 31,
    }

    public enum esriLicenseStatus
    {
        esriLicenseAvailable = 10,
        esriLicenseNotLicensed = 20,
        esriLicenseUnavailable = 30,
        esriLicenseFailure = 40,
        esriLicenseCheckedOut = 50,
        esriLicenseCheckedIn = 60,
    }
}
