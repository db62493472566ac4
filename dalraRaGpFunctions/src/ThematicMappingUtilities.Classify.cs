/*
 * Builds a classifier for a histogram's values and frequencies, with the method picked by scheme
 * code, and lets it compute the class breaks. For standard deviation, the mean and deviation are
 * computed here from the histogram and set on the classifier before Classify runs.
 */
using System;
using System.Linq;

using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.esriSystem;

namespace dalraRa.GpFunctions
{
    public partial class ThematicMappingUtilities
    {
        /// <summary>
        /// Classifies the histogram's values by the scheme's code (0 natural breaks, 1 standard deviation,
        /// 2 equal interval, 3 quantile, as GetClassificationSchemeCode gives) into breaksCount classes;
        /// breaksCount becomes the number of classes made.
        /// </summary>
        private static IClassify GetClassifier(IBasicHistogram histogram, int classificationScheme, ref int breaksCount)
        {
            object values, frequencies;
            histogram.GetHistogram(out values, out frequencies);

            IClassifyGEN classify;
            switch (classificationScheme)
            {
                case 1:
                    double[] v = (double[])values;
                    int[] f = (int[])frequencies;
                    // n counts observations, not distinct values, because each value is weighted
                    // by its frequency. For values {1,3} with frequencies {1,3}, n=4,
                    // mean=(1+9)/4=2.5 and variance=(2.25+0.75)/4=0.75.
                    double n = f.Sum();
                    // An empty histogram gives a mean and variance of 0 instead of dividing by
                    // zero.
                    double mean = n == 0 ? 0 : v.Select((x, i) => x * f[i]).Sum() / n;
                    // Population variance: the sum is divided by n, not n-1.
                    double variance = n == 0 ? 0 : v.Select((x, i) => (x - mean) * (x - mean) * f[i]).Sum() / n;
                    IDeviationInterval deviation = new StandardDeviationClass();
                    // Each class is one standard deviation wide.
                    deviation.DeviationInterval = 1;
                    deviation.Mean = mean;
                    deviation.StandardDev = Math.Sqrt(variance);
                    classify = (IClassifyGEN)deviation;
                    break;
                case 2:
                    classify = new EqualIntervalClass();
                    break;
                case 3:
                    classify = new QuantileClass();
                    break;
                default:
                    classify = new NaturalBreaksClass();
                    break;
            }

            classify.Classify(values, frequencies, ref breaksCount);
            // The same object is returned as IClassify, so the caller can read the breaks that
            // Classify just computed.
            return (IClassify)classify;
        }
    }
}
