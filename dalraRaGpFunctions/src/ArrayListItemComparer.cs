/*
 * Sorts FeatureValuesInfo records by one chosen column, in a direction set by a sign. Column 0 is
 * the OID, column 1 is Name, and higher column numbers map onto the Values array.
 */
using System;
using System.Collections;

namespace dalraRa.GpFunctions
{
public class ArrayListItemComparer : IComparer
{
    private int m_col;
    private int m_switcher;
    private bool m_usePrc = false;
    private bool m_useBaseColumn = true;

    public ArrayListItemComparer()
    {
        m_col = 0;
        m_switcher = 0;
        m_usePrc = false;
    }
    /// <summary>
    /// Columns above 1 are shifted down by one, and by one more when usePrc is set; for example,
    /// column 3 with usePrc reads Values[1].
    /// </summary>
    public ArrayListItemComparer(int column, int sw, bool usePrc)
    {
        m_col = column;

        m_switcher = sw;
        // The sign is clamped to -1, 0 or 1, and 0 makes every pair compare equal, as with the
        // default constructor.
        if (m_switcher >= 1) m_switcher = 1;
        else
        if (m_switcher <= -1) m_switcher = -1;
        else
            m_switcher = 0;

        m_usePrc = usePrc;
        if (m_col != 0 && m_col != 1)
        {
            m_col -= 1;
            if (m_usePrc)
                m_col -= 1;
            m_useBaseColumn = false;
        }
    }
    public int Compare(object x, object y)
    {
        FeatureValuesInfo fv_X = (FeatureValuesInfo)x;
        FeatureValuesInfo fv_Y = (FeatureValuesInfo)y;
        if (m_useBaseColumn)
        {
            if (m_col == 0)
            {
                // A smaller OID or value returns m_switcher, so sw = 1 sorts those columns
                // descending; names use String.Compare times the sign, so sw = 1 sorts them
                // ascending.
                if (fv_X.OID < fv_Y.OID) 
                    return m_switcher;
                else
                    if (fv_X.OID == fv_Y.OID) return 0; else return -1 * m_switcher;        
            }
            if (m_col == 1)
                return m_switcher * String.Compare(fv_X.Name, fv_Y.Name);
        }

        if (fv_X.Values[m_col] < fv_Y.Values[m_col])
            return m_switcher;
        else
            if (fv_X.Values[m_col] == fv_Y.Values[m_col])
                return 0;
            else
                return -1 * m_switcher;
    }
}
}
