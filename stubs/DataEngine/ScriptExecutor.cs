// Stand-in for the product's script engine (a VBScript host, not on this machine): a sub is a list of
// assignments "Name = expression" (one a line or separated by ':'); assigning to the sub's own name gives its
// result. Names are the sub's own variables, else the values the data provider gives; an expression is
// worked out as a data column expression (+ - * / %, comparisons, AND OR NOT, IIF).
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;

namespace BDSLib
{
    /// <summary>Gives the script the value of a name (null when it has none).</summary>
    public partial interface IBADataProvider
    {
        object GetValue(string name);
    }

    public partial interface IBAScriptExecutor
    {
        IBADataProvider DataProvider { get; set; }
        void AddSub(string name, string body);
        void Init();
        object ExecuteSub(string name);
    }

    public partial class BAVBSExecutorClass : IBAScriptExecutor
    {
        private static readonly HashSet<string> s_words = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "AND", "OR", "NOT", "IIF", "ISNULL", "LEN", "TRIM", "SUBSTRING", "CONVERT", "TRUE", "FALSE", "NULL", "IN", "LIKE", "IS" };
        private readonly Dictionary<string, string[]> m_subs = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        private readonly DataTable m_table = new DataTable();

        public IBADataProvider DataProvider { get; set; }

        public void AddSub(string name, string body)
        {
            m_subs[name] = (body ?? "").Split(new[] { '\n', '\r', ':' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public void Init() { }

        public object ExecuteSub(string name)
        {
            string[] lines;
            if (!m_subs.TryGetValue(name, out lines)) throw new ArgumentException("No sub " + name);
            var locals = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("'")) continue;
                int eq = line.IndexOf('=');
                if (eq <= 0) throw new FormatException("Not an assignment: " + line);
                var target = line.Substring(0, eq).Trim();
                locals[target] = Evaluate(line.Substring(eq + 1), locals);
            }
            object result;
            return locals.TryGetValue(name, out result) ? result : null;
        }

        private object Evaluate(string expression, Dictionary<string, object> locals)
        {
            var text = Regex.Replace(expression, "\"[^\"]*\"|[A-Za-z_][A-Za-z0-9_]*", m =>
            {
                if (m.Value.StartsWith("\"")) return "'" + m.Value.Trim('"').Replace("'", "''") + "'";
                if (s_words.Contains(m.Value)) return m.Value;
                object v;
                if (!locals.TryGetValue(m.Value, out v))
                    v = DataProvider == null ? null : DataProvider.GetValue(m.Value);
                if (v == null || v is DBNull) return "0";
                if (v is string s) return "'" + s.Replace("'", "''") + "'";
                var number = Convert.ToDouble(v, CultureInfo.InvariantCulture).ToString("R", CultureInfo.InvariantCulture);
                return "(" + (number.IndexOfAny(new[] { '.', 'E' }) < 0 ? number + ".0" : number) + ")";
            });
            var value = m_table.Compute(text, "");
            if (value is IConvertible && !(value is string) && !(value is bool)) return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            return value;
        }
    }
}
