using System;
using System.Data;
using System.Data.SqlClient;

namespace MSSDUtils
{
    public class cDatabase
    {
        // Ligação à base de dados da empresa no ERP, definida pela aplicação anfitriã
        public static string ERP_ConnectionString = "";

        // Uma só ligação aberta durante a sessão: as tabelas temporárias (#) vivem nela
        static SqlConnection ERP_Connection = null;

        static SqlCommand ERP_Command(string sQuery, SqlParameter[] aParametros)
        {
            if (ERP_Connection == null || ERP_Connection.ConnectionString != ERP_ConnectionString)
            {
                if (ERP_Connection != null)
                    ERP_Connection.Close();

                ERP_Connection = new SqlConnection(ERP_ConnectionString);
                ERP_Connection.Open();
            }

            SqlCommand cmd = new SqlCommand(sQuery, ERP_Connection);
            cmd.Parameters.AddRange(aParametros);
            return cmd;
        }

        /// <summary>
        /// Runs a query and gives its rows, or null with the error in sMsg.
        /// </summary>
        public static DataTable ERP_RunQryWithResult(string sQuery, out string sMsg, params SqlParameter[] aParametros)
        {
            sMsg = "";
            try
            {
                DataTable dtabela = new DataTable();
                new SqlDataAdapter(ERP_Command(sQuery, aParametros)).Fill(dtabela);
                return dtabela;
            }
            catch (Exception ex)
            {
                sMsg = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Runs a statement. An error comes back in sMsg.
        /// </summary>
        public static void ERP_RunQryNoResult(string sQuery, out string sMsg, params SqlParameter[] aParametros)
        {
            sMsg = "";
            try
            {
                ERP_Command(sQuery, aParametros).ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                sMsg = ex.Message;
            }
        }
    }
}
