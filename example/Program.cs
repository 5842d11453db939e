// The host integrator's part, played by a console program: it points cDatabase at the company
// database (made when missing), sets cAppUtils, integrates what terminal 1 captured, or a stock
// count, and prints the outcome and the document the ERP now holds.
// Arguments: [document type or count stamp, default VGR] [company, default DEMO]
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using ErpBS100;
using StdBE100;
using BasBE100;
using CmpBE100;
using IntBE100;
using InvBE100;
using KappsUtils;
using MSSDUtils;
using P10 = Primavera10.Primavera10;

namespace Exemplo
{
    class Program
    {
        static int Main(string[] args)
        {
            // The first argument is first tried as a Stamp of u_Kapps_StockDocs. Only when no
            // header matches is it used as the document type, so with no arguments VGR goes down
            // the documents path.
            string sDocumento = args.Length > 0 ? args[0] : "VGR";
            string sEmpresa = args.Length > 1 ? args[1] : "DEMO";
            string sMsg;

            // A base de dados da empresa DEMO, criada quando falta, fica ao lado do programa
            string sPasta = AppContext.BaseDirectory;
            string sFicheiro = Path.Combine(sPasta, "DEMO.db");
            // This is read before any query touches the database, so the three scripts run only
            // for a file that was absent when the program started.
            bool bNova = !File.Exists(sFicheiro);

            ErpBS.PastaEmpresas = sPasta;
            // cDatabase is fixed on DEMO.db, while ErpBS opens the company argument plus .db from
            // the same folder. The two use one file only when the company is DEMO.
            cDatabase.ERP_ConnectionString = "Data Source=" + sFicheiro;

            if (bNova)
            {
                // The scripts run in this order, and the first one that reports an error ends the
                // program with exit code 1.
                foreach (string sScript in new string[] { "Kapps.sql", "Erp.sql", "Exemplo.sql" })
                {
                    cDatabase.ERP_RunQryNoResult(File.ReadAllText(Path.Combine(sPasta, sScript)), out sMsg);
                    if (sMsg != "")
                    {
                        Console.WriteLine(sScript + ": " + sMsg);
                        return 1;
                    }
                }
            }

            cAppUtils.CODIGO_EMPRESA = sEmpresa;
            cAppUtils.UTILIZADOR_ERP = "demo";
            cAppUtils.sUserIntegracao = "kapps";
            // Terminal 1 is also the filter of the pending-lines query on the documents path.
            cAppUtils.sTerminalID = "1";
            cAppUtils.sProcessIDSelecionado = "1";
            cAppUtils.sTipoDoc = sDocumento;
            cAppUtils.sSeccao = "A";
            cAppUtils.sDocTipo = "DSO";
            cAppUtils.iImprimeDocumento = 1;
            cAppUtils.iNumeroCopias = 1;
            cAppUtils.sNomeReport = "GUIA";

            // On failure nothing has been integrated, and the program returns before pDisposeAPI
            // is reached.
            if (!P10.pInitAPI(out sMsg))
            {
                Console.WriteLine("Não integrado: " + sMsg);
                return 1;
            }

            bool bOk;
            string sCFType = "";
            // These three flags start false because the count path never calls pTipoDocIntegrar.
            // With all three false, the display below falls through to the inventory branch.
            bool bVendas, bEncomendas, bCompras = false, bInternos = false, bStock = false;
            string sSQL;

            // A header row for the argument marks a stock count; no row sends control to the
            // documents path. A NULL CabKey gives "" through DBNull.ToString, so it counts as a
            // new count.
            DataTable dtCab = cDatabase.ERP_RunQryWithResult("SELECT * FROM u_Kapps_StockDocs WHERE Stamp = @Stamp", out sMsg, new SqlParameter("@Stamp", sDocumento));

            if (dtCab.Rows.Count > 0)
            {
                // Contagem de inventário: sem CabKey é nova (tipo 2), com CabKey edita a do ERP (tipo 1)
                int iTipoContagem = dtCab.Rows[0]["CabKey"].ToString() == "" ? 2 : 1;
                cAppUtils.sInternalStamp = sDocumento;

                // Ao ERP segue só o cabeçalho ainda pendente
                dtCab = cDatabase.ERP_RunQryWithResult("SELECT * FROM u_Kapps_StockDocs WHERE Stamp = @Stamp AND Syncr <> 'S'", out sMsg, new SqlParameter("@Stamp", sDocumento));
                // Lines belong to the count through either stamp column. In SQL a NULL Syncr fails
                // <> 'S', so such lines are left out along with the synced ones.
                DataTable dtLin = cDatabase.ERP_RunQryWithResult("SELECT * FROM u_Kapps_StockLines WHERE (InternalStampDoc = @Stamp OR OrigStampHeader = @Stamp) AND Syncr <> 'S'",
                                                                 out sMsg, new SqlParameter("@Stamp", sDocumento));

                bOk = P10.pInventario(dtCab, dtLin, iTipoContagem, out sMsg);
                // The inventory header with the highest NumDoc is read back as the one just
                // written.
                sSQL = "SELECT TOP 1 Id FROM INV_CabecInventarios ORDER BY NumDoc DESC";
            }
            else
            {
                P10.pTipoDocIntegrar(out sCFType, out bVendas, out bEncomendas, out bCompras, out bInternos, out bStock, out sMsg);
                cAppUtils.sCFType = sCFType;

                // As linhas pendentes do terminal, pela ordem em que pDocCompras junta as iguais
                DataTable dttable = cDatabase.ERP_RunQryWithResult("SELECT * FROM u_Kapps_DossierLin WHERE TerminalID = @TerminalID AND Syncr <> 'S' "
                                                                   + "ORDER BY StampBo, StampBi, Ref, Lot, Warehouse, WarehouseOut, Location, Serial, QtyUM, Qty2UM, "
                                                                   + "LinUserField1, LinUserField2, LinUserField3", out sMsg, new SqlParameter("@TerminalID", cAppUtils.sTerminalID));

                // Only one module is chosen: if more than one flag were set, compras is taken over
                // internos, and internos over stock.
                if (bCompras)
                    bOk = P10.pDocCompras(dttable, "", "", "", "", "", "", out sMsg);
                else if (bInternos)
                    bOk = P10.PDocInternos(dttable, "", "", "", "", "", "", out sMsg);
                else if (bStock)
                    bOk = P10.pDocStock(dttable, "", "", "", "", "", "", out sMsg);
                else
                {
                    bOk = false;
                    sMsg = "O tipo de documento " + sDocumento + " não é de compras, internos, stock ou inventário";
                }

                // cAppUtils.ActualizaLinhas stamps integrated lines with GETDATE(), so the line
                // synced last carries the ERP document just made.
                sSQL = "SELECT TOP 1 ERPDocumentID FROM u_Kapps_DossierLin WHERE Syncr = 'S' ORDER BY SyncrDate DESC";
            }

            // The API is released before bOk is checked, so it is freed on both success and
            // failure.
            P10.pDisposeAPI();

            if (!bOk)
            {
                Console.WriteLine("Não integrado: " + sMsg);
                return 1;
            }

            Console.WriteLine("Integrado");

            // This takes the first column of the first row as text: a document ID on the documents
            // path, or an inventory Id on the count path.
            string sId = cDatabase.ERP_RunQryWithResult(sSQL, out sMsg).Rows[0][0].ToString();

            // O documento como ficou no ERP
            ErpBS oErp = new ErpBS();
            // In ErpBS this opens the company argument plus .db from ErpBS.PastaEmpresas, and it
            // throws when that file is missing.
            oErp.AbreEmpresaTrabalho(StdBETipos.EnumTipoPlataforma.tpEmpresarial, sEmpresa, "", "", StdBETipos.EmunTipoLigacao.Default, null, "DEFAULT", true);

            if (bCompras)
            {
                CmpBEDocumentoCompra myDoc = oErp.Compras.Documentos.EditaID(sId);
                Console.WriteLine(myDoc.Tipodoc + " " + myDoc.Serie + "/" + myDoc.NumDoc + "  " + myDoc.Entidade + " " + myDoc.Nome);
                foreach (CmpBELinhaDocumentoCompra myLin in myDoc.Linhas)
                    MostraLinha(myLin.Artigo, myLin.Quantidade, myLin.Unidade, myLin.Armazem, myLin.Lote, myLin.NumerosSerie);
            }
            else if (bInternos)
            {
                IntBEDocumentoInterno myDoc = oErp.Internos.Documentos.EditaID(sId);
                Console.WriteLine(myDoc.Tipodoc + " " + myDoc.Serie + "/" + myDoc.NumDoc + "  " + myDoc.Entidade + " " + myDoc.Nome);
                foreach (IntBELinhaDocumentoInterno myLin in myDoc.Linhas)
                    MostraLinha(myLin.Artigo, myLin.Quantidade, myLin.Unidade, myLin.Armazem, myLin.Lote, myLin.NumerosSerie);
            }
            else if (bStock)
            {
                InvBEDocumentoTransf myDoc = oErp.Inventario.Transferencias.EditaID(sId);
                Console.WriteLine(myDoc.Tipodoc + " " + myDoc.Serie + "/" + myDoc.NumDoc);
                // Each origin line is shown with its own warehouse and that of its first
                // destination line; the serial numbers printed are the destination's.
                foreach (InvBELinhaOrigemTransf myLin in myDoc.LinhasOrigem)
                    MostraLinha(myLin.Artigo, myLin.Quantidade, myLin.Unidade, myLin.Armazem + " > " + myLin.LinhasDestino[0].Armazem, myLin.Lote, myLin.LinhasDestino[0].NumerosSerie);
            }
            else
            {
                // This branch is reached only on the count path, because the documents path with
                // no module flag has already returned. ErpBS parses this Id text as a Guid.
                InvBEInventario myInv = oErp.Inventario.Inventarios.EditaID(sId);
                Console.WriteLine("Inventário " + myInv.NumDoc + "  " + myInv.Descricao + "  estado " + myInv.EstadoDoc);
                foreach (InvBELinhaInventario myLin in myInv.Linhas)
                    MostraLinha(myLin.Artigo, myLin.QtdStock, myLin.Unidade, myLin.Localizacao, myLin.Lote, myLin.NumerosSerieStock);
            }

            // In ErpBS, closing writes the company's in-memory documents, series and lots to
            // ErpDados, where the next run reads them.
            oErp.FechaEmpresaTrabalho();
            return 0;
        }

        /// <summary>
        /// Serial numbers are joined with commas, so a line without any prints an empty list. The
        /// quantity is printed in the current culture's number format.
        /// </summary>
        static void MostraLinha(string sArtigo, double dQuantidade, string sUnidade, string sArmazem, string sLote, BasBENumerosSerie NrSeries)
        {
            Console.WriteLine("  " + sArtigo + "  " + dQuantidade + " " + sUnidade + "  armazém " + sArmazem + "  lote " + sLote
                              + "  séries " + string.Join(",", NrSeries.Select(n => n.NumeroSerie)));
        }
    }
}
