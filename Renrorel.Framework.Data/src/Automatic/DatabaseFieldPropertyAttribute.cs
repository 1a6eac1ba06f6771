/*
 * Puts a column's FieldInfo on a property. The constructor builds it once from its arguments,
 * which default to an INTEGER of size 255 with no key, autoincrement, default value, NOT NULL or
 * UNIQUE.
 */
using System;

namespace Renrorel.Framework.Data.Automatic
{
    /// <summary>
    /// Marks a property of a Databasable as a database column, described by its FieldInfo.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class DatabaseFieldPropertyAttribute : Attribute
    {
    #region Fields

        private FieldInfo _FieldInfo;

    #endregion

    #region Constructors

        public DatabaseFieldPropertyAttribute(string fieldName, FieldType type = FieldType.INTEGER, int size = 255, bool keyPrimary = false,
            bool autoIncrement = false, bool hasDefaultValue = false, object defaultValue = null,
            bool notNull = false, bool unique = false)
        {
            FieldInfo = new FieldInfo(fieldName, type, size, keyPrimary, autoIncrement, hasDefaultValue, defaultValue, notNull, unique);
        }

    #endregion

    #region Properties

        /// <summary>
        /// The setter is public, so the FieldInfo built by the constructor can be replaced.
        /// </summary>
        public FieldInfo FieldInfo
        {
            get { return _FieldInfo; }
            set { _FieldInfo = value; }
        }

    #endregion
    }
}
