/*
 * Supplies the SQLite connections and commands through which DatabaseController_New runs its
 * statements. GetConnection opens a new connection from the configured connection string on every
 * call. GetCommand returns a command with no connection, which callers attach themselves.
 */
using System;
using System.Linq;

using System.Data.SQLite;
using System.Data.Common;
using System.Windows;
using ElveZo.Configuration.Windows;

namespace ElveZo
{
    public class clsGetConnection
    {
        /// <summary>
        /// Holds the connection from the latest GetConnection call, or null after a failed one. A
        /// new call replaces the reference without closing the old connection.
        /// </summary>
        private static DbConnection _dbConnection =null;

        public static DbConnection GetConnection()
        {
            /**
             * All entry points should be through this function and it should only
             * establish it's connection from the Config settings.
             */
            try
            {
                // Each call creates and opens a new connection rather than reusing _dbConnection.
                SQLiteConnection c = new SQLiteConnection(Properties.ElveZoConfigurationGroup.Instance.DatabaseLite.ConnectionString);
                c.Open();
                _dbConnection = c as DbConnection;
                return _dbConnection;
            }
            catch (Exception ex)
            {
                // Failures are logged and shown in a message box, and null is returned instead of
                // an exception.
                Utils.LogWrite(LogEventType.Error, string.Format("cls Get connection: Couldn't connect to database {0}\n{1}", "", ex.Message));
                MessageBox.Show(string.Format("cls Get connection: Couldn't connect to database {0}\n{1}", "", ex.Message));
                _dbConnection = null;
                return null;
            }
        }

        public static DbCommand GetCommand()
        {
            try
            {
                
                // The command has neither connection nor text; callers set both before executing
                // it.
                return new SQLiteCommand();
            }

            catch(Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, string.Format("cls Get command: Couldn't create command {0}\n{1}", "", ex.Message));
                MessageBox.Show(string.Format("cls Get command: Couldn't create command {0}\n{1}", "", ex.Message));
                return null;
            }
        }
    }   
}
