/*
 * Copies the base tables of an Access 2003 database into a SQLite database. A caller passes both
 * paths to the constructor, can set credentials, then calls Convert. Convert prepares the
 * destination folder and dispatches on ConvertingType. The Access path reads the table list, turns
 * each table's column metadata into FieldInfo objects and creates a matching SQLite table. It then
 * inserts every source row with positional parameters inside one transaction per table. Failures
 * come back as a false result with the exception message rather than as a throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.OleDb;
using System.Data.SQLite;
using System.Data;
using Renrorel.Framework.Data.Automatic;
using System.IO;

namespace Renrorel.Framework.Data.Converting
{
    public class DatabaseConvertor
    {
        /// <summary>
        /// Credentials start as empty strings, and ConvertingType is left at its default,
        /// Access2003ToSQLite, so a new instance converts without further setup.
        /// </summary>
        public DatabaseConvertor(string sourceLocation, string destinationLocation)
        {
            this.SourceDBLocation = sourceLocation;
            this.SourceDBPassword = "";
            this.SourceDBUsername = "";

            this.DestinationDBLocation = destinationLocation;
            this.DestinationDBPassword = "";
            this.DestinationDBUsername = "";

        }
        string sourceDBLocation, sourceDBUsername, sourceDBPassword;

        public string SourceDBLocation
        {
            set { sourceDBLocation = value; }
            get { return sourceDBLocation; }
        }
        public string SourceDBUsername
        {
            set { sourceDBUsername = value; }
            get { return sourceDBUsername; }
        }
        public string SourceDBPassword
        {
            set { sourceDBPassword = value; }
            get { return sourceDBPassword; }
        }
        string destinationDbPath, destinationDBUsername, destinationDBPassword;

        public string DestinationDBLocation
        {
            get { return destinationDbPath; }
            set { destinationDbPath = value; }
        }

        public string DestinationDBUsername
        {
            get { return destinationDBUsername; }
            set { destinationDBUsername = value; }
        }

        public string DestinationDBPassword
        {
            get { return destinationDBPassword; }
            set { destinationDBPassword = value; }
        }
        ConvertingType convertingType;

        public ConvertingType ConvertingType
        {
            get { return convertingType; }
            set { convertingType = value; }
        }
        public bool Convert(out string errorMessage)
        {
            try
            {
                // For "out\db.sqlite" this creates "out"; for a bare name such as "db.sqlite" the
                // directory is an empty string, CreateDirectory throws, and the empty catch lets
                // the conversion go on.
                string destFolder = Path.GetDirectoryName(DestinationDBLocation);
                Directory.CreateDirectory(destFolder);

            }
            catch { }
            // Only Access2003ToSQLite does any work, and its failure returns false with the message;
            // any other value returns true with an empty message and copies nothing.
            switch (ConvertingType)
            {
                case ConvertingType.Access2003ToSQLite:
                    try
                    {
                        return ConvertAccess2003ToSQLite(out errorMessage);
                    }
                    catch (Exception ex)
                    {
                        // Tables committed before the failure stay in the destination, so a failed
                        // run can leave a partial copy.
                        errorMessage = ex.Message;
                        return false;
                    }
            }
            errorMessage = "";
            return true;
        }
        /// <summary>
        /// Opens both connections, collects the table names, then for each table builds the schema,
        /// creates the table and copies the rows. The using declarations close both connections
        /// even when an exception escapes to Convert.
        /// </summary>
        private bool ConvertAccess2003ToSQLite(out string errorMessage)
        {
            using OleDbConnection sourceCnn = ConnectionCreator.CreateAccess2003Connection(SourceDBLocation,
                SourceDBUsername, SourceDBPassword);
            sourceCnn.Open();
            
            using SQLiteConnection destCnn = ConnectionCreator.CreateSQLite3Connection(DestinationDBLocation, DestinationDBUsername, DestinationDBPassword);
            destCnn.Open();

             List<string> tables = new List<string>();
            //fill list
            DataTable modelEntities = sourceCnn.GetSchema("Tables");
            foreach (DataRow rowEntity in modelEntities.Rows)
            {

              string tableType = rowEntity["Table_Type"].ToString();
              string tableName = rowEntity["Table_Name"].ToString();
              if (tableType.ToLower() == "table")
                tables.Add(tableName);

            }
            foreach (string table in tables)
            {
                List<FieldInfo> fields = new List<FieldInfo>();
                // SchemaOnly returns column metadata without reading rows, and KeyInfo is what
                // fills the IsKey, IsUnique and IsAutoIncrement columns read below.
                using (OleDbCommand cmt = new OleDbCommand("Select * from [" + table + "]", sourceCnn))
                using (OleDbDataReader dr = cmt.ExecuteReader(CommandBehavior.SchemaOnly | CommandBehavior.KeyInfo))
                {
                    DataTable schemaTable = dr.GetSchemaTable();
                    foreach (DataRow myField in schemaTable.Rows)
                    {
                        string fieldName = myField["ColumnName"].ToString();

                        // DataType holds the .NET type of the column, which GetCorrespondingType
                        // maps to a FieldType.
                        FieldType fieldType = DatabaseManager.GetCorrespondingType((Type)myField["DataType"]);
                        // ColumnSize is unboxed as int; a column whose metadata holds another
                        // type or DBNull throws here.
                        int size = (int)myField["ColumnSize"];
                        bool isPrimary = (bool)myField["IsKey"];
                        bool isAutoIncrement = (bool)myField["IsAutoIncrement"];
                        // AllowDBNull is inverted, so a column that allows nulls yields isNotNull
                        // = false.
                        bool isNotNull = !((bool)myField["AllowDBNull"]);
                        bool isUnique = (bool)myField["IsUnique"];

                        // A key column keeps its source type, so a text key stays a text column.
                        FieldInfo field = new FieldInfo(
                            fieldName, fieldType,
                            size, isPrimary, isAutoIncrement, false, null, isNotNull, isUnique);
                        fields.Add(field);
                    }
                }

                // Because of IF NOT EXISTS, an existing destination table keeps its own schema and
                // the rows are added to it. For columns Id and Name the text becomes "CREATE TABLE
                // IF NOT EXISTS [T](<Id>,<Name>);" once the trailing comma is removed.
                string createQuery = "CREATE TABLE IF NOT EXISTS [" + table + "](";
                foreach (FieldInfo fi in fields)
                {
                    createQuery += fi.GetCreationString() + ",";
                }
                createQuery = createQuery.Remove(createQuery.Length - 1, 1);
                createQuery += ");";
                using (SQLiteCommand cmd2 = new SQLiteCommand(createQuery, destCnn))
                {
                    cmd2.ExecuteNonQuery();
                }

                using SQLiteTransaction trans = destCnn.BeginTransaction();


                using (OleDbDataAdapter oledbAdapter = new OleDbDataAdapter("Select * from [" + table + "]", sourceCnn))
                using (DataTable dt = new DataTable()) 
                {
                    // Fill loads the whole source table into memory before any insert runs.
                    oledbAdapter.Fill(dt);
                    foreach (DataRow row in dt.Rows)
                    {
                        using SQLiteCommand cmd = new SQLiteCommand();


                        // Each value is taken from the row by column name, in the same order as
                        // the CREATE statement; DBNull values are passed through as they are.
                        List<FieldWithValue> fieldsWithValues = new List<FieldWithValue>();
                        foreach (FieldInfo fi in fields)
                        {
                            fieldsWithValues.Add(new FieldWithValue
                            {
                                FieldInfo = fi,
                                Value = row[fi.FieldName]
                            });
                        }

                        string queryString = "INSERT INTO [" + table + "] (";
                        foreach (FieldWithValue fv in fieldsWithValues)
                        {
                            // Column names are bracketed as GetFieldName gives them, so names with
                            // spaces or reserved words stay whole.
                            queryString += fv.FieldInfo.GetFieldName() + ",";
                        }
                        queryString = queryString.Remove(queryString.Length - 1, 1);
                        queryString += ") values(";
                        foreach (FieldWithValue fv in fieldsWithValues)
                        {
                            queryString += "@p" + fieldsWithValues.IndexOf(fv) + ",";
                        }
                        queryString = queryString.Remove(queryString.Length - 1, 1);
                        queryString += ")";
                        cmd.CommandText = queryString;
                        cmd.Connection = destCnn;
                        cmd.Transaction = trans;

                        foreach (FieldWithValue fv in fieldsWithValues)
                        {
                            // Parameter names follow the column positions, so for columns A and B
                            // the text reads "(A,B) values(@p0,@p1)".
                            cmd.Parameters.Add("@p" + fieldsWithValues.IndexOf(fv),
                                fv.FieldInfo.GetDbType()).Value = fv.Value;
                        }
                        cmd.ExecuteNonQuery();
                    }
                }
                // Commit makes this table's rows permanent before the next table starts.
                trans.Commit();
            }

            sourceCnn.Close();
            destCnn.Close();
            // On success the message is empty and the caller gets true.
            errorMessage = "";
            return true;
        }
    }
}
