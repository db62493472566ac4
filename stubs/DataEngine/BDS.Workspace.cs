// Stand-in for the data engine's workspace factory type (the workspaces of its own data sources).
namespace BDSLib
{
    public partial interface IBDSWorkspaceFactory { }
}
