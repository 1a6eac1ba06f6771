/*
 * Holds a single conversion kind, Access2003ToSQLite, which is therefore also its default value.
 */
namespace Renrorel.Framework.Data.Converting
{
    public enum ConvertingType
    {
        Access2003ToSQLite
    }
}
