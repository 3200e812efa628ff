/*
 * Builds a database connection or command from shared static fields: SQLite when whichCon is
 * exactly "sqlite", otherwise cubeSQL over ODBC. Callers set the fields first. Each call returns a
 * new connection that is not opened.
 */
using System;

using System.Data.Common;
using System.Data.SQLite;
using System.Windows;
using System.Data.Odbc;


namespace ElveZo
{
    class clsGetConnection
    {
        public static string whichCon = "sqlite";
        public static string dbName="";
        public static string ipAddress="";
        public static string userName="";
        public static string pass = "";

        public static DbConnection GetConnection()
        {
            DbConnection connection = null;
            try
            {
                if (whichCon.CompareTo("sqlite") == 0)
                {
                    // With FailIfMissing, opening fails rather than creating an empty file when
                    // dbName does not exist.
                    connection = new SQLiteConnection(string.Format("Data Source={0}; Version=3; New=False; FailIfMissing=True", dbName));
                }
                else
                {
                    // This writes back to the shared field, so "Sales(S)" becomes "Sales" for this
                    // call and every later one.
                    dbName = dbName.Replace("(S)","");
                    // The timeout of zero set next lets opening wait without limit.
                    connection = new OdbcConnection(string.Format("Driver=cubeSQL ODBC;Server={0};Uid={1};Pwd={2};database={3}", ipAddress, userName, pass, dbName));
                    (connection as OdbcConnection).ConnectionTimeout=0;
                }
            }
            catch (Exception ex)
            {
                // On failure the message is shown and null is returned, and GetCommand then
                // returns null as well.
                MessageBox.Show("Error occured in connection :" + ex.Message, "Error");
            }
            return connection;
        }

        public static DbCommand GetCommand()
        {
            DbCommand command = null;

            DbConnection conn = GetConnection();
            if (conn != null)
            {
                command = conn.CreateCommand();
            }
            return command;
        }
        
    }
}
