/*
 * Keeps what the library knows about SQLite in one place. Keywords holds the reserved words in
 * upper case, so a name would have to be upper-cased before an exact lookup. GetCorrespondingType
 * maps a column's reported .NET type to a FieldType by exact type equality and gives NONE for any
 * type it does not list.
 */
using System;
using Renrorel.Framework.Data.Automatic;

namespace Renrorel.Framework.Data
{
    /// <summary>
    /// Facts about the database engine (SQLite) that the automatic and converting code share.
    /// </summary>
    public static class DatabaseManager
    {
        /// <summary>
        /// SQLite's keywords in upper case; a column named after one must be bracketed.
        /// </summary>
        public static readonly string[] Keywords = {
            "ABORT", "ACTION", "ADD", "AFTER", "ALL", "ALTER", "ALWAYS", "ANALYZE", "AND", "AS", "ASC",
            "ATTACH", "AUTOINCREMENT", "BEFORE", "BEGIN", "BETWEEN", "BY", "CASCADE", "CASE", "CAST",
            "CHECK", "COLLATE", "COLUMN", "COMMIT", "CONFLICT", "CONSTRAINT", "CREATE", "CROSS",
            "CURRENT", "CURRENT_DATE", "CURRENT_TIME", "CURRENT_TIMESTAMP", "DATABASE", "DEFAULT",
            "DEFERRABLE", "DEFERRED", "DELETE", "DESC", "DETACH", "DISTINCT", "DO", "DROP", "EACH",
            "ELSE", "END", "ESCAPE", "EXCEPT", "EXCLUDE", "EXCLUSIVE", "EXISTS", "EXPLAIN", "FAIL",
            "FILTER", "FIRST", "FOLLOWING", "FOR", "FOREIGN", "FROM", "FULL", "GENERATED", "GLOB",
            "GROUP", "GROUPS", "HAVING", "IF", "IGNORE", "IMMEDIATE", "IN", "INDEX", "INDEXED",
            "INITIALLY", "INNER", "INSERT", "INSTEAD", "INTERSECT", "INTO", "IS", "ISNULL", "JOIN",
            "KEY", "LAST", "LEFT", "LIKE", "LIMIT", "MATCH", "MATERIALIZED", "NATURAL", "NO", "NOT",
            "NOTHING", "NOTNULL", "NULL", "NULLS", "OF", "OFFSET", "ON", "OR", "ORDER", "OTHERS",
            "OUTER", "OVER", "PARTITION", "PLAN", "PRAGMA", "PRECEDING", "PRIMARY", "QUERY", "RAISE",
            "RANGE", "RECURSIVE", "REFERENCES", "REGEXP", "REINDEX", "RELEASE", "RENAME", "REPLACE",
            "RESTRICT", "RETURNING", "RIGHT", "ROLLBACK", "ROW", "ROWS", "SAVEPOINT", "SELECT", "SET",
            "TABLE", "TEMP", "TEMPORARY", "THEN", "TIES", "TO", "TRANSACTION", "TRIGGER", "UNBOUNDED",
            "UNION", "UNIQUE", "UPDATE", "USING", "VACUUM", "VALUES", "VIEW", "VIRTUAL", "WHEN", "WHERE",
            "WINDOW", "WITH", "WITHOUT"
        };

        /// <summary>
        /// The column type for a .NET type that a database schema reports for a column.
        /// </summary>
        public static FieldType GetCorrespondingType(Type type)
        {
            // Guid is kept as text, like string.
            if (type == typeof(string) || type == typeof(Guid)) return FieldType.TEXT;
            // Integers up to 32 bits share INTEGER, and only long is told apart, as BIGINT; sbyte,
            // ushort and uint match none of these tests.
            if (type == typeof(byte) || type == typeof(short) || type == typeof(int)) return FieldType.INTEGER;
            if (type == typeof(long)) return FieldType.BIGINT;
            if (type == typeof(bool)) return FieldType.BOOLEAN;
            if (type == typeof(DateTime)) return FieldType.DATETIME;
            if (type == typeof(decimal)) return FieldType.DECIMAL;
            // float and double both map to DOUBLE.
            if (type == typeof(double) || type == typeof(float)) return FieldType.DOUBLE;
            if (type == typeof(byte[])) return FieldType.BLOB;
            // Anything else is NONE, including nullable types such as int?, enums, char and
            // DateTimeOffset, since each test compares the exact Type.
            return FieldType.NONE;
        }
    }
}
