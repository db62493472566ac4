/*
 * Sorts ListView rows by one sub-item column, in a direction set by a sign clamped to -1, 0 or 1.
 * Column 1 compares text with String.Compare, and every other column is parsed as a number, where
 * text that fails to parse counts as 0.
 */
using System;
using System.Collections;

namespace dalraRa.GpFunctions
{
public class ListViewItemComparer : IComparer
{
    private int m_col;
    private int m_switcher;
    public ListViewItemComparer()
    {
        m_col = 0;
        m_switcher = 0;
    }
    public ListViewItemComparer(int column, int sw)
    {
        m_col = column;

        m_switcher = sw;
        if(m_switcher >= 1) m_switcher =  1;
        else
        if(m_switcher <= -1) m_switcher = -1;
        else
            m_switcher = 0;
    }
    public int Compare(object x, object y)
    {
        if(m_col == 1)
            return m_switcher * String.Compare(((System.Windows.Forms.ListViewItem)x).SubItems[m_col].Text, ((System.Windows.Forms.ListViewItem)y).SubItems[m_col].Text);
        double d1, d2;
        try
        {
            d1 = Double.Parse( ((System.Windows.Forms.ListViewItem)x).SubItems[m_col].Text );
        }
        catch
        {
            d1 = 0;
        }
        try
        {
            d2 = Double.Parse( ((System.Windows.Forms.ListViewItem)y).SubItems[m_col].Text );
        }
        catch
        {
            d2 = 0;
        }

        // With sw = 1, the smaller number returns 1 and sorts later, giving descending numbers but
        // ascending text in column 1. For example, 5 sorts before n/a, which counts as 0.
        if(d1 < d2)
            return m_switcher;
        else
        if(d1 == d2)
            return 0;
        else
            return -1 * m_switcher;
    }
}
}
