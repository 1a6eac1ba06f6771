/*
 * Holds the two names a Databasable subclass declares at class level: BasicName is prefixed to
 * every column name, including the ID key, and MultipleName follows "tbl" to form the table name.
 * The item base class and the list manager both read them by reflection.
 */
using System;

namespace Renrorel.Framework.Data.Automatic
{
    /// <summary>
    /// Automatic Databse Connector's Attribute for Databsable Classes
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DatabasableAttribute : Attribute
    {
    #region Fields

        private String _BasicName;
        private String _MultipleName;

    #endregion

    #region Constructors

        public DatabasableAttribute(String basicName, String multipleName)
        {
            BasicName    = basicName;
            MultipleName = multipleName;
        }

    #endregion

    #region Properties

        public String BasicName
        {
            get { return _BasicName; }
            set { _BasicName = value; }
        }
        public String MultipleName
        {
            get { return _MultipleName; }
            set { _MultipleName = value; }
        }

    #endregion
    }
}
