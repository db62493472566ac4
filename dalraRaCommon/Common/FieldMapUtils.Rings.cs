namespace dalraRa.Common
{
    public partial class FieldMapUtils
    {
        /// <summary>The index of the output field of a requested name; -1 when there is none.</summary>
        public int OrigName2FixedIndex(string name, bool caseSensitive)
        {
            return OrigName2FixedIndex(name);
        }
    }
}
