/*
 * Callback given a main value and a FieldInfo list to fill.
 */
using System.Collections.Generic;
using static dalraRa.GpFunctions.GPPCAClasses;

namespace dalraRa.GpFunctions
{
    internal delegate void TempDelegate(double mainVal, List<FieldInfo> listToFill);
}
