/*
 * Runs the static Primavera10 entry points against a fresh Empresa in each test: classifying the
 * document type, setting header and user fields, integrating purchases (DSO and DCO), internal
 * documents, stock transfers and inventory counts, and printing. Each test adds rows to
 * u_Kapps_DossierLin or the stock tables with SQL and changes the cAppUtils globals. It then calls
 * the entry point and reads back the ERP document and the sync marks. Document lines are squeezed
 * into one joined string, so that a single comparison checks line order, merging, quantities,
 * units, lots and serials.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using BasBE100;
using CmpBE100;
using IntBE100;
using InvBE100;
using StdBE100;
using VndBE100;
using KappsUtils;
using Xunit;
using P10 = Primavera10.Primavera10;

namespace Primavera10.Tests
{
    public class Primavera10Tests
    {
        /// <summary>
        /// Gives "number/module" pairs joined by commas, for example "N1/C,N2/C".
        /// </summary>
        static string Series(BasBENumerosSerie NrSeries)
        {
            return string.Join(",", NrSeries.Select(n => n.NumeroSerie + "/" + n.Modulo));
        }

        [Fact]
        public void AbreEFechaAEmpresa_EFalhaParaUmaEmpresaQueNaoExiste()
        {
            string sMsg;
            using (new Empresa())
            {
                // Calling pDisposeAPI twice in a row must not throw. The using block ends with a
                // third call after the re-initialisation.
                P10.pDisposeAPI();
                P10.pDisposeAPI();

                // An unknown company code makes pInitAPI return false and report the company it
                // could not open.
                cAppUtils.CODIGO_EMPRESA = "XPTO";
                Assert.False(P10.pInitAPI(out sMsg));
                Assert.Equal("Abrir empresa : A empresa XPTO não existe", sMsg);

                // Puts back code T so that the next init works and Empresa.Dispose closes
                // normally.
                cAppUtils.CODIGO_EMPRESA = "T";
                Assert.True(P10.pInitAPI(out sMsg), sMsg);
            }
        }

        /// <summary>
        /// VGR appears in both the sales and the purchase tables, and the selected process decides
        /// which one applies: process 2 gives C and sales, process 1 gives F and purchases. TRX,
        /// which is in the transfer table, and NADA, which is in no table, both give an empty type
        /// and no family.
        /// </summary>
        [Theory]
        [InlineData("2", "FA", "C", "Vendas")]
        [InlineData("2", "VGR", "C", "Vendas")]
        [InlineData("1", "VGR", "F", "Compras")]
        [InlineData("2", "ECL", "C", "Internos")]
        [InlineData("2", "EFO", "F", "Internos")]
        [InlineData("2", "INT", "I", "Internos")]
        [InlineData("2", "SAI", "S", "Stock")]
        [InlineData("2", "TRA", "S", "Stock")]
        [InlineData("2", "TRX", "", "")]
        [InlineData("2", "NADA", "", "")]
        public void ClassificaOTipoDeDocumento(string sProcesso, string sTipoDoc, string sEsperado, string sFamilia)
        {
            using (new Empresa("DSO", sTipoDoc))
            {
                // Set after the constructor, which always selects process 2.
                cAppUtils.sProcessIDSelecionado = sProcesso;
                string sCFType, sMsg;
                bool bVendas, bEncomendas, bCompras, bInternos, bStock;
                P10.pTipoDocIntegrar(out sCFType, out bVendas, out bEncomendas, out bCompras, out bInternos, out bStock, out sMsg);

                Assert.Equal(sEsperado, sCFType);
                // The sales family needs both flags. For every other family at least one of them
                // must be false.
                Assert.Equal(sFamilia == "Vendas", bVendas && bEncomendas);
                Assert.Equal(sFamilia == "Compras", bCompras);
                Assert.Equal(sFamilia == "Internos", bInternos);
                Assert.Equal(sFamilia == "Stock", bStock);
            }
        }

        /// <summary>
        /// Field names match whatever their case ("nome" sets Nome), and text is converted to the
        /// header property's type: a date, an integer, "1,25" to 1.25, and "1" to true.
        /// </summary>
        [Fact]
        public void InsereCamposDoCabecalhoEDeUtilizador()
        {
            VndBEDocumentoVenda myDoc = new VndBEDocumentoVenda();
            StdBECampos campos = new StdBECampos();
            campos.Insere(new StdBECampo { Nome = "CDU_Obs" });

            Assert.True(P10.InsereCampoUtilizador(myDoc, campos, "nome", "Cliente X"));
            P10.InsereCampoUtilizador(myDoc, campos, "DataDoc", "2026-12-14");
            P10.InsereCampoUtilizador(myDoc, campos, "NumDoc", "7");
            P10.InsereCampoUtilizador(myDoc, campos, "Cambio", "1,25");
            P10.InsereCampoUtilizador(myDoc, campos, "Fechado", "1");
            P10.InsereCampoUtilizador(myDoc, campos, "CDU_Obs", "urgente");
            // An empty value leaves the Nome already set by the first call unchanged.
            P10.InsereCampoUtilizador(myDoc, campos, "Nome", "");

            Assert.Equal("Cliente X", myDoc.Nome);
            Assert.Equal(new DateTime(2026, 12, 14), myDoc.DataDoc);
            Assert.Equal(7, myDoc.NumDoc);
            Assert.Equal(1.25, myDoc.Cambio);
            Assert.True(myDoc.Fechado);
            Assert.Equal("urgente", campos["CDU_Obs"].Valor);
            // A CDU_ name missing from the collection throws instead of returning false.
            Assert.ThrowsAny<Exception>(() => P10.InsereCampoUtilizador(myDoc, campos, "CDU_Falta", "x"));
        }

        [Fact]
        public void CompraDSO_JuntaLinhasIguaisSeguidas_ConverteUnidades_CriaLotes_MarcaEImprime()
        {
            // Running under pt-PT, where the comma is the decimal separator, checks that
            // quantities and SQL do not depend on the current culture. The finally block puts the
            // culture back.
            CultureInfo culturaAnterior = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("pt-PT");
            try
            {
                using (Empresa e = new Empresa())
                {
                    string sMsg;
                    // With no lines, the call fails with a message and, as the next check shows,
                    // still drops its temporary tables.
                    Assert.False(P10.pDocCompras(e.Pendentes(), "", "", "", "", "", "", out sMsg));
                    Assert.Equal("Documento sem linhas", sMsg);
                    e.SemTabelasTemporarias();

                    // D1 and D2 are equal and follow each other in Ordem, so they become one line
                    // of A with quantity 5. D4 differs only in Location and stays a separate line.
                    e.Linha("D1", "A", 2.5);
                    e.Linha("D2", "A", 2.5);
                    e.Linha("D3", "B", 24, ", Lot, ProductionDate, Validade", ", 'L1', '2026-12-01', '2027-06-30'");
                    // D3 is 24 UN counted as 2 CX, so the line goes in as 2 CX with conversion
                    // factor 12 (24 / 2).
                    e.Sql("UPDATE u_Kapps_DossierLin SET Qty2 = 2, Qty2UM = 'CX' WHERE StampLin = 'D3'");
                    e.Linha("D4", "A", 1, ", Location", ", 'W1.2'");

                    Assert.True(P10.pDocCompras(e.Pendentes(), "", "", "", "", "", "", out sMsg), sMsg);

                    DataTable dt = e.Sql("SELECT DISTINCT ERPDocumentID FROM u_Kapps_DossierLin");
                    CmpBEDocumentoCompra myDoc = e.Erp.Compras.Documentos.EditaID(dt.Rows[0][0].ToString());
                    Assert.Equal(1, myDoc.NumDoc);
                    Assert.Equal("Fornecedor Um", myDoc.Nome);
                    // Lines without a Location show W1 as their location, the same as the
                    // warehouse.
                    Assert.Equal("A 5 UN W1 W1|A 1 UN W1 W1.2|B 2 CX W1 W1 L1 12",
                                 string.Join("|", myDoc.Linhas.Select(l => l.Artigo + " " + l.Quantidade.ToString(CultureInfo.InvariantCulture) + " " + l.Unidade + " "
                                                                           + l.Armazem + " " + l.Localizacao + (l.Lote == "" ? "" : " " + l.Lote + " " + l.FactorConv))));
                    // The lot is created with the Validade given on the terminal line.
                    Assert.Equal(new DateTime(2027, 6, 30), e.Erp.Inventario.ArtigosLotes.DaValidadeLote("B", "L1"));
                    // Every source row, merged or not, is marked as synced by user kapps with the
                    // document VGR A/1, series A being sSeccao.
                    Assert.Equal("S C kapps VGR A/1;S C kapps VGR A/1;S C kapps VGR A/1;S C kapps VGR A/1;", e.Marcas());
                    Assert.Contains("Impressão: VGR A/1, 1 cópia(s), mapa M", e.Consola.ToString());
                    e.SemTabelasTemporarias();
                }
            }
            finally
            {
                CultureInfo.CurrentCulture = culturaAnterior;
            }
        }

        /// <summary>
        /// With bNumerosSerieGrelha set, each line's serials come from u_Kapps_Serials by its
        /// StampLin. G2 has none at first, so the whole document fails.
        /// </summary>
        [Fact]
        public void CompraDSO_SeriesEmGrelhaTemDeSerTantasQuantasAQuantidade()
        {
            using (Empresa e = new Empresa())
            {
                cAppUtils.bNumerosSerieGrelha = true;
                cAppUtils.iImprimeDocumento = 2;
                e.Linha("G1", "S", 1, ", TipoNumeroSerie", ", 1");
                e.Linha("G2", "S", 1, ", TipoNumeroSerie", ", 1");
                e.Sql("INSERT INTO u_Kapps_Serials VALUES ('G1', 'N1')");

                string sMsg;
                Assert.False(P10.pDocCompras(e.Pendentes(), "", "", "", "", "", "", out sMsg));
                Assert.Equal("Não existêm números de série disponiveis do artigo S quantidade 1", sMsg);
                // After the failure both rows are still pending, so nothing was marked.
                Assert.Equal(2, e.Pendentes().Rows.Count);
                e.SemTabelasTemporarias();

                e.Sql("INSERT INTO u_Kapps_Serials VALUES ('G2', 'N2')");
                Assert.True(P10.pDocCompras(e.Pendentes(), "", "", "", "", "", "", out sMsg), sMsg);

                CmpBEDocumentoCompra myDoc = e.Erp.Compras.Documentos.EditaID(e.Sql("SELECT ERPDocumentID FROM u_Kapps_DossierLin").Rows[0][0].ToString());
                Assert.Equal(1, myDoc.NumDoc);
                Assert.Equal("N1/C,N2/C", Series(myDoc.Linhas.GetEdita(1).NumerosSerie));
                Assert.DoesNotContain("Impressão", e.Consola.ToString());
            }
        }

        /// <summary>
        /// The order has an item line, a comment line (type 60) and a freight line (type 50). With
        /// sFecha "F" and the three special-line flags set, the receipt should close the order and
        /// copy its comment and freight lines.
        /// </summary>
        [Fact]
        public void CompraDCO_TransformaAEncomenda_FechaACopiaComentariosEPortes_EUmaFalhaFicaNoLog()
        {
            using (Empresa e = new Empresa("DCO"))
            {
                CmpBEDocumentoCompra myEnc = new CmpBEDocumentoCompra { Tipodoc = "ECF", Serie = "A", NumDoc = 1, Entidade = "F1", Nome = "Nome da encomenda", DataDoc = new DateTime(2026, 12, 1) };
                myEnc.Linhas.Insere(new CmpBELinhaDocumentoCompra { Artigo = "A", Quantidade = 10, Armazem = "W1" });
                myEnc.Linhas.Insere(new CmpBELinhaDocumentoCompra { TipoLinha = "60", Descricao = "Nota" });
                myEnc.Linhas.Insere(new CmpBELinhaDocumentoCompra { TipoLinha = "50", Descricao = "Portes", PrecUnit = 7.5 });
                e.Erp.Compras.Documentos.Actualiza(myEnc);

                cAppUtils.sFecha = "F";
                cAppUtils.bLinhaEspecial = cAppUtils.bLinhaComentario = cAppUtils.bLinhaPortes = true;
                cAppUtils.sInternalStamp = myEnc.ID;
                cAppUtils.iImprimeDocumento = 2;
                e.Linha("R1", "A", 4, ", StampBo, StampBi, Lot, Location", ", '" + myEnc.ID + "', '" + myEnc.ID + "*1', 'L9', 'W1.1'");

                string sMsg;
                // With TerminalID renamed, the listing query inside the integration fails.
                e.Sql("ALTER TABLE u_Kapps_DossierLin RENAME COLUMN TerminalID TO Terminal");
                // The whole table is passed here because Pendentes filters on TerminalID, which no
                // longer exists.
                Assert.False(P10.pDocCompras(e.Sql("SELECT * FROM u_Kapps_DossierLin"), "", "", "", "", "", "", out sMsg));
                // The failure leaves exactly one error row in u_Kapps_Log, and the order stays
                // open.
                Assert.Single(e.Sql("SELECT * FROM u_Kapps_Log WHERE LogType = 'Erro a listar os documentos' AND LogError = 1").Rows);
                Assert.False(e.Erp.Compras.Documentos.EditaID(myEnc.ID).Fechado);

                e.Sql("ALTER TABLE u_Kapps_DossierLin RENAME COLUMN Terminal TO TerminalID");
                Assert.True(P10.pDocCompras(e.Pendentes(), "", "", "", "", "", "", out sMsg), sMsg);

                CmpBEDocumentoCompra myDoc = e.Erp.Compras.Documentos.EditaID(e.Sql("SELECT ERPDocumentID FROM u_Kapps_DossierLin").Rows[0][0].ToString());
                // Built with the current culture's short date, like the comment line expected in
                // the document.
                string sEnc = "ECF A/N.º1 de " + myEnc.DataDoc.ToShortDateString();
                Assert.Equal("Nome da encomenda", myDoc.Nome);
                // Expected: a comment naming the order before and after the received item line,
                // which carries R1's location and lot, then the copied note and the freight line
                // at 7.5.
                Assert.Equal("60 " + sEnc + " 1|A 4 W1.1 L9|60 " + sEnc + " 1|60 Nota 0|50 Portes 7.5",
                             string.Join("|", myDoc.Linhas.Select(l => l.Artigo != "" ? l.Artigo + " " + l.Quantidade + " " + l.Localizacao + " " + l.Lote
                                                                                       : l.TipoLinha + " " + l.Descricao + " " + l.PrecUnit.ToString(CultureInfo.InvariantCulture))));
                myEnc = e.Erp.Compras.Documentos.EditaID(myEnc.ID);
                Assert.True(myEnc.Fechado);
                Assert.True(myEnc.Linhas.GetEdita(1).Fechado);
                Assert.Equal("L9", myEnc.Linhas.GetEdita(1).Lote);
                Assert.Equal("S C kapps VGR A/1;", e.Marcas());
            }
        }

        [Fact]
        public void DocumentoInterno_NumeraPelaSerieEPreencheAEntidade()
        {
            using (Empresa e = new Empresa("DSO", "ECL"))
            {
                string sCFType, sMsg;
                bool bVendas, bEncomendas, bCompras, bInternos, bStock;
                // The classification has to be run and stored in cAppUtils.sCFType before
                // PDocInternos is called.
                P10.pTipoDocIntegrar(out sCFType, out bVendas, out bEncomendas, out bCompras, out bInternos, out bStock, out sMsg);
                cAppUtils.sCFType = sCFType;

                e.Linha("I1", "A", 10);
                e.Linha("I2", "B", 1, ", Serial", ", 'U1'");
                // I1 is 10 UN counted as 2 CX, so it should go in as 2 CX with factor 5 (10 / 2),
                // and its entity C1 makes the document a client (C) document.
                e.Sql("UPDATE u_Kapps_DossierLin SET Qty2 = 2, Qty2UM = 'CX', EntityNumber = 'C1' WHERE StampLin = 'I1'");
                Assert.True(P10.PDocInternos(e.Pendentes(), "", "", "", "", "", "", out sMsg), sMsg);

                // A second run in the same series takes number 2, while I1 and I2 share document
                // A/1.
                e.Linha("I3", "A", 1);
                e.Sql("UPDATE u_Kapps_DossierLin SET EntityNumber = 'C1' WHERE StampLin = 'I3'");
                Assert.True(P10.PDocInternos(e.Pendentes(), "", "", "", "", "", "", out sMsg), sMsg);

                Assert.Equal("S C kapps ECL A/1;S C kapps ECL A/1;S C kapps ECL A/2;", e.Marcas());
                IntBEDocumentoInterno myDoc = e.Erp.Internos.Documentos.EditaID(e.Sql("SELECT ERPDocumentID FROM u_Kapps_DossierLin WHERE StampLin = 'I1'").Rows[0][0].ToString());
                Assert.Equal(1, myDoc.NumDoc);
                Assert.Equal("C Cliente Um", myDoc.TipoEntidade + " " + myDoc.Nome);
                Assert.Equal("A 2 CX 5", myDoc.Linhas.GetEdita(1).Artigo + " " + myDoc.Linhas.GetEdita(1).Quantidade + " " + myDoc.Linhas.GetEdita(1).Unidade + " " + myDoc.Linhas.GetEdita(1).FactorConv);
                // The serial U1 goes in with module N and the id ID-U1 from LinhasNumSerie.
                Assert.Equal("U1/N ID-U1", Series(myDoc.Linhas.GetEdita(2).NumerosSerie) + " " + myDoc.Linhas.GetEdita(2).NumerosSerie[0].IdNumeroSerie);
                Assert.Equal(2, e.Erp.Internos.Documentos.EditaID(e.Sql("SELECT ERPDocumentID FROM u_Kapps_DossierLin WHERE StampLin = 'I3'").Rows[0][0].ToString()).NumDoc);
            }
        }

        /// <summary>
        /// Rows are passed in StampLin order, not Ordem. K1 and K3 are not next to each other, yet
        /// they still join into A 5, and the grid serials of K2 and K4 join into S 2.
        /// </summary>
        [Fact]
        public void Transferencia_AgrupaAsLinhas_ComSeriesEmGrelhaDoStockEUnica()
        {
            using (Empresa e = new Empresa("DSO", "SAI"))
            {
                cAppUtils.bNumerosSerieGrelha = true;
                e.Linha("K1", "A", 2, ", WarehouseOut", ", 'W2'");
                e.Linha("K2", "S", 1, ", WarehouseOut, TipoNumeroSerie", ", 'W2', 1");
                e.Linha("K3", "A", 3, ", WarehouseOut", ", 'W2'");
                e.Linha("K4", "S", 1, ", WarehouseOut, TipoNumeroSerie", ", 'W2', 1");
                // The serials for K5 and K6, TipoNumeroSerie 2, come from item P's stock in W1
                // (P1, then P2). The two rows stay as separate lines because their LocationOut
                // values differ.
                e.Linha("K5", "P", 1, ", WarehouseOut, LocationOut, TipoNumeroSerie", ", 'W2', 'X', 2");
                e.Linha("K6", "P", 1, ", WarehouseOut, LocationOut, TipoNumeroSerie", ", 'W2', 'Y', 2");
                e.Linha("K7", "B", 1, ", WarehouseOut, Serial", ", 'W2', 'U1'");
                e.Sql("INSERT INTO u_Kapps_Serials VALUES ('K2', 'G1'), ('K4', 'G2')");

                string sMsg;
                Assert.True(P10.pDocStock(e.Sql("SELECT * FROM u_Kapps_DossierLin ORDER BY StampLin"), "", "", "", "", "", "", out sMsg), sMsg);

                InvBEDocumentoTransf myDoc = e.Erp.Inventario.Transferencias.EditaID(e.Sql("SELECT ERPDocumentID FROM u_Kapps_DossierLin").Rows[0][0].ToString());
                // Every line goes from W1 to W2, and the item lines without serials end in an
                // empty serial list.
                Assert.Equal("A 5 S W1>W2 |S 2 S W1>W2 G1/N,G2/N|P 1 S W1>W2 P1/N|P 1 S W1>W2 P2/N|B 1 S W1>W2 U1/N",
                             string.Join("|", myDoc.LinhasOrigem.Select(l => l.Artigo + " " + l.Quantidade + " " + l.TipoLinha + " " + l.Armazem + ">"
                                                                             + l.LinhasDestino[0].Armazem + " " + Series(l.LinhasDestino[0].NumerosSerie))));
                Assert.Equal("ID-U1", myDoc.LinhasOrigem[4].LinhasDestino[0].NumerosSerie[0].IdNumeroSerie);
                // All seven rows point at the one transfer SAI A/1.
                Assert.Equal(string.Concat(Enumerable.Repeat("S C kapps SAI A/1;", 7)), e.Marcas());
                e.SemTabelasTemporarias();
            }
        }

        /// <summary>
        /// A transfer that fails on an unknown serial leaves no temporary tables behind. The next
        /// transfer still takes number 1, so the failed attempt used up no number.
        /// </summary>
        [Fact]
        public void Transferencia_QueFalhaNaoImpedeAProxima()
        {
            using (Empresa e = new Empresa("DSO", "SAI"))
            {
                string sMsg;
                e.Linha("K1", "B", 1, ", WarehouseOut, Serial", ", 'W2', 'NAO'");
                Assert.False(P10.pDocStock(e.Pendentes(), "", "", "", "", "", "", out sMsg));
                Assert.Equal("Não existe o número de série NAO do artigo B", sMsg);
                e.SemTabelasTemporarias();

                // The failed row is removed, because it would otherwise still be pending.
                e.Sql("DELETE FROM u_Kapps_DossierLin");
                e.Linha("K2", "B", 1, ", WarehouseOut", ", 'W2'");
                Assert.True(P10.pDocStock(e.Pendentes(), "", "", "", "", "", "", out sMsg), sMsg);
                Assert.Equal("S C kapps SAI A/1;", e.Marcas());
                Assert.True(e.Erp.Inventario.Transferencias.ExisteID(e.Sql("SELECT ERPDocumentID FROM u_Kapps_DossierLin").Rows[0][0].ToString()));
            }
        }

        /// <summary>
        /// Loads the count header by Stamp, and its unsynced lines either as their own lines
        /// (InternalStampDoc) or as a recount of that header (OrigStampHeader), in insert order by
        /// rowid. sInternalStamp is set first, and the stamp is pasted into the SQL as text.
        /// </summary>
        static bool Conta(Empresa e, string sStamp, int iTipoContagem, out string sMsg)
        {
            cAppUtils.sInternalStamp = sStamp;
            DataTable dtCab = e.Sql("SELECT * FROM u_Kapps_StockDocs WHERE Stamp = '" + sStamp + "'");
            DataTable dtLin = e.Sql("SELECT * FROM u_Kapps_StockLines WHERE (InternalStampDoc = '" + sStamp + "' OR OrigStampHeader = '" + sStamp + "') AND Syncr <> 'S' ORDER BY rowid");
            return P10.pInventario(dtCab, dtLin, iTipoContagem, out sMsg);
        }

        /// <summary>
        /// Each line reads as "number item stock/detail-stock original-quantity serials
        /// detail-serials".
        /// </summary>
        static string Linhas(InvBEInventario myInv)
        {
            return string.Join("|", myInv.Linhas.Select(l => l.NumLinha + " " + l.Artigo + " " + l.QtdStock + "/" + l.Detalhes[0].QtdStock + " " + l.QtdOriginal
                                                           + " " + Series(l.NumerosSerieStock) + " " + Series(l.Detalhes[0].NumerosSerieStock)));
        }

        [Fact]
        public void ContagemNova_NumeraPeloAnoELinhaASeguirALinha()
        {
            using (Empresa e = new Empresa())
            {
                // An earlier inventory numbered 2026000007 exists, so the new count is expected to
                // take 2026000008.
                e.Sql("INSERT INTO INV_CabecInventarios VALUES ('antigo', 2026000007)");
                e.Sql("INSERT INTO u_Kapps_StockDocs (Stamp, DocumentName, DocDate) VALUES ('C2', 'Contagem', '2026-12-14')");
                e.Sql("INSERT INTO u_Kapps_StockLines (InternalStampDoc, Ref, Warehouse, Qty, SerialNumber, MovDate) VALUES "
                      + "('C2', 'X', 'W1', 1, 'S1', '2026-12-14 18:00:00'), ('C2', 'Y', 'W1', 2, '', '2026-12-14 18:01:00'), "
                      + "('C2', 'Y', 'W1', 3, '', '2026-12-14 18:02:00'), ('C2', 'Z', 'W1', 4, '', '2026-12-14 18:03:00')");

                string sMsg;
                Assert.True(Conta(e, "C2", 2, out sMsg), sMsg);

                InvBEInventario myInv = e.Erp.Inventario.Inventarios.EditaID(e.Sql("SELECT Id FROM INV_CabecInventarios WHERE NumDoc = 2026000008").Rows[0][0].ToString());
                Assert.Equal("1 X 1/1 10 S1/ S1/|2 Y 5/5 0  |3 Z 4/4 0  ", Linhas(myInv));
                Assert.Equal("W1 2", myInv.Armazem + " " + myInv.EstadoDoc);
                // The header is marked synced, and every line is marked synced by kapps.
                Assert.Equal("S C", e.Sql("SELECT Syncr || ' ' || Status FROM u_Kapps_StockDocs").Rows[0][0]);
                Assert.Empty(e.Sql("SELECT * FROM u_Kapps_StockLines WHERE Syncr <> 'S' OR SyncrUser <> 'kapps'").Rows);
            }
        }

        [Fact]
        public void ContagemExistente_SomaAsLinhasIguaisEAcrescentaAsNovas_EFalhaParaUmArtigoDesconhecido()
        {
            using (Empresa e = new Empresa())
            {
                e.Sql("INSERT INTO u_Kapps_StockDocs (Stamp, DocumentName, DocDate) VALUES ('C1', 'Contagem', '2026-12-14')");
                e.Sql("INSERT INTO u_Kapps_StockLines (InternalStampDoc, Ref, Warehouse, Qty, SerialNumber, MovDate) VALUES ('C1', 'X', 'W1', 1, 'S1', '2026-12-14 18:00:00')");
                string sMsg;
                Assert.True(Conta(e, "C1", 2, out sMsg), sMsg);
                string sId = e.Sql("SELECT Id FROM INV_CabecInventarios").Rows[0][0].ToString();

                e.Sql("INSERT INTO u_Kapps_StockDocs (Stamp, CabKey, DocumentName, DocDate) VALUES ('C3', '" + sId + "', 'Recontagem', '2026-12-15')");
                e.Sql("INSERT INTO u_Kapps_StockLines (OrigStampHeader, Ref, Warehouse, Qty, MovDate) VALUES "
                      + "('C3', 'X', 'W1', 2, '2026-12-15 09:00:00'), ('C3', 'Y', 'W1', 4, '2026-12-15 09:01:00')");
                Assert.True(Conta(e, "C3", 1, out sMsg), sMsg);
                Assert.Equal("1 X 3/3 10 S1/ S1/|2 Y 4/4 0  ", Linhas(e.Erp.Inventario.Inventarios.EditaID(sId)));
                Assert.Empty(e.Sql("SELECT * FROM u_Kapps_StockLines WHERE Syncr <> 'S'").Rows);

                e.Sql("INSERT INTO u_Kapps_StockLines (OrigStampHeader, Ref, Warehouse, Qty, MovDate) VALUES ('C3', 'Q', 'W1', 1, '2026-12-15 10:00:00')");
                // An unknown item makes the count fail with a message, and that line stays
                // unsynced.
                Assert.False(Conta(e, "C3", 1, out sMsg));
                Assert.Equal("A Referência Q não exite no ERP", sMsg);
                Assert.Single(e.Sql("SELECT * FROM u_Kapps_StockLines WHERE Syncr <> 'S'").Rows);
            }
        }

        [Fact]
        public void ImprimeUmDocumentoDeVenda()
        {
            using (Empresa e = new Empresa())
            {
                string sMsg;
                // The print goes to the console with the document, the number of copies and the
                // map name.
                Assert.True(P10.Imprime("FA", "A", 3, "000", 2, "VND", out sMsg), sMsg);
                Assert.Contains("Impressão: FA A/3, 2 cópia(s), mapa VND", e.Consola.ToString());
            }
        }
    }
}
