namespace Renrorel.Framework.Data.Automatic
{
    /// <summary>
    /// A manager of databasables; Databasable reaches its AddItem and RemoveItem by reflection.
    /// </summary>
    public interface IDatabasablesListManager
    {
    }
}
