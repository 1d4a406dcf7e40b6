// Stand-in for Cisco.Unity.Connection (the maker's own library, not served here): opens the Connection
// directory database unitydirdb on the server given through Npgsql, with only the members that MessageManager
// calls. Callers write Informix SQL: "?" parameters become $1, $2 ... and "database:table" becomes "schema.table".
using System;
using System.Data;
using System.Text.RegularExpressions;
using IBM.Data.Informix;
using Npgsql;

namespace Cisco.Unity.Connection
{
    public enum ConnectionStatus
    {
        Disconnected,
        Connected
    }

    public class ConnectionServer
    {
        public ConnectionStatus DatabaseConnectionStatus { get; private set; }
        public string DatabaseServerIpAddress { get; private set; }
        public NpgsqlConnection CxnDbConnection { get; private set; }
        public DatabaseFunctions DatabaseFunctions { get; private set; }

        public ConnectionServer(string pServerName, string pLoginName, string pLoginPassword)
        {
            DatabaseServerIpAddress = pServerName;
            var builder = new NpgsqlConnectionStringBuilder { Host = pServerName, Username = pLoginName, Password = pLoginPassword, Database = "unitydirdb" };
            CxnDbConnection = new NpgsqlConnection(builder.ConnectionString);
            DatabaseFunctions = new DatabaseFunctions(CxnDbConnection);
            try
            {
                CxnDbConnection.Open();
                DatabaseConnectionStatus = ConnectionStatus.Connected;
            }
            catch (Exception)
            {
                DatabaseConnectionStatus = ConnectionStatus.Disconnected;
            }
        }
    }

    public class DatabaseResult
    {
        public bool Successful;
        public string Details;

        public override string ToString()
        {
            return Details;
        }
    }

    public class DatabaseFunctions
    {
        private readonly NpgsqlConnection _connection;
        private NpgsqlCommand _command;

        internal DatabaseFunctions(NpgsqlConnection pConnection)
        {
            _connection = pConnection;
        }

        public DatabaseResult FillDataTableBlocking(string pSql, out DataTable pDataTable, bool pLogErrors, params object[] pParams)
        {
            var dataTable = new DataTable();
            pDataTable = dataTable;
            return Run(pSql, pParams, pCommand =>
            {
                using (var reader = pCommand.ExecuteReader())
                    dataTable.Load(reader);
            });
        }

        public int GetCount(string pSql, params object[] pParams)
        {
            var count = -1;
            Run(pSql, pParams, pCommand => count = Convert.ToInt32(pCommand.ExecuteScalar()));
            return count;
        }

        public void StartNewCommand(string pName, bool pIsStoredProcedure)
        {
            _command = new NpgsqlCommand(pName, _connection);
            if (pIsStoredProcedure)
                _command.CommandType = CommandType.StoredProcedure;
        }

        //the value's own type picks the PostgreSQL type
        public void AddCommandParam(string pName, IfxType pType, object pValue, bool pIsOutput = false, bool pIsKey = false)
        {
            _command.Parameters.AddWithValue(pName, pValue);
        }

        public DatabaseResult ExecuteProc()
        {
            using (var command = _command)
                return Run(command, pCommand => pCommand.ExecuteNonQuery());
        }

        private DatabaseResult Run(string pSql, object[] pParams, Action<NpgsqlCommand> pAction)
        {
            var index = 0;
            var sql = Regex.Replace(pSql, @"(\w+):(\w+)", "$1.$2");
            sql = Regex.Replace(sql, @"\?", m => "$" + ++index);
            using (var command = new NpgsqlCommand(sql, _connection))
            {
                foreach (var param in pParams)
                    command.Parameters.Add(new NpgsqlParameter { Value = param });
                return Run(command, pAction);
            }
        }

        private static DatabaseResult Run(NpgsqlCommand pCommand, Action<NpgsqlCommand> pAction)
        {
            try
            {
                pAction(pCommand);
                return new DatabaseResult { Successful = true, Details = "ran without error:" + pCommand.CommandText };
            }
            catch (Exception ex)
            {
                return new DatabaseResult { Details = "(error) " + ex.Message + " running:" + pCommand.CommandText };
            }
        }
    }
}
