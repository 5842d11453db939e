/*
 * Holds the static settings that the host fills in before an integration, together with helpers
 * that mark which terminal lines went into an ERP document. The marking works in four steps: a #
 * temporary table is created on cDatabase's single connection, each line stamp is inserted into
 * it, ActualizaLinhas marks the matching u_Kapps_DossierLin rows as synced, and the table is
 * dropped. A # table lives only on the connection that created it. All four calls must therefore
 * run on cDatabase's one connection, and ERP_ConnectionString must not change between them,
 * because cDatabase opens a new connection when it does.
 */
using System;
using System.Data.SqlClient;
using MSSDUtils;

namespace KappsUtils
{
    public class cAppUtils
    {
        // Definições preenchidas pela aplicação anfitriã antes de cada integração
        public static string CODIGO_EMPRESA = "";
        public static string UTILIZADOR_ERP = "";
        public static string PASSWORD_ERP = "";
        public static string BDSISTEMA = "";
        public static int iPlataforma = 0;
        public static string sProcessIDSelecionado = "";
        public static string sTipoDoc = "";
        public static string sSeccao = "";
        public static string sDocTipo = "";
        public static string sFecha = "";
        public static string sCFType = "";
        public static string sInternalStamp = "";
        public static string sTerminalID = "";
        public static string sUserIntegracao = "";
        public static bool bLinhaComentario = false;
        public static bool bLinhaEspecial = false;
        public static bool bLinhaPortes = false;
        public static bool bNumerosSerieGrelha = false;
        public static int iImprimeDocumento = 0;
        public static int iNumeroCopias = 0;
        public static string sNomeReport = "";

        /// <summary>
        /// Creates a #temporary table (StampLin, Serial) on cDatabase's connection and gives its name.
        /// </summary>
        public static string CriaTabelaTemporaria()
        {
            // Format N gives 32 hex digits with no hyphens or braces, so each call yields a
            // distinct name that is also a valid # table identifier.
            string sTabela = "#Kapps" + Guid.NewGuid().ToString("N");
            string sMsg;

            // cDatabase hands errors back in sMsg, but these helpers throw instead, so a failed
            // step stops the caller at that point.
            cDatabase.ERP_RunQryNoResult("CREATE TABLE " + sTabela + "(StampLin varchar(50), Serial varchar(50))", out sMsg);

            if (sMsg != "")
                throw new Exception(sMsg);

            return sTabela;
        }

        public static void InsereStampTabelaTemporaria(string sStamp, string sTabela)
        {
            string sMsg;

            // Only StampLin is filled and the Serial column stays NULL. Inserting the same stamp
            // twice adds two rows, but the IN in ActualizaLinhas matches that line only once.
            cDatabase.ERP_RunQryNoResult("INSERT INTO " + sTabela + "(StampLin) VALUES(@StampLin)", out sMsg, new SqlParameter("@StampLin", sStamp));

            if (sMsg != "")
                throw new Exception(sMsg);
        }

        public static void EliminaTabelaTemporaria(string sTabela)
        {
            string sMsg;

            cDatabase.ERP_RunQryNoResult("DROP TABLE " + sTabela, out sMsg);
        }

        /// <summary>
        /// Marks the terminal rows whose StampLin is in the table as integrated into the ERP
        /// document sDocumento ("type series/number") with the given ID.
        /// </summary>
        public static void ActualizaLinhas(string sDocumento, string sTabela, string sID)
        {
            string sMsg;

            // Syncr 'S' removes these rows from Program's pending-lines query, which filters on
            // Syncr <> 'S'. SyncrDate = GETDATE() is what lets Program find the most recently
            // integrated document.
            cDatabase.ERP_RunQryNoResult("UPDATE u_Kapps_DossierLin SET Syncr = 'S', Status = 'C', SyncrDate = GETDATE(), SyncrUser = @SyncrUser, "
                                         + "ERPDocument = @ERPDocument, ERPDocumentID = @ERPDocumentID "
                                         + "WHERE StampLin IN (SELECT StampLin FROM " + sTabela + ")", out sMsg,
                                         new SqlParameter("@SyncrUser", sUserIntegracao), new SqlParameter("@ERPDocument", sDocumento),
                                         new SqlParameter("@ERPDocumentID", sID));

            if (sMsg != "")
                throw new Exception(sMsg);
        }

        /// <summary>
        /// Adds a row to u_Kapps_Log and gives the SQL it ran in sQuery.
        /// </summary>
        public static void AddLog(string sTipo, string sTexto, int iNivel, out string sQuery, bool bErro)
        {
            string sMsg;

            // sQuery holds the parameterized text with its @ names, not the values that were
            // inserted.
            sQuery = "INSERT INTO u_Kapps_Log(LogType, LogMessage, LogLevel, LogError, LogDate) VALUES(@LogType, @LogMessage, @LogLevel, @LogError, GETDATE())";

            cDatabase.ERP_RunQryNoResult(sQuery, out sMsg, new SqlParameter("@LogType", sTipo), new SqlParameter("@LogMessage", sTexto),
                                         new SqlParameter("@LogLevel", iNivel), new SqlParameter("@LogError", bErro));
        }
    }
}
