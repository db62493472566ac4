// PENDING, delete on merge: stands for dalraRa.GpFunctions.GPSimpleRing (001, brought into the build by the ring-tools
// issue) until that class builds. CascadingToleranceForm only names it to look up a string of its assembly. Once the
// real class builds, this one only shadows it with warning CS0436, and this file is to be deleted.
namespace dalraRa.GpFunctions
{
    internal class GPSimpleRing
    {
    }
}
