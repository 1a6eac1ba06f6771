/*
 * Declares four named location choices; None is first, so it is the default value.
 */
namespace Renrorel.Framework.Data.Automatic
{
    public enum DatabaseLocationPrefix
    {
        None,
        ApplicationDirectory,
        CurrentApplicationData,
        CommonApplicationData
    }
}
