// Stand-in for the address coder engine that gives the segment of a ZIP+4 code (a licensed engine with its own data
// files). Its data is not here, so loading its pointer files fails, as it does where the engine is not installed.
using System.IO;

namespace Interop.ebCommunity10
{
    public partial interface ITapestry
    {
        string LicenseCode { get; set; }
        string PointerFile { get; set; }
        string Zip4PtrFile { get; set; }
        string Zip4DataFile { get; set; }
        void LoadPointers93();
        void FindPointers93(string id, out int error, out int testID, out int clusterCode, out int censusYear, out int persok1);
    }

    public partial class TapestryClass : ITapestry
    {
        public string LicenseCode { get; set; }
        public string PointerFile { get; set; }
        public string Zip4PtrFile { get; set; }
        public string Zip4DataFile { get; set; }

        public void LoadPointers93()
        {
            throw new FileNotFoundException("The address coder data is not installed.", PointerFile);
        }

        public void FindPointers93(string id, out int error, out int testID, out int clusterCode, out int censusYear, out int persok1)
        {
            throw new FileNotFoundException("The address coder data is not installed.", PointerFile);
        }
    }
}
