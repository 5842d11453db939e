/*
 * Builds a new company database in its own temporary folder for each test and fills it from the
 * two schema scripts and a fixed set of reference rows. It then sets the static cAppUtils values
 * that the integration reads, sends console output to a writer, initialises the API and opens
 * company T. The helpers run SQL, add terminal lines, list the pending lines in a fixed order,
 * summarise each line's sync marks and check that no temporary tables are left. Dispose releases
 * the API before closing the company. These globals and the console belong to the whole process,
 * which is why the assembly turns off test parallelization.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using ErpBS100;
using StdBE100;
using KappsUtils;
using MSSDUtils;
using Xunit;
using P10 = Primavera10.Primavera10;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Primavera10.Tests
{
    // A company database made from src/Kapps.sql, stubs/Erp.sql and the test's rows, opened as the
    // host does it: cDatabase pointed at it, cAppUtils set, pInitAPI.
    public class Empresa : IDisposable
    {
        /// <summary>
        /// Sort order used by Pendentes, so that rows equal in all of these columns come out next
        /// to each other.
        /// </summary>
        public const string Ordem = " ORDER BY StampBo, StampBi, Ref, Lot, Warehouse, WarehouseOut, Location, Serial, QtyUM, Qty2UM, LinUserField1, LinUserField2, LinUserField3";

        /// <summary>
        /// Reference rows the tests count on: item X has 10 in stock in W1, serial U1 carries the
        /// id ID-U1, and item P has serials P1 to P3 in W1.
        /// </summary>
        const string Dados = @"
            INSERT INTO u_Kapps_Processes VALUES (1, 'STORE IN'), (2, 'PICKING');
            INSERT INTO DocumentosVenda VALUES ('FA', 2), ('VGR', 1);
            INSERT INTO DocumentosCompra VALUES ('VGR', 1), ('ECF', 0);
            INSERT INTO DocumentosInternos VALUES ('ECL', 1, 1, 0), ('EFO', 1, 0, 1), ('INT', 1, 0, 0);
            INSERT INTO DocumentosStk VALUES ('SAI', 2);
            INSERT INTO INV_DocumentosTransferencia VALUES ('TRA', 0), ('TRX', 1);
            INSERT INTO Fornecedores VALUES ('F1', 'Fornecedor Um', 'Rua A', 'Braga', '4700', '501', '2');
            INSERT INTO Clientes VALUES ('C1', 'Cliente Um', 'Rua B', 'Porto', '4000', '502', '3');
            INSERT INTO TiposArtigo VALUES ('3', '10');
            INSERT INTO Artigo VALUES ('A', 'Artigo A', 'UN', '3'), ('B', 'Artigo B', 'UN', '3'), ('S', 'Artigo S', 'UN', '3'),
                ('P', 'Artigo P', 'UN', '3'), ('X', 'Artigo X', 'UN', '3'), ('Y', 'Artigo Y', 'UN', '3'), ('Z', 'Artigo Z', 'UN', '3');
            INSERT INTO ArtigoArmazem VALUES ('X', 'W1', 'W1', 10);
            INSERT INTO INV_EstadosInventario VALUES ('DISP', 'Disponível');
            INSERT INTO LinhasNumSerie VALUES ('ID-U1', 'U1', 'C', 1);
            INSERT INTO ArtigoNumSerie VALUES ('P', 'W1', 'P1'), ('P', 'W1', 'P2'), ('P', 'W1', 'P3');";

        /// <summary>
        /// Receives everything the code under test writes to Console, such as the "Impressão:"
        /// lines the print tests look for.
        /// </summary>
        public StringWriter Consola = new StringWriter();
        public ErpBS Erp = new ErpBS();

        public Empresa(string sDocTipo = "DSO", string sTipoDoc = "VGR")
        {
            // A GUID in the folder name means every test starts from an empty database file.
            string sPasta = Path.Combine(Path.GetTempPath(), "kapps-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(sPasta);
            ErpBS.PastaEmpresas = sPasta;
            cDatabase.ERP_ConnectionString = "Data Source=" + Path.Combine(sPasta, "T.db");
            // The three scripts run as one batch, and the script files are read from the working
            // directory.
            Sql(File.ReadAllText("Kapps.sql") + File.ReadAllText("Erp.sql") + Dados);

            cAppUtils.CODIGO_EMPRESA = "T";
            cAppUtils.sUserIntegracao = "kapps";
            cAppUtils.sTerminalID = "1";
            cAppUtils.sProcessIDSelecionado = "2";
            cAppUtils.sTipoDoc = sTipoDoc;
            cAppUtils.sSeccao = "A";
            cAppUtils.sDocTipo = sDocTipo;
            cAppUtils.sFecha = "";
            cAppUtils.sInternalStamp = "";
            cAppUtils.bLinhaComentario = cAppUtils.bLinhaEspecial = cAppUtils.bLinhaPortes = cAppUtils.bNumerosSerieGrelha = false;
            // Value 1 makes the integration print; the tests that set 2 expect no "Impressão"
            // output.
            cAppUtils.iImprimeDocumento = 1;
            cAppUtils.iNumeroCopias = 1;
            cAppUtils.sNomeReport = "M";
            // The console is redirected before pInitAPI, so startup output is captured too.
            Console.SetOut(Consola);

            string sMsg;
            Assert.True(P10.pInitAPI(out sMsg), sMsg);
            Erp.AbreEmpresaTrabalho(StdBETipos.EnumTipoPlataforma.tpEmpresarial, "T", "", "", StdBETipos.EmunTipoLigacao.Default, null, "", true);
        }

        /// <summary>
        /// Fails the test as soon as the query returns a message, and gives back the result, which
        /// can be empty for statements that return no rows.
        /// </summary>
        public DataTable Sql(string sSql)
        {
            string sMsg;
            DataTable dt = cDatabase.ERP_RunQryWithResult(sSql, out sMsg);
            Assert.Equal("", sMsg);
            return dt;
        }

        // A terminal row of u_Kapps_DossierLin; more columns and values may follow
        public void Linha(string sStamp, string sRef, double dQty, string sColunas = "", string sValores = "")
        {
            // sColunas and sValores each start with ", " so they extend both lists, and values are
            // not escaped. Qty and Qty2 use the invariant culture and are equal, so Linha("D1",
            // "A", 2.5) stores 2.5 and 2.5 in UN.
            Sql("INSERT INTO u_Kapps_DossierLin (StampLin, TerminalID, EntityNumber, Ref, Qty, Qty2, QtyUM, Qty2UM, Warehouse, MovDate" + sColunas
                + ") VALUES ('" + sStamp + "', 1, 'F1', '" + sRef + "', " + dQty.ToString(CultureInfo.InvariantCulture) + ", " + dQty.ToString(CultureInfo.InvariantCulture) + ", 'UN', 'UN', 'W1', '2026-12-14 10:00:00'" + sValores + ")");
        }

        public DataTable Pendentes()
        {
            // Only terminal 1's rows that are not yet synchronised ('S'), in Ordem's order.
            return Sql("SELECT * FROM u_Kapps_DossierLin WHERE TerminalID = 1 AND Syncr <> 'S'" + Ordem);
        }

        public string Marcas()
        {
            DataTable dt = Sql("SELECT Syncr, Status, SyncrUser, ERPDocument FROM u_Kapps_DossierLin ORDER BY StampLin");
            string sMarcas = "";
            foreach (DataRow row in dt.Rows)
            {
                // A NULL column prints as empty text, so each row reads like "S C kapps VGR A/1;".
                sMarcas += row[0] + " " + row[1] + " " + row[2] + " " + row[3] + ";";
            }
            return sMarcas;
        }

        public void SemTabelasTemporarias()
        {
            // An empty temp schema shows that no #table created during an integration was left
            // behind.
            Assert.Empty(Sql("SELECT name FROM sqlite_temp_master").Rows);
        }

        public void Dispose()
        {
            // The API is released before the company is closed.
            P10.pDisposeAPI();
            Erp.FechaEmpresaTrabalho();
        }
    }
}
