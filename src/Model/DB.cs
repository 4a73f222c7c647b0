/*
 * Holds SQL Server credentials and one SqlConnection built from them for the SELVANOR database.
 * The constructor creates the connection, and TryConnect checks that it can be opened.
 */
using PDFManager.Classes;
using System;
using System.Data.SqlClient;

namespace PDFManager.Model
{
    public class DB
    {
        protected SqlConnection conexao;
        private string Servidor { get; set; }
        private string User { get; set; }
        private string Pwd { get; set; }

        public DB(string server, string uid , string pwd)
        {
            Servidor = server;            
            User = uid;            
            Pwd = pwd;
            
            if (conexao == null)
            {
                conexao = Criar();
            }
        }

        public SqlConnection Criar()
        {
            // Workstation ID and App tell the server which machine and program is connecting; the
            // database name is fixed and only the server, user and password vary.
            SqlConnection conn = new SqlConnection("Server=" + Servidor + ";Workstation ID=" + Environment.MachineName + ";App=" + Constants.app_name + ";Database=SELVANOR;User Id=" + User + ";Password = " + Pwd + ";");            
            return conn;
        }

        public bool TryConnect()
        {
            bool connect;
            try
            {
                // Any exception from Open counts as failure. On success the connection is closed
                // again, so later code finds it closed.
                conexao.Open();
                connect = true;
                conexao.Close();
            }
            catch
            {
                connect = false;
            }
            return connect;                      
        }
    }
}
