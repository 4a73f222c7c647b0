/*
 * Loads a company's name record and its logo from SQL Server, looked up by the CNPJ given. Each
 * method opens the inherited conexao, runs one parameterized command, reads every row and closes
 * the connection in a finally block. Since both methods open and close that shared connection
 * themselves, calls on one instance must not overlap.
 */
using PDFManager.ViewModel;
using System.Data.SqlClient;
using System.Text;

namespace PDFManager.Model
{
    public class Empresas : DB
    {
        public Empresas(string server, string usuario, string senha)
        : base(server, usuario, senha)
        { }

        #region Métodos
        /// <summary>
        /// Pega as informações referente a empresa
        /// </summary>
        public EmpresasViewModel GetEmpresa(string empresa)
        {
            // When no row matches, this empty view model is returned rather than null.
            EmpresasViewModel retorno = new EmpresasViewModel();

            try
            {
                //Pega os dados gerais das empresas
                StringBuilder sql = new StringBuilder();

                sql.Append("SELECT EMP_CNPJ, EMP_NOME FROM TB_EMP_EMPRESA WHERE EMP_CNPJ = @EMP_CNPJ ");

                SqlCommand cmd = new SqlCommand(sql.ToString(), conexao);

                // The CNPJ is sent as a VarChar parameter instead of being spliced into the SQL
                // text.
                cmd.Parameters.Add("@EMP_CNPJ", System.Data.SqlDbType.VarChar).Value = string.Format("{0}", empresa);

                conexao.Open();

                SqlDataReader rdr = cmd.ExecuteReader();

                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {
                        // If several rows match, each Read overwrites these fields, so the last
                        // row's values are returned.
                        retorno.EMP_CNPJ = rdr["EMP_CNPJ"].ToString();
                        retorno.EMP_NOME = rdr["EMP_NOME"].ToString();
                    }
                }
            }
            finally
            {
                // Close runs even when Open or the query throws, freeing the connection for the
                // next call while the exception still propagates.
                conexao.Close();
            }

            return retorno;
        }

        /// <summary>
        /// Pega a logomarca da empresa
        /// </summary>
        public byte[] GetLogoEmpresa(string empresa)
        {
            byte[] logo = null;

            try
            {
                StringBuilder sql = new StringBuilder();

                // The procedure's result set must include an EMP_LOGOTIPO column, which is read
                // below.
                sql.Append("EXEC dbo.SP_EMP_LOGOMARCA @EMP_CNPJ, 'L' ");

                SqlCommand cmd = new SqlCommand(sql.ToString(), conexao);

                cmd.Parameters.Add("@EMP_CNPJ", System.Data.SqlDbType.VarChar).Value = string.Format("{0}", empresa);

                conexao.Open();

                SqlDataReader rdr = cmd.ExecuteReader();

                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {
                        // A NULL EMP_LOGOTIPO gives no logo (null). With several rows, the last
                        // logo wins.
                        logo = rdr["EMP_LOGOTIPO"] as byte[];
                    }
                }
            }
            finally
            {
                conexao.Close();
            }

            // Stays null when the procedure returns no rows.
            return logo;
        }
        #endregion
    }
}
