/*
 * Lists seventeen column type names; BIGINT comes first, so it, not NONE, is the default value of
 * this enum.
 */
namespace Renrorel.Framework.Data.Automatic
{
    public enum FieldType
    {
        BIGINT,
        BLOB,
        BOOLEAN,
        CHAR,
        DATE,
        DATETIME,
        DECIMAL,
        DOUBLE,
        INTEGER,
        INT,
        NONE,
        NUMERIC,
        REAL,
        STRING,
        TEXT,
        TIME,
        VARCHAR
    }
}
