/*
 * Holds a server, database, user name and password given at construction and exposes each through
 * a read-only getter; the values are stored unchecked, so nulls pass through.
 */
using System.Security;

namespace TdParallelTransportApi
{
    public class TdBulkConnection
    {
        private readonly string m_Server;
        private readonly string m_Database;
        private readonly string m_Username;
        private readonly SecureString m_Password;

        public TdBulkConnection(string server, string database, string username, SecureString password)
        {
            m_Server = server;
            m_Database = database;
            m_Username = username;
            // Keeps the caller's SecureString object itself, so disposing it elsewhere also
            // affects Password.
            m_Password = password;
        }
        
        public string Server
        {
            get { return m_Server; }
        }
     
        public string Database
        {
            get { return m_Database; }
        }
     
        public string Username
        {
            get { return m_Username; }
        }
     
        public SecureString Password
        {
            get { return m_Password; }
        }
        
    }

}
