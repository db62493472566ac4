// Stand-in for the desktop GIS host's SQL syntax of a workspace: its special characters.
namespace ESRI.ArcGIS.Geodatabase
{
    public enum esriSQLSpecialCharacters
    {
        esriSQL_WildcardManyMatch = 1,
        esriSQL_WildcardSingleMatch = 2,
        esriSQL_DelimitedIdentifierPrefix = 3,
        esriSQL_DelimitedIdentifierSuffix = 4,
    }

    public partial interface ISQLSyntax
    {
        string GetSpecialCharacter(esriSQLSpecialCharacters sqlSC);
    }
}
