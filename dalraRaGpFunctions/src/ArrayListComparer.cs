/*
 * Orders FeatureValuesInfo records by their Values arrays, highest first, where the first index
 * that differs decides and equal arrays compare as 0.
 */
using System.Collections;

namespace dalraRa.GpFunctions
{
public class ArrayListComparer : IComparer
{
    public ArrayListComparer()
    {
    }
    public int Compare(object x, object y)
    {
        FeatureValuesInfo fv_X = (FeatureValuesInfo)x;
        FeatureValuesInfo fv_Y = (FeatureValuesInfo)y;
        // The loop runs over x's length, so y needs at least as many values.
        for (int i = 0; i < fv_X.Values.Length; i++)
        {
            if (fv_X.Values[i] < fv_Y.Values[i])
                return 1;
            else
                if (fv_X.Values[i] > fv_Y.Values[i])
                    return -1;
        }

        return 0;
    }
}
}
