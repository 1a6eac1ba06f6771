/*
 * Describes database columns and turns each into the column part of a table-creation statement.
 * FieldInfo holds a column's name, type, size and flags, and GetCreationString joins them into one
 * SQL fragment. GetFieldName brackets names that contain a space or appear in
 * DatabaseManager.Keywords. GetDbType maps the column type to an ADO.NET DbType. CompareTo sorts
 * primary keys ahead of other columns, and FieldWithValue pairs a column with a value.
 */
using System.Linq;


namespace Renrorel.Framework.Data.Automatic {
    /// <summary>
    /// Pairs a column description with a value; neither property is checked, so either may be null.
    /// </summary>
    public class FieldWithValue {
        private FieldInfo fieldInfo;
        private object value;

        public FieldInfo FieldInfo {
            get { return fieldInfo; }
            set { fieldInfo = value; }
        }

        public object Value {
            get { return value; }
            set { this.value = value; }
        }
    }

    /** Informations about Database Fields. */
    public class FieldInfo : System.IComparable<FieldInfo> {
        private string fieldName;
        private int size;
        private FieldType type;
        private bool keyPrimary;
        private bool autoIncrement;
        private bool unique;
        private bool notNull;
        /// <summary>
        /// Set by the constructor's hasDefaultValue; only when it is true does a DEFAULT clause
        /// appear, and a null DefaultValue then writes "DEFAULT NULL".
        /// </summary>
        private bool _default;
        private object defaultValue;

        /// <summary>
        /// With only a name given, the column is INTEGER of size 255 and has no key, default,
        /// unique or not-null flag.
        /// </summary>
        public FieldInfo(string fieldName, FieldType type = FieldType.INTEGER, int size = 255, bool keyPrimary = false,
            bool autoIncrement = false, bool hasDefaultValue = false, object defaultValue = null, 
            bool notNull = false, bool unique = false) {
            this.FieldName   = fieldName;
            this.Type        = type;
            this.Size        = size;
            this.KeyPrimary  = keyPrimary;
            this.AutoIncrement   = autoIncrement;
            this.Default = hasDefaultValue;
            this.DefaultValue = defaultValue;
            this.NotNull = notNull;
            this.Unique = unique;
        }
        public string FieldName {
            get { return fieldName; }
            set { this.fieldName = value; }
        }
        public int Size {
            get { return size; }
            set { this.size = value; }
        }
        public FieldType Type {
            get { return type; }
            set { this.type = value; }
        }
        public bool KeyPrimary {
            get { return keyPrimary; }
            set { this.keyPrimary = value; }
        }
        public bool AutoIncrement {
            get { return autoIncrement; }
            set { this.autoIncrement = value; }
        }
        /** It must be an id or identification, no duplicates */
        public bool Unique {
            get { return unique; }
            set { this.unique = value; }
        }
        /** It must have a value */
        public bool NotNull {
            get { return notNull; }
            set { this.notNull = value; }
        }
        public bool Default {
            get { return _default; }
            set { this._default = value; }
        }
        public object DefaultValue {
            get { return defaultValue; }
            set { this.defaultValue = value; }
        }

        public string GetDBTypeName() {
            // Gives the enum member's own name, so FieldType.VARCHAR is written as "VARCHAR".
            return Type.ToString();
        }
        public string GetCreationString() {
            string str = "";
            str += GetFieldName();
            // The name is written as GetFieldName gives it, and auto-numbered columns get no size.
            // For example, FieldName "name", VARCHAR, size 255 and NotNull give
            // "name VARCHAR (255) NOT NULL", while an auto-numbered INTEGER key "id" gives
            // "id INTEGER PRIMARY KEY AUTOINCREMENT".
            str += " " + GetDBTypeName() + (AutoIncrement ? "" : " (" + Size + ")");
            // The clauses always follow this order: PRIMARY KEY, AUTOINCREMENT, UNIQUE, NOT NULL,
            // then DEFAULT.
            str += KeyPrimary ? " PRIMARY KEY" : "";
            str += AutoIncrement ? " AUTOINCREMENT" : "";
            str += Unique ? " UNIQUE" : "";
            str += NotNull ? " NOT NULL" : "";
            // A text default is quoted, its quotes doubled; any other is written invariantly.
            str += Default ? " DEFAULT " + (DefaultValue is string ? "'" + DefaultValue.ToString().Replace("'", "''") + "'"
                : System.Convert.ToString(DefaultValue ?? "NULL", System.Globalization.CultureInfo.InvariantCulture)) : "";
            return str;
        }
        public string GetFieldName() {
            // Trim throws if FieldName is null; the trimmed name is what gets written.
            string str = FieldName.Trim();
            bool bracketed = false;
            if (str.Contains(" ")) bracketed = true;
            // The keyword lookup uses the upper-case form, but the bracketed name keeps its
            // original case. For example, "order date" becomes "[order date]".
            if (!bracketed) if (DatabaseManager.Keywords.Contains(str.ToUpper())) bracketed = true;
            if (bracketed) str = "[" + str + "]";

            return str;
        }
        public override string ToString() {
            // Gives the same text as GetCreationString.
            return GetCreationString();
        }

        public System.Data.DbType GetDbType() {
            // Several types share a DbType: CHAR and STRING both give StringFixedLength, and INT
            // and INTEGER both give Int32.
            switch (Type) {
                case FieldType.BIGINT: return System.Data.DbType.Int64;
                case FieldType.BOOLEAN: return System.Data.DbType.Boolean;
                case FieldType.CHAR: return System.Data.DbType.StringFixedLength;
                case FieldType.DATE: return System.Data.DbType.Date;
                case FieldType.DATETIME: return System.Data.DbType.DateTime;
                case FieldType.DECIMAL: return System.Data.DbType.Decimal;
                case FieldType.DOUBLE: return System.Data.DbType.Double;
                case FieldType.INT: return System.Data.DbType.Int32;
                case FieldType.INTEGER: return System.Data.DbType.Int32;
                case FieldType.NUMERIC: return System.Data.DbType.VarNumeric;
                case FieldType.STRING: return System.Data.DbType.StringFixedLength;
                case FieldType.TEXT: return System.Data.DbType.String;
                case FieldType.TIME: return System.Data.DbType.Time;
                case FieldType.VARCHAR: return System.Data.DbType.AnsiString;
                // Any type not listed here is treated as Int32.
                default: return System.Data.DbType.Int32;
            }
        }

        public int CompareTo(FieldInfo other) {
            // The negation puts key columns first, since true compares above false; for example, a
            // key column against a non-key column gives -1. Two non-key columns compare equal, so
            // List.Sort may change their order. A null other throws.
            return -this.KeyPrimary.CompareTo(other.KeyPrimary);
        }
    }
}
