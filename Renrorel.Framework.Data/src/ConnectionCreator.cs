using System.Data.OleDb;
using System.Data.SQLite;

namespace Renrorel.Framework.Data
{
    /// <summary>
    /// Makes the connections that DatabaseConvertor reads from and writes to; they are not opened.
    /// </summary>
    public static class ConnectionCreator
    {
        /// <summary>
        /// An Access 2003 (.mdb) file through the Jet 4.0 OLE DB provider.
        /// </summary>
        public static OleDbConnection CreateAccess2003Connection(string location, string username, string password)
        {
            OleDbConnectionStringBuilder builder = new OleDbConnectionStringBuilder();
            builder.Provider = "Microsoft.Jet.OLEDB.4.0";
            builder.DataSource = location;
            if (!string.IsNullOrEmpty(username)) builder["User ID"] = username;
            if (!string.IsNullOrEmpty(password)) builder["Password"] = password;
            return new OleDbConnection(builder.ConnectionString);
        }

        /// <summary>
        /// A SQLite 3 file; SQLite has no users, so only a password is passed on.
        /// </summary>
        public static SQLiteConnection CreateSQLite3Connection(string location, string username, string password)
        {
            SQLiteConnectionStringBuilder builder = new SQLiteConnectionStringBuilder();
            builder.DataSource = location;
            if (!string.IsNullOrEmpty(password)) builder.Password = password;
            return new SQLiteConnection(builder.ConnectionString);
        }
    }
}
