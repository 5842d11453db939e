/*
 * Turns DataTables of line rows into ERP purchase, internal, stock-transfer and inventory
 * documents, working through one static ERP engine held in PrimaveraApp. Each row carries a
 * reference, quantities, lot, serial, warehouse, location, user fields and a line stamp. pInitAPI
 * opens the company in that engine, and pTipoDocIntegrar finds which document family the
 * configured type code belongs to. pDocCompras, PDocInternos, pDocStock and pInventario each work
 * inside one ERP transaction: build the header, add lines from single rows or groups of equal
 * rows, save and commit. The three document writers hand every source stamp to
 * cAppUtils.ActualizaLinhas together with the new document's label and ID, while pInventario marks
 * its u_Kapps rows as synced through UPDATE statements. An exception undoes the open transaction
 * and comes back as false with its text in sMsg; Imprime reopens the company to print a sales
 * document, and pDisposeAPI closes it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using ErpBS100;
using StdBE100;
using BasBE100;
using BasBS100;
using VndBE100;
using CmpBE100;
using IntBE100;
using InvBE100;
using KappsUtils;
using MSSDUtils;



namespace Primavera10
{
    /// <summary>
    /// Every member is static, so all callers share the engine in PrimaveraApp and the stamp and
    /// reservation fields below; two overlapping calls would work on one engine and one ERP
    /// transaction.
    /// </summary>
    public class Primavera10
    {
        /// <summary>
        /// Null until pInitAPI or Imprime creates it, and set back to null by pDisposeAPI. The
        /// document methods use it inside their try blocks, so if they run before a successful open
        /// they end in the catch and return false with the exception text.
        /// </summary>
        static ErpBS100.ErpBS PrimaveraApp = null;
        /// <summary>
        /// Stamp of the source line being written: pDocCompras sets it from rowOld on each pass and
        /// PDocInternos from each row, so after a call it holds the last line's stamp. In
        /// pDocCompras an empty value sends the line down the plain AdicionaLinha path instead of
        /// the order-transformation path.
        /// </summary>
        static string StampBI = "";
        /// <summary>
        /// Stamp of the current line, set by pDocCompras, PDocInternos and pDocStock. pDocStock
        /// also uses it as the key when it reads serial numbers back from the grouped serial table
        /// that Agrupa fills.
        /// </summary>
        static string StampLinha = "";



        /// <summary>
        /// Written only by pTipoDocIntegrar. A matched sales type sets it to true when its
        /// tipodocumento is 2 and to false otherwise, and a match in any other family sets it to
        /// false. A call that matches no family leaves the previous value in place.
        /// </summary>
        static bool bPassivelReserva = false;

        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted SQL literal: O'Neil
        /// becomes O''Neil. Null becomes an empty string instead of throwing. The result carries no
        /// surrounding quotes, so callers write them around it.
        /// </summary>
        private static string EscapaSql(string valor)
        {
            return valor == null ? "" : valor.Replace("'", "''");
        }

        /// <summary>
        /// Turns comma-separated text into a quoted list for an SQL IN clause; pDocCompras uses it
        /// for cAppUtils.sInternalStamp.
        /// </summary>
        private static string ListaSql(string valores)
        {
            // Null or empty input yields the single literal '', which keeps IN('') valid SQL that
            // matches only empty values.
            if (string.IsNullOrEmpty(valores))
                return "''";

            // Each item is trimmed of spaces, then of surrounding single quotes, then escaped and
            // quoted again, so quoted input is not quoted twice. Example: " 'A1', B2 " splits into
            // " 'A1'" and " B2 ", which gives 'A1','B2'. An empty item between two commas becomes
            // ''.
            return string.Join(",", valores.Split(',').Select(v => "'" + EscapaSql(v.Trim().Trim('\'')) + "'"));
        }


        /// <summary>
        /// Creates the ERP engine and opens the configured company with the code, user and password
        /// held in cAppUtils. It returns false at the first stage that throws, with sMsg prefixed
        /// by that stage, and returns true only after AbreEmpresaTrabalho completes without an
        /// exception.
        /// </summary>
        public static bool pInitAPI(out string sMsg)
        {
            sMsg = "";
            // Cria uma instância à BSO de Gestão Comercial
            try
            {
                // If construction throws, the assignment does not happen and PrimaveraApp keeps
                // whatever it held before.
                PrimaveraApp = new ErpBS();
            }
            catch (Exception ex)
            {
                sMsg = "Create Object App : " + ex.Message;
                return false;
            }


            // procedimento para abertura da empresa
            try
            {
                string sCodEmp = cAppUtils.CODIGO_EMPRESA;
                string sUtil = cAppUtils.UTILIZADOR_ERP;
                string sPass = cAppUtils.PASSWORD_ERP;

                StdBETransaccao myTrans = null;

                string sInstance = cAppUtils.BDSISTEMA;
                // An empty system database name falls back to the literal instance name DEFAULT.
                if (sInstance == "") sInstance = "DEFAULT";

                // Integrated security is fixed to true here and in Imprime; no cAppUtils setting
                // changes it.
                bool bIntegratedSecurity = true;

                // iPlataforma 1 opens the company on the tpProfissional platform and any other
                // value opens it on tpEmpresarial. The two calls differ only in that first
                // argument, and Imprime repeats the same choice.
                if (cAppUtils.iPlataforma == 1)
                    PrimaveraApp.AbreEmpresaTrabalho(StdBETipos.EnumTipoPlataforma.tpProfissional, sCodEmp, sUtil, sPass, StdBETipos.EmunTipoLigacao.Default, myTrans, sInstance, bIntegratedSecurity);
                else
                    PrimaveraApp.AbreEmpresaTrabalho(StdBETipos.EnumTipoPlataforma.tpEmpresarial, sCodEmp, sUtil, sPass, StdBETipos.EmunTipoLigacao.Default, myTrans, sInstance, bIntegratedSecurity);
            }
            catch (Exception ex)
            {
                // The stage prefix separates a failed company open from a failed engine creation
                // in the message the caller receives.
                sMsg = "Abrir empresa : " + ex.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Closes the company and drops the engine reference. When PrimaveraApp is already null it
        /// does nothing, so a second call, or a call before pInitAPI, has no effect.
        /// </summary>
        public static void pDisposeAPI()
        {
            if (PrimaveraApp != null)
            {
                PrimaveraApp.FechaEmpresaTrabalho();
                PrimaveraApp = null;
            }
        }

        public static void pTipoDocIntegrar(out string sCFType, out bool bVendas, out bool bEncomendas, out bool bCompras, out bool bInternos, out bool bStock, out string sMsg)
        {
            // Every output is cleared first, so the caller gets defined values even when a query
            // fails or no table matches.
            sMsg = "";
            sCFType = "";
            bVendas = false;
            bEncomendas = false;
            bCompras = false;
            bInternos = false;
            bStock = false;

            try
            {
                // The process ID is concatenated without quotes or escaping, so it has to form a
                // valid SQL value on its own, such as a bare number.
                string SQLProcess = "SELECT TypeID FROM u_Kapps_Processes WHERE ProcessId=" + cAppUtils.sProcessIDSelecionado;
                // True by default: the sales lookup is skipped only when the selected process has
                // TypeID STORE IN.
                bool bCompararDoc = true;

                DataTable dtabela = cDatabase.ERP_RunQryWithResult(SQLProcess, out sMsg);

                if (dtabela != null)
                {
                    if (dtabela.Rows.Count > 0)
                    {
                        DataRow rowDoc = dtabela.Rows[0];

                        if (rowDoc != null)
                        {
                            // Because of this skip, a STORE IN process whose code also exists in
                            // the sales table goes on to the purchase, internal, stock and
                            // transfer tables.
                            if (rowDoc[0].ToString() == "STORE IN")
                            {
                                bCompararDoc = false;
                            }
                        }
                    }
                }

                if (bCompararDoc)
                {
                    // Sales type lookup. The branch below sets sCFType itself and reads only
                    // column 1, tipodocumento, from the result.
                    dtabela = cDatabase.ERP_RunQryWithResult("select 'C' as tp, tdoc.tipodocumento from DocumentosVenda tdoc (NOLOCK) "
                                                                    + " where tdoc.Documento =  '" + EscapaSql(cAppUtils.sTipoDoc) + "'", out sMsg);
                    if (dtabela != null)
                    {
                        if (dtabela.Rows.Count > 0)
                        {
                            DataRow rowDoc = dtabela.Rows[0];

                            if (rowDoc != null)
                            {
                                sCFType = "C";
                                // A sales type sets both bVendas and bEncomendas; every other
                                // family sets a single flag.
                                bVendas = true;
                                bEncomendas = true;
                                bCompras = false;
                                bInternos = false;
                                bStock = false;

                                bPassivelReserva = false;

                                // Column 1 is tipodocumento from the query. The reservation flag
                                // becomes true only for the value 2 and stays false for any other
                                // value.
                                if (cConversions.sysStringToInt(rowDoc[1].ToString()) == 2) //Reservado OV
                                    bPassivelReserva = true;
                            }
                        }
                    }
                }

                // From here on, each lookup runs only while sCFType is still empty, so the first
                // table that holds the code wins. The order is sales, purchase, internal, stock,
                // then stock transfers, and a code present in several tables is classified by the
                // earliest one.
                if (sCFType == "")
                {
                    // A purchase type maps to supplier side F, with only bCompras set.
                    dtabela = cDatabase.ERP_RunQryWithResult("select 'F' as tp, tdoc.tipodocumento from DocumentosCompra tdoc (NOLOCK) "
                                                                    + " where tdoc.Documento =  '" + EscapaSql(cAppUtils.sTipoDoc) + "'", out sMsg);

                    if (dtabela != null)
                    {
                        if (dtabela.Rows.Count > 0)
                        {
                            DataRow rowDoc = dtabela.Rows[0];

                            if (rowDoc != null)
                            {
                                sCFType = "F";
                                bVendas = false;
                                bEncomendas = false;
                                bCompras = true;
                                bInternos = false;
                                bStock = false;

                                bPassivelReserva = false;
                            }
                        }

                    }
                }

                if (sCFType == "")
                {
                    // An internal type takes its side from its own flags: CLIENTES = 1 gives C,
                    // otherwise FORNECEDORES = '1' gives F, otherwise I. The branch reads the tp
                    // alias by name.
                    dtabela = cDatabase.ERP_RunQryWithResult("SELECT CASE WHEN CLIENTES = 1 THEN 'C' WHEN FORNECEDORES = '1' THEN 'F' ELSE 'I' END AS tp, tdoc.tipodocumento "
                                                                    + " FROM DocumentosInternos tdoc (NOLOCK) "
                                                                    + " WHERE tdoc.Documento =  '" + EscapaSql(cAppUtils.sTipoDoc) + "'", out sMsg);
                    if (dtabela != null)
                    {
                        if (dtabela.Rows.Count > 0)
                        {
                            DataRow rowDoc = dtabela.Rows[0];

                            if (rowDoc != null)
                            {
                                sCFType = rowDoc["tp"].ToString();
                                bVendas = false;
                                bEncomendas = false;
                                bCompras = false;
                                bInternos = true;
                                bStock = false;

                                bPassivelReserva = false;
                            }
                            else
                            {
                                sMsg = "Erro a listar o tipo de documento";
                            }
                        }
                        else
                        {
                            // Set when the internal table has no row for the code; the stock and
                            // transfer lookups that follow still run because sCFType is still
                            // empty.
                            sMsg = "Erro a listar o tipo de documento";
                        }
                    }
                }

                if (sCFType == "")
                {
                    // A stock document type gives S with bStock; the query's tipodocumento column
                    // is not read in this branch.
                    dtabela = cDatabase.ERP_RunQryWithResult("select 'S' as tp, tdoc.tipodocumento from DocumentosStk tdoc (NOLOCK) "
                                                  + " where tdoc.Documento =  '" + EscapaSql(cAppUtils.sTipoDoc) + "'", out sMsg);
                    if (dtabela != null)
                    {
                        if (dtabela.Rows.Count > 0)
                        {
                            DataRow rowDoc = dtabela.Rows[0];

                            if (rowDoc != null)
                            {
                                sCFType = "S";
                                bVendas = false;
                                bEncomendas = false;
                                bCompras = false;
                                bInternos = false;
                                bStock = true;

                                bPassivelReserva = false;
                            }
                        }
                    }
                }

                if (sCFType == "")
                {
                    // Last lookup: transfer documents restricted to tipotransferencia = 0 are
                    // classified like stock documents, as S with bStock. A code whose transfer
                    // type is anything else finds no row here, so every output keeps its cleared
                    // value.
                    dtabela = cDatabase.ERP_RunQryWithResult("select 'S' as tp from INV_DOCUMENTOSTRANSFERENCIA (NOLOCK) "
                                                  + " where Documento =  '" + EscapaSql(cAppUtils.sTipoDoc) + "' and tipotransferencia=0", out sMsg);
                    if (dtabela != null)
                    {
                        if (dtabela.Rows.Count > 0)
                        {
                            DataRow rowDoc = dtabela.Rows[0];

                            if (rowDoc != null)
                            {
                                sCFType = "S";
                                bVendas = false;
                                bEncomendas = false;
                                bCompras = false;
                                bInternos = false;
                                bStock = true;

                                bPassivelReserva = false;
                            }
                        }
                    }

                }

            }
            catch (Exception ex)
            {

                // A thrown exception keeps the outputs already set and reports its message, or a
                // fixed text when the message is empty.
                sMsg = ex.Message;

                if (sMsg == "")
                    sMsg = "Erro a verificar o tipo de documento";

            }
        }


        //Funcao para inserir campos de utilizador caso o Utilizador não conheça o Reflection
        //Se o nome do campo de utilizador começar com CDU tenta inserir no cabecalho docuemento
        //Caso contrario tenta percorrer a class PriDoc até identifcar o nome do campo de utilizador
        public static bool InsereCampoUtilizador(VndBEDocumentoVenda PriDoc, StdBECampos CamposUtilizador, string sCabUser, string sValor)
        {
            // Nothing is written when the field name or the value is an empty string.
            if (sCabUser != "" && sValor != "")
            {
                // Names whose first four characters are CDU_ go to the user field collection; the
                // comparison is case-sensitive, so cdu_ takes the reflection path. Every other
                // name is matched against the public properties of PriDoc.
                if (cStrings.sysLeft(sCabUser, 4) != "CDU_")
                {
                    Type type = PriDoc.GetType();
                    PropertyInfo[] properties = type.GetProperties();
                    // The property match ignores case, so "observacoes" finds Observacoes. Only
                    // the first matching property is set before the loop breaks; if no property
                    // matches, nothing is written and the method still returns true.
                    foreach (PropertyInfo property in properties)
                    {
                        //Procura na class PriDoc se o nome do campo de utilizador é o mesmo
                        //Caso positivo atribui o valor ao campo
                        if (property.Name.ToUpper() == sCabUser.ToUpper())
                        {
                            // The branches compare the .NET type name of the property. MONEY and
                            // NUMERIC never match a CLR type name, and anything unmatched gets the
                            // raw string.
                            if (property.PropertyType.Name.ToUpper() == "DATETIME")
                            {
                                // Date text is converted with cConversions.sysMSSDateToDateTime
                                // before it is assigned.
                                property.SetValue(PriDoc, cConversions.sysMSSDateToDateTime(sValor), null);
                                break;
                            }
                            else if (property.PropertyType.Name.ToUpper() == "DOUBLE")
                            {
                                property.SetValue(PriDoc, cConversions.sysStringToDouble(sValor), null);
                                break;
                            }
                            else if (property.PropertyType.Name.ToUpper() == "INT64")
                            {
                                // sysStringToInt yields an int, which is cast to long so the boxed
                                // value has the Int64 type of the property.
                                property.SetValue(PriDoc, (long)cConversions.sysStringToInt(sValor), null);
                                break;
                            }
                            else if (property.PropertyType.Name.ToUpper() == "BOOLEAN")
                            {
                                // Any non-zero integer text sets true, and "0" sets false.
                                property.SetValue(PriDoc, cConversions.sysStringToInt(sValor) != 0, null);
                                break;
                            }
                            else if (property.PropertyType.Name.ToUpper() == "DECIMAL")
                            {
                                property.SetValue(PriDoc, cConversions.sysStringToDecimal(sValor), null);
                                break;
                            }
                            else if (property.PropertyType.Name.ToUpper() == "INT32")
                            {
                                property.SetValue(PriDoc, cConversions.sysStringToInt(sValor), null);
                                break;
                            }
                            else if (property.PropertyType.Name.ToUpper() == "MONEY")
                            {
                                property.SetValue(PriDoc, cConversions.sysStringToDecimal(sValor), null);
                                break;
                            }
                            else if (property.PropertyType.Name.ToUpper() == "NUMERIC")
                            {
                                property.SetValue(PriDoc, cConversions.sysStringToDecimal(sValor), null);
                                break;
                            }
                            else
                            {
                                // Every other property type receives the raw string, so the
                                // property must accept a string; otherwise SetValue throws
                                // ArgumentException, which reaches the caller because this method
                                // has no try block.
                                property.SetValue(PriDoc, sValor, null);
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // The indexer finds the field by its full name in CamposUtilizador and stores
                    // the text as given, with no type conversion.
                    CamposUtilizador[sCabUser].Valor = sValor;
                }
            }
            // Returns true on every path that does not throw, including when nothing was written.
            return true;
        }

        /// <summary>
        /// Builds one purchase document from dttable and merges consecutive rows that share the
        /// order stamps, reference, lot, warehouses, location, serial, units and line user fields
        /// into one ERP line with summed quantities. In DCO mode, a row with a StampBi becomes a
        /// line transformed from the referenced source order line; when sFecha is F, that order
        /// line and the order itself are closed. Any other row is added directly from the article.
        /// The method then saves the document, links it to every source stamp, commits and may
        /// print; an exception undoes the transaction and returns false.
        /// </summary>
        public static bool pDocCompras(DataTable dttable, string sCabuser1, string sCabuser2, string sCabuser3,
                                                                            string sLinuser1, string sLinuser2, string sLinuser3, out string sMsg)
        {
            sMsg = "";

            // True from IniciaTransaccao until TerminaTransaccao. The catch block undoes the
            // transaction only while it is true, so a failure while printing after the commit
            // undoes nothing but still makes the method return false.
            bool transStarted = false;
            bool bCabec = true;
            // Counts the rows read so far, starting at 1. It is also pushed past
            // dttable.Rows.Count once a row has been written on its own, so the last-row tests
            // below cannot fire a second time.
            int nContLin = 0;
            // Index of the ERP line being edited in myDoc, starting at 1. It grows by one for each
            // written line and each header text line, and the dimension search can move it further
            // ahead.
            int nLinhaDoc = 0;

            string StampBO = "";
            string StampBI2 = "";
            string Artigo = "";

            double nqtd = 0;
            string QtyUM = "";
            double nqtd2 = 0;
            string Qty2UM = "";

            string Warehouse = "";
            string Location = "";
            string Lot = "";
            string Serial = "";

            int iTipoNumeroSerie = 0;
            // Line number in the source order, taken from the part of StampBi after '*'; "0" means
            // there is no source line.
            string StampDossierPai = "0";
            double PrecUnit = 0;
            string Filial = string.Empty;
            int nProxNum = 0;

            // TabelaTemporaria collects every row's stamp for ActualizaLinhas at the end.
            // TabelaTemporariaStampLinhas holds only the stamps of the group being written and
            // feeds the serial number query.
            string TabelaTemporaria = cAppUtils.CriaTabelaTemporaria();
            string TabelaTemporariaStampLinhas = cAppUtils.CriaTabelaTemporaria();

            try
            {
                string qry;
                // myDoc is the new purchase document. myDocFechar is the source order being
                // edited, and it is replaced whenever a row refers to another order.
                CmpBEDocumentoCompra myDoc = new CmpBEDocumentoCompra();
                CmpBEDocumentoCompra myDocFechar = new CmpBEDocumentoCompra();

                // The transaction opens before the empty-table check, so the exception for a table
                // without rows goes through the same rollback as any other failure.
                PrimaveraApp.IniciaTransaccao();
                transStarted = true;

                if (dttable == null || dttable.Rows.Count <= 0)
                {
                    throw new Exception("Documento sem linhas");
                }

                // The *Ant values hold the previous row's grouping key; a row whose key equals
                // them is merged into the pending line.
                string StampBIAnt = "";
                string RefAnt = "";
                string LotAnt = "";
                string WarehouseAnt = "";
                string WarehouseOutAnt = "";
                string LocationAnt = "";
                string SerialAnt = "";
                string QtyUMAnt = "";
                string Qty2UMAnt = "";
                string StampBOAnt = "";
                string LinUser1 = "";
                string LinUser2 = "";
                string LinUser3 = "";
                // Qtd and Qtd2 add up the pending group's quantities in the first and second unit,
                // and restart from the current row once a line is written.
                double Qtd = 0;
                double Qtd2 = 0;
                bool bArtigoIgual = false;
                // The previous row, from which a pending line is written. A line is created only
                // when a row with a different key arrives or the table ends.
                DataRow rowOld = null;
                // Controls the write loop below. It normally runs once, and a second time when the
                // last row differs from the row before it and has to become a line of its own.
                bool bNewLine = true;
                // Type, series and number of the last order that received a header text line, so a
                // text line is added only when the source order changes.
                string tDocTypeOld = "";
                string tDocSerieOld = "";
                int tDocNumOld = 0;
                // Taken once so that the introduction date and the document date are equal.
                DateTime dataAtual = DateTime.Now;

                foreach (DataRow row in dttable.Rows)
                {
                    nContLin++;
                    transStarted = true;

                    if (bCabec)
                    {
                        // The header block runs for the first row only; bCabec turns false at its
                        // end.
                        Filial = PrimaveraApp.Base.Filiais.CodigoFilial;
                        string FornSt = row["EntityNumber"].ToString();

                        BasBEFornecedor myForn = null;

                        // In DCO mode, the supplier and header data come from the source order
                        // named by the first row's StampBo, not from EntityNumber.
                        if (cAppUtils.sDocTipo.ToUpper() == "DCO")
                        {
                            StampBI2 = row["StampBo"].ToString();

                            //Se for uma nova encomenda vai fechar a encomenda que estiver em edição
                            if (cAppUtils.sFecha.ToUpper() == "F" && myDocFechar.ID != null && myDocFechar.ID != "" && !myDocFechar.Fechado)
                            {
                                myDocFechar.Fechado = true;
                                PrimaveraApp.Compras.Documentos.Actualiza(myDocFechar);
                            }

                            // If no document has that ID, myDocFechar keeps its previous object
                            // (the empty one created above on the first row), and FornSt is read
                            // from it.
                            if (PrimaveraApp.Compras.Documentos.ExisteID(StampBI2))
                            {
                                myDocFechar = PrimaveraApp.Compras.Documentos.EditaID(StampBI2);
                            }

                            FornSt = myDocFechar.Entidade;
                        }

                        myDoc.Filial = Filial;
                        myDoc.Tipodoc = cAppUtils.sTipoDoc;
                        myDoc.Serie = cAppUtils.sSeccao;
                        myDoc.TipoEntidade = "F";
                        myDoc.CalculoManual = false; //configuracao para guardar linhas automaticamente. Foi testados as true e da problemas.

                        // Loads the supplier record; its data is copied into the header only in
                        // DSO mode.
                        myForn = PrimaveraApp.Base.Fornecedores.Edita(FornSt);

                        myDoc.Entidade = FornSt;

                        // Related data is filled in before the explicit assignments below, so
                        // those assignments win over whatever it sets.
                        PrimaveraApp.Compras.Documentos.PreencheDadosRelacionados(myDoc);

                        if (cAppUtils.sDocTipo.ToUpper() == "DCO")
                        {
                            // Copies payment, address, delivery, discount, currency and exchange
                            // data from the source order, so the new document repeats the order's
                            // commercial terms.
                            myDoc.CondPag = myDocFechar.CondPag;
                            myDoc.Nome = myDocFechar.Nome;
                            myDoc.Morada = myDocFechar.Morada;
                            myDoc.Localidade = myDocFechar.Localidade;
                            myDoc.CodigoPostal = myDocFechar.CodigoPostal;
                            myDoc.NumContribuinte = myDocFechar.NumContribuinte;
                            myDoc.MoradaAlternativaEntrega = myDocFechar.MoradaAlternativaEntrega;
                            myDoc.MoradaEntrega = myDocFechar.MoradaEntrega;
                            myDoc.Morada2Entrega = myDocFechar.Morada2Entrega;
                            myDoc.LocalidadeEntrega = myDocFechar.LocalidadeEntrega;
                            myDoc.CodPostalEntrega = myDocFechar.CodPostalEntrega;
                            myDoc.CodPostalLocalidadeEntrega = myDocFechar.CodPostalLocalidadeEntrega;
                            myDoc.DescFornecedor = myDocFechar.DescFornecedor;
                            myDoc.DescFinanceiro = myDocFechar.DescFinanceiro;
                            myDoc.Observacoes = myDocFechar.Observacoes;
                            myDoc.Requisicao = myDocFechar.Requisicao;
                            myDoc.Responsavel = myDocFechar.Responsavel;
                            myDoc.CargaDescarga = myDocFechar.CargaDescarga;
                            myDoc.TrataIvaCaixa = myDocFechar.TrataIvaCaixa;
                            myDoc.ModoPag = myDocFechar.ModoPag;
                            myDoc.ModoExp = myDocFechar.ModoExp;
                            myDoc.Moeda = myDocFechar.Moeda;
                            myDoc.ContaDomiciliacao = myDocFechar.ContaDomiciliacao;
                            myDoc.Cambio = myDocFechar.Cambio;
                        }

                        if (cAppUtils.sDocTipo.ToUpper() == "DSO")
                        {
                            // In DSO mode, the name, address, tax number and payment condition
                            // come from the supplier, and the exchange rate is fixed at 1.
                            myDoc.CondPag = myForn.CondPag;
                            myDoc.Nome = myForn.Nome;
                            myDoc.Morada = myForn.Morada;
                            myDoc.Localidade = myForn.Localidade;
                            myDoc.CodigoPostal = myForn.CodigoPostal;
                            myDoc.NumContribuinte = myForn.NumContribuinte;
                            myDoc.Cambio = 1;

                        }

                        myDoc.Utilizador = cAppUtils.sUserIntegracao;
                        myDoc.DataIntroducao = dataAtual;
                        myDoc.DataDoc = dataAtual;

                        // An empty external document number is replaced with "1", so NumDocExterno
                        // is never left empty.
                        if (row["ExternalDocNum"].ToString() == "")
                        {
                            myDoc.NumDocExterno = "1";
                        }
                        else
                        {
                            myDoc.NumDocExterno = row["ExternalDocNum"].ToString();
                        }

                        // In DCO mode camposUt starts from the order's CamposUtil instead of an
                        // empty collection, and the three row values are then written into it by
                        // name.
                        StdBECampos camposUt = new StdBECampos();
                        // CamposUT
                        if (cAppUtils.sDocTipo.ToUpper() == "DCO")
                        {
                            camposUt = myDocFechar.CamposUtil;
                        }

                        string valor = row["CabUserField1"].ToString();

                        // Each header user field is written only when both its configured name and
                        // the row value are non-empty.
                        if (sCabuser1 != "" && valor != "")
                        {
                            camposUt[sCabuser1].Valor = valor;
                        }


                        valor = row["CabUserField2"].ToString();

                        if (sCabuser2 != "" && valor != "")
                        {
                            camposUt[sCabuser2].Valor = valor;
                        }

                        valor = row["CabUserField3"].ToString();

                        if (sCabuser3 != "" && valor != "")
                        {
                            camposUt[sCabuser3].Valor = valor;
                        }

                        // The collection is assigned only when it holds at least one field;
                        // otherwise the document keeps the CamposUtil it already has.
                        if (camposUt.NumItens > 0)
                        {
                            myDoc.CamposUtil = camposUt;
                        }

                        // Asks the series for its next number in module "C" before any line is
                        // added, and uses it as the document number.
                        nProxNum = PrimaveraApp.Base.Series.ProximoNumero("C", cAppUtils.sTipoDoc, cAppUtils.sSeccao, false);

                        myDoc.NumDoc = nProxNum;

                        bCabec = false;

                        // Seeding the previous-row key from the first row makes that row compare
                        // equal to itself below, so it starts the first group instead of causing a
                        // write.
                        StampBOAnt = row["StampBo"].ToString();
                        StampBIAnt = row["StampBi"].ToString();
                        RefAnt = row["Ref"].ToString();
                        LotAnt = row["Lot"].ToString();
                        WarehouseAnt = row["Warehouse"].ToString();
                        WarehouseOutAnt = row["WarehouseOut"].ToString();
                        LocationAnt = row["Location"].ToString();
                        SerialAnt = row["Serial"].ToString();
                        QtyUMAnt = row["QtyUM"].ToString();
                        Qty2UMAnt = row["Qty2UM"].ToString();

                        LinUser1 = row["LinUserField1"].ToString();
                        LinUser2 = row["LinUserField2"].ToString();
                        LinUser3 = row["LinUserField3"].ToString();

                    }

                    nqtd = cConversions.sysStringToDouble(row["Qty"].ToString());
                    nqtd2 = cConversions.sysStringToDouble(row["Qty2"].ToString());

                    bArtigoIgual = false;
                    bNewLine = true;

                    // Every row's stamp goes into TabelaTemporaria, merged or not, so
                    // ActualizaLinhas later reaches all of them.
                    cAppUtils.InsereStampTabelaTemporaria(row["StampLin"].ToString(), TabelaTemporaria);

                    // Only the row directly before is compared, so equal rows merge only when they
                    // are adjacent in dttable. Example with Qty2 values: A(2), A(3), B(5) give
                    // lines A with 5 and B with 5, while A, B, A gives three lines.
                    if (StampBOAnt == row["StampBO"].ToString() &&
                        StampBIAnt == row["StampBi"].ToString() &&
                        RefAnt == row["Ref"].ToString() &&
                        LotAnt == row["Lot"].ToString() &&
                        WarehouseAnt == row["Warehouse"].ToString() &&
                        WarehouseOutAnt == row["WarehouseOut"].ToString() &&
                        LocationAnt == row["Location"].ToString() &&
                        SerialAnt == row["Serial"].ToString() &&
                        QtyUMAnt == row["QtyUM"].ToString() &&
                        Qty2UMAnt == row["Qty2UM"].ToString() &&
                        LinUser1 == row["LinUserField1"].ToString() &&
                        LinUser2 == row["LinUserField2"].ToString() &&
                        LinUser3 == row["LinUserField3"].ToString()
                    )
                    { //Caso o artigo ser o mesmo agrupa as quantidades

                        bArtigoIgual = true;

                        Qtd = Qtd + nqtd;
                        Qtd2 = Qtd2 + nqtd2;

                        // The stamps of merged rows also go into the group table, so the serial
                        // query sees every row of the group.
                        cAppUtils.InsereStampTabelaTemporaria(row["StampLin"].ToString(), TabelaTemporariaStampLinhas);

                    }



                    // A line is written when the key changes, or on the last row so the pending
                    // group is not left out.
                    if (!(bArtigoIgual) || (nContLin == dttable.Rows.Count))
                    {
                        // Only a single-row table gets here with nContLin 1, because otherwise the
                        // first row matches its own seeded key. rowOld is still null at that
                        // point, so it is set to the row itself, and nContLin moves past
                        // Rows.Count.
                        if (nContLin == 1)
                        {
                            rowOld = row;
                            nContLin++;
                        }

                        while (bNewLine)
                        {
                            // Each pass writes one ERP line, and its index is taken to be the next
                            // position in myDoc.
                            nLinhaDoc++;
                            bNewLine = false;

                            // All line data comes from rowOld, the last row of the group being
                            // written. Grouped rows share the key, but UnitPrice, the dates and
                            // TipoNumeroSerie are those of that last row.
                            Artigo = rowOld["Ref"].ToString();
                            QtyUM = rowOld["QtyUM"].ToString();
                            Qty2UM = rowOld["Qty2UM"].ToString();

                            Warehouse = rowOld["Warehouse"].ToString();
                            Location = rowOld["Location"].ToString();

                            StampBO = rowOld["StampBo"].ToString();
                            Lot = rowOld["Lot"].ToString();
                            StampDossierPai = "0";
                            PrecUnit = cConversions.sysStringToDouble(rowOld["UnitPrice"].ToString());
                            StampBI = rowOld["StampBi"].ToString();
                            StampLinha = rowOld["StampLin"].ToString();

                            StampBI2 = rowOld["StampBi"].ToString();
                            // Convert.ToInt32 on the text throws FormatException when the column
                            // is empty or not an integer, and that stops the whole document.
                            iTipoNumeroSerie = Convert.ToInt32(rowOld["TipoNumeroSerie"].ToString());
                            Serial = rowOld["Serial"].ToString();

                            CmpBELinhaDocumentoCompra myLin = null;
                            CmpBELinhaDocumentoCompra myLinEncomenda = null;


                            // Vai buscar o Artigo no Primavera
                            BasBEArtigo ArtigoPR = PrimaveraApp.Base.Artigos.Edita(Artigo);

                            // The transformation path needs DCO mode and a non-empty StampBi;
                            // every other row is added as a new line from the article.
                            if (cAppUtils.sDocTipo.ToUpper() == "DCO" && StampBI != "")
                            {
                                if (StampBI2 != "")
                                {
                                    // StampDossierPai is the text after the first '*' in StampBi.
                                    // Example: "9F3A*12" has the '*' at index 4, so Substring(5, 7
                                    // - 5) gives "12". Without a '*', IndexOf returns -1 and the
                                    // whole stamp is kept.
                                    StampDossierPai = StampBI2.Substring(StampBI2.IndexOf("*") + 1, StampBI2.Length - (StampBI2.IndexOf("*") + 1));
                                }

                                //Se for uma nova encomenda vai fechar a encomenda que estiver em edição
                                if (cAppUtils.sFecha.ToUpper() == "F" && myDocFechar.ID != null && myDocFechar.ID != "" && !myDocFechar.Fechado)
                                {
                                    // Closes the order held so far before StampBo loads the next
                                    // one, so each order is saved while it is still the one being
                                    // edited.
                                    myDocFechar.Fechado = true;
                                    PrimaveraApp.Compras.Documentos.Actualiza(myDocFechar);
                                }

                                // Reloads the order named by StampBo for each written line; if no
                                // document has that ID, the previous myDocFechar stays.
                                if (PrimaveraApp.Compras.Documentos.ExisteID(StampBO))
                                {
                                    myDocFechar = PrimaveraApp.Compras.Documentos.EditaID(StampBO);
                                }

                                // sysStringToInt turns the parsed text into the 1-based line index
                                // passed to GetEdita on the order.
                                myLinEncomenda = myDocFechar.Linhas.GetEdita(cConversions.sysStringToInt(StampDossierPai));

                                //----------------------
                                // Lote
                                //----------------------
                                if (Lot != null && Lot != "" && !PrimaveraApp.Inventario.ArtigosLotes.Existe(Artigo, Lot))
                                {
                                    // The lot is created only when a lot is given and the article
                                    // does not have it yet. The creation date is ProductionDate,
                                    // or MovDate when ProductionDate is empty.
                                    string sArtNovo = "";
                                    string sArea = "";

                                    DateTime dtCriado;

                                    if (rowOld["ProductionDate"].ToString() != "")
                                    {
                                        dtCriado = cConversions.sysMSSDateToDateTime(rowOld["ProductionDate"].ToString());
                                    }
                                    else
                                    {
                                        dtCriado = cConversions.sysMSSDateToDateTime(rowOld["MovDate"].ToString());
                                    }


                                    DateTime dtQuandoUsar;
                                    // The expiry date is Validade when present, otherwise what
                                    // DaValidadeLote returns for the article and lot.
                                    if (rowOld["Validade"].ToString() != "")
                                    {
                                        dtQuandoUsar = cConversions.sysMSSDateToDateTime(rowOld["Validade"].ToString());
                                    }
                                    else
                                    {
                                        dtQuandoUsar = PrimaveraApp.Inventario.ArtigosLotes.DaValidadeLote(Artigo, Lot);
                                    }

                                    // Lot is passed by ref, so the lines below use whatever lot
                                    // code CriaLote leaves in it.
                                    PrimaveraApp.Base.Artigos.CriaLote(Artigo, ref Lot, Lot, dtCriado, dtQuandoUsar, sArtNovo, sArea);
                                }

                                //----------------------
                                // Fim do Lote
                                //----------------------

                                if (myLinEncomenda.Lote == null || myLinEncomenda.Lote == "")
                                {
                                    // An order line without a lot takes the row's lot, and the
                                    // order is saved at once; a lot already on the order line is
                                    // left as it is.
                                    myLinEncomenda.Lote = Lot;
                                    PrimaveraApp.Compras.Documentos.Actualiza(myDocFechar);
                                }

                                // Only sFecha equal to F marks the order line as closed and saves
                                // the order.
                                if (cAppUtils.sFecha == "F")
                                {
                                    myLinEncomenda.Fechado = true;
                                    PrimaveraApp.Compras.Documentos.Actualiza(myDocFechar);
                                }


                                //Caso o utilizador indique que pretende inserir linhas especiais na encomenda
                                //----------------------------------------
                                //Linha Especial (Texto)
                                //----------------------------------------
                                if (cAppUtils.bLinhaEspecial)
                                {
                                    // When bLinhaEspecial is set, a text line naming the source
                                    // order is added before its first transformed line. The text
                                    // is the type, the series, /N.º, the number, de and the order
                                    // date as a short date string.
                                    string newdoctype = myDocFechar.Tipodoc;
                                    int newdocnum = myDocFechar.NumDoc;
                                    string newdocserie = myDocFechar.Serie;

                                    // The comparison is with the last order that received a text
                                    // line, so consecutive lines of one order share a single text
                                    // line, and returning to an earlier order adds another one.
                                    if (newdoctype != tDocTypeOld || newdocserie != tDocSerieOld || newdocnum != tDocNumOld)
                                    {
                                        BasBETiposGcp.compTipoLinhaEspecial myTipoLinha = BasBETiposGcp.compTipoLinhaEspecial.Normal;
                                        double TotLinha = 1;
                                        string sDescr = newdoctype + " " + newdocserie + "/N.º" + newdocnum + " de " + myDocFechar.DataDoc.ToShortDateString();
                                        PrimaveraApp.Compras.Documentos.AdicionaLinhaEspecial(myDoc, myTipoLinha, TotLinha, sDescr);
                                        // The text line takes up an index in myDoc, so nLinhaDoc
                                        // moves past it before the transformed line is read back.
                                        nLinhaDoc++;
                                        tDocTypeOld = newdoctype;
                                        tDocSerieOld = newdocserie;
                                        tDocNumOld = newdocnum;
                                    }
                                }

                                string BO2Ser = myDocFechar.Serie;

                                string Doctype2 = myDocFechar.Tipodoc;
                                int NumDoc2 = myDocFechar.NumDoc;
                                int linha2 = cConversions.sysStringToInt(StampDossierPai);


                                // The transformed line takes Qtd2, the summed second-unit quantity
                                // of the group, from order line linha2; Filial and BO2Ser are
                                // passed by ref.
                                PrimaveraApp.Compras.Documentos.AdicionaLinhaTransformada(myDoc, Doctype2, NumDoc2, linha2, ref Filial, ref BO2Ser, Qtd2);
                                // Reads back the line at nLinhaDoc, expected to be the line just
                                // added.
                                myLin = myDoc.Linhas.GetEdita(nLinhaDoc);



                                //Pesquisa para verificar se pode ser a correta
                                if (ArtigoPR.Dimensao1 != "" || ArtigoPR.Dimensao2 != "" || ArtigoPR.Dimensao3 != "")
                                {
                                    // For articles with any dimension set, the code does not rely
                                    // on the line at nLinhaDoc holding this article: the index
                                    // moves forward until the article matches or the last line is
                                    // reached. No match throws, which undoes the document.
                                    while (myLin.Artigo != Artigo && nLinhaDoc < myDoc.Linhas.NumItens)
                                    {
                                        nLinhaDoc++;
                                        myLin = myDoc.Linhas.GetEdita(nLinhaDoc);
                                    }

                                    if (myLin.Artigo != Artigo)
                                    {
                                        throw new Exception("Artigo " + Artigo + " não foi encontrado");
                                    }
                                }

                                // The delivery date comes from MovDate of the group's last row.
                                myLin.DataEntrega = cConversions.sysMSSDateToDateTime(rowOld["MovDate"].ToString());

                                //Artigo Lote
                                if (Lot != null && Lot != "")
                                {
                                    myLin.Lote = Lot;
                                }

                                // When a second unit is given and differs from the first, the line
                                // is expressed in the second unit with factor Qtd / Qtd2. Example:
                                // Qtd 24 and Qtd2 2 give unit Qty2UM and FactorConv 12. A Qtd2 of
                                // 0 makes the double division give infinity or NaN.
                                if (Qty2UM != "" && QtyUM != Qty2UM)
                                {
                                    myLin.Unidade = Qty2UM;
                                    myLin.FactorConv = Qtd / Qtd2;
                                }


                                // The row's warehouse replaces any other warehouse on the line;
                                // the location falls back to the warehouse code when the row has
                                // none.
                                if (myLin.Armazem != Warehouse)
                                {
                                    myLin.Armazem = Warehouse;
                                }

                                if (Location != null && Location != "")
                                {
                                    myLin.Localizacao = Location;
                                }
                                else
                                {
                                    myLin.Localizacao = myLin.Armazem;
                                }
                            }
                            else
                            {
                                //Novo Documento ou Novo artigo
                                double tDesconto = 0;
                                Int16 PerDesconto = 0;
                                bool ExecutaAlteraPreco = false;

                                // A new line has no source order line, so StampDossierPai goes
                                // back to "0". The discounts passed to AdicionaLinha stay at 0 and
                                // ExecutaAlteraPreco stays false.
                                StampDossierPai = "0";

                                //Lote
                                if (Lot != null && Lot != "" && !PrimaveraApp.Inventario.ArtigosLotes.Existe(Artigo, Lot))
                                {
                                    string sArtNovo = "";
                                    string sArea = "";

                                    DateTime dtCriado;

                                    if (rowOld["ProductionDate"].ToString() != "")
                                    {
                                        dtCriado = cConversions.sysMSSDateToDateTime(rowOld["ProductionDate"].ToString());
                                    }
                                    else
                                    {
                                        dtCriado = cConversions.sysMSSDateToDateTime(rowOld["MovDate"].ToString());
                                    }


                                    DateTime dtQuandoUsar;
                                    if (rowOld["Validade"].ToString() != "")
                                    {
                                        dtQuandoUsar = cConversions.sysMSSDateToDateTime(rowOld["Validade"].ToString());
                                    }
                                    else
                                    {
                                        dtQuandoUsar = PrimaveraApp.Inventario.ArtigosLotes.DaValidadeLote(Artigo, Lot);
                                    }

                                    PrimaveraApp.Base.Artigos.CriaLote(Artigo, ref Lot, Lot, dtCriado, dtQuandoUsar, sArtNovo, sArea);

                                }
                                //----------------------
                                // Fim do Lote
                                //----------------------

                                if (PrecUnit <= 0)
                                    PrecUnit = -1;

                                // Unit prices of 0 or less were replaced with -1 just above. Qtd2
                                // is the quantity; Qtd2, Warehouse and Location are passed by ref,
                                // so the code afterwards uses whatever values the call leaves in
                                // them.
                                PrimaveraApp.Compras.Documentos.AdicionaLinha(myDoc, Artigo, ref Qtd2, ref Warehouse, ref Location, PrecUnit, -1, Lot, tDesconto, tDesconto, tDesconto, tDesconto, tDesconto, PerDesconto, PerDesconto, ExecutaAlteraPreco, ExecutaAlteraPreco, ref tDesconto);

                                // The added line is read back by nLinhaDoc, then adjusted as on
                                // the transformation path: dimension search, then unit and factor.
                                myLin = myDoc.Linhas.GetEdita(nLinhaDoc);



                                //Pesquisa para verificar se pode ser a correta:
                                if (ArtigoPR.Dimensao1 != "" || ArtigoPR.Dimensao2 != "" || ArtigoPR.Dimensao3 != "")
                                {
                                    while (myLin.Artigo != Artigo && nLinhaDoc < myDoc.Linhas.NumItens)
                                    {
                                        nLinhaDoc++;
                                        myLin = myDoc.Linhas.GetEdita(nLinhaDoc);
                                    }

                                    if (myLin.Artigo != Artigo)
                                    {
                                        throw new Exception("Artigo " + Artigo + " não foi encontrado");
                                    }
                                }

                                if (Qty2UM != "" && QtyUM != Qty2UM)
                                {
                                    myLin.Unidade = Qty2UM;
                                    myLin.FactorConv = Qtd / Qtd2;
                                }


                                // VAT incidence is set to 100 here, and again after both branches.
                                myLin.PercIncidenciaIVA = 100;

                                // Unlike the order path, a non-empty location from AdicionaLinha
                                // is kept; only an empty one falls back to the warehouse code.
                                if (myLin.Localizacao == null || myLin.Localizacao == "")
                                {
                                    myLin.Localizacao = myLin.Armazem;
                                }



                            }

                            // Applied to every written line: formula quantity 0 and VAT incidence
                            // 100.
                            myLin.QuantFormula = 0;
                            myLin.PercIncidenciaIVA = 100;

                            //CamposUT
                            StdBECampos camposUtLinha = new StdBECampos();

                            // For lines from an order, the line user fields start from the order
                            // line's CamposUtil instead of an empty collection.
                            if (cAppUtils.sDocTipo.ToUpper() == "DCO" && StampBI != "")
                            {
                                camposUtLinha = myLinEncomenda.CamposUtil;
                            }

                            // Row values come from rowOld and are written by name only when both
                            // the configured name and the value are non-empty, as in the header.
                            string valorLinha = rowOld["LinUserField1"].ToString();

                            if (sLinuser1 != "" && valorLinha != "")
                            {
                                camposUtLinha[sLinuser1].Valor = valorLinha;
                            }

                            valorLinha = rowOld["LinUserField2"].ToString();

                            if (sLinuser2 != "" && valorLinha != "")
                            {
                                camposUtLinha[sLinuser2].Valor = valorLinha;
                            }

                            valorLinha = rowOld["LinUserField3"].ToString();

                            if (sLinuser3 != "" && valorLinha != "")
                            {
                                camposUtLinha[sLinuser3].Valor = valorLinha;
                            }


                            // As in the header, the collection is assigned only when it is not
                            // empty.
                            if (camposUtLinha.NumItens > 0)
                            {
                                myLin.CamposUtil = camposUtLinha;
                            }




                            // Serial numbers are attached when the row has a serial or
                            // TipoNumeroSerie is 1 or more.
                            if (Serial != "" || iTipoNumeroSerie >= 1)
                            {
                                BasBENumerosSerie NrSeries = new BasBENumerosSerie();
                                BasBENumeroSerie NrSeries2 = new BasBENumeroSerie();

                                //Artigo número de série Grelha
                                if (iTipoNumeroSerie >= 1 && cAppUtils.bNumerosSerieGrelha)
                                {
                                    // In grid mode, serials are read from u_Kapps_Serials for
                                    // every stamp in the current group's table, so a merged line
                                    // collects the serials of all its rows.
                                    DataTable dtNrSeries = cDatabase.ERP_RunQryWithResult("SELECT Serial "
                                                                                         + "FROM u_Kapps_Serials WITH(NOLOCK) "
                                                                                         + "WHERE StampLin in (SELECT StampLin FROM " + TabelaTemporariaStampLinhas + ")", out sMsg);

                                    // The number of serial rows must equal the line quantity Qtd2,
                                    // so a group of 3 units needs exactly 3 serials; any other
                                    // count rejects the document.
                                    if (dtNrSeries.Rows.Count != Qtd2)
                                    {
                                        throw new Exception("Não existêm números de série disponiveis do artigo " + Artigo + " quantidade " + nqtd2.ToString());
                                    }

                                    foreach (DataRow rowSerie in dtNrSeries.Rows)
                                    {
                                        string NrSerie = rowSerie["Serial"].ToString();


                                        NrSeries2 = new BasBENumeroSerie();
                                        NrSeries2.NumeroSerie = NrSerie;
                                        // Serials on purchase lines use module "C".
                                        NrSeries2.Modulo = "C";
                                        NrSeries.Insere(NrSeries2);
                                    }

                                    myLin.NumerosSerie = NrSeries;

                                }
                                else
                                {
                                    // Outside grid mode, the row's Serial value is attached as the
                                    // only serial.
                                    NrSeries2 = new BasBENumeroSerie();
                                    NrSeries2.NumeroSerie = Serial;
                                    NrSeries2.Modulo = "C";
                                    NrSeries.Insere(NrSeries2);
                                    myLin.NumerosSerie = NrSeries;
                                }
                            }


                            // When the last row starts a new key, the pending group was just
                            // written from rowOld. rowOld is then set to the last row and the loop
                            // runs once more to write that row as its own line; nContLin moves
                            // past Rows.Count so this check does not repeat.
                            if (nContLin == dttable.Rows.Count && !(bArtigoIgual))
                            {
                                bNewLine = true;
                                rowOld = row;
                                nContLin++;

                                // The group stamp table is rebuilt with only the last row's stamp,
                                // so its serial query sees that row alone.
                                cAppUtils.EliminaTabelaTemporaria(TabelaTemporariaStampLinhas);
                                TabelaTemporariaStampLinhas = cAppUtils.CriaTabelaTemporaria();
                                cAppUtils.InsereStampTabelaTemporaria(row["StampLin"].ToString(), TabelaTemporariaStampLinhas);
                            }

                            // The next group starts from the current row's quantities, and these
                            // are also what the second pass for the last row writes.
                            bArtigoIgual = false;
                            Qtd = nqtd;
                            Qtd2 = nqtd2;
                        }

                        // Each write is followed by a fresh, empty group table, and the current
                        // row's stamp is added to it at the end of the iteration.
                        cAppUtils.EliminaTabelaTemporaria(TabelaTemporariaStampLinhas);
                        TabelaTemporariaStampLinhas = cAppUtils.CriaTabelaTemporaria();
                    }

                    // After each row, the order in myDocFechar is closed and saved when sFecha is
                    // F and the order has an ID and is still open.
                    if (cAppUtils.sFecha.ToUpper() == "F" && myDocFechar.ID != null && myDocFechar.ID != "" && !myDocFechar.Fechado)
                    {
                        myDocFechar.Fechado = true;
                        PrimaveraApp.Compras.Documentos.Actualiza(myDocFechar);
                    }

                    // The current row becomes the previous one: its key is what the next row is
                    // compared to, and it is the row the next pending line is written from.
                    rowOld = row;

                    StampBOAnt = row["StampBo"].ToString();
                    StampBIAnt = row["StampBi"].ToString();
                    RefAnt = row["Ref"].ToString();
                    LotAnt = row["Lot"].ToString();
                    WarehouseAnt = row["Warehouse"].ToString();
                    WarehouseOutAnt = row["WarehouseOut"].ToString();
                    LocationAnt = row["Location"].ToString();
                    SerialAnt = row["Serial"].ToString();
                    QtyUMAnt = row["QtyUM"].ToString();
                    Qty2UMAnt = row["Qty2UM"].ToString();

                    LinUser1 = row["LinUserField1"].ToString();
                    LinUser2 = row["LinUserField2"].ToString();
                    LinUser3 = row["LinUserField3"].ToString();

                    // Starts the next group's stamp list with this row. A merged row was already
                    // added above, so it can appear twice, which does not change the IN query.
                    cAppUtils.InsereStampTabelaTemporaria(row["StampLin"].ToString(), TabelaTemporariaStampLinhas);
                }


                //Caso o utilizador indicar que pretende guardar os comentarios e portes na Entrega
                if (cAppUtils.sDocTipo.ToUpper() == "DCO")
                {
                    // Optionally copies special lines from each source order that contributed
                    // lines: TipoLinha "50" when bLinhaPortes is set, added as Transporte, and
                    // TipoLinha "60" when bLinhaComentario is set, added as Normal.
                    if (cAppUtils.bLinhaComentario || cAppUtils.bLinhaPortes)
                    {
                        qry = "";

                        //Linhas portes e comentário
                        string newSQL = "SELECT StampBo"
                                        + " FROM u_Kapps_DossierLin "
                                        + " WHERE stampbo IN(" + ListaSql(cAppUtils.sInternalStamp) + ") "
                                        + " AND StampBi <> '' and TerminalID = " + int.Parse(cAppUtils.sTerminalID.Trim()).ToString() + " ";
                        // The order stamps come from u_Kapps_DossierLin rows of this terminal
                        // whose StampBo is in sInternalStamp and whose StampBi is not empty; GROUP
                        // BY returns each StampBo once. int.Parse throws on a non-numeric terminal
                        // ID, which stops the whole document.
                        newSQL = newSQL + " GROUP BY StampBo";


                        DataTable dttableLinhasComentario = cDatabase.ERP_RunQryWithResult(newSQL, out sMsg);

                        // sMsg is the query's out value; a non-empty one is logged with the SQL
                        // and turned into an exception so the transaction is undone.
                        if (sMsg != "")
                        {
                            cAppUtils.AddLog("Erro a listar os documentos", newSQL, 1, out qry, true);
                            throw new Exception(sMsg);
                        }

                        foreach (DataRow rowLinhasComentario in dttableLinhasComentario.Rows)
                        {
                            StampBI2 = rowLinhasComentario["StampBo"].ToString();

                            if (PrimaveraApp.Compras.Documentos.ExisteID(StampBI2))
                            {
                                myDocFechar = PrimaveraApp.Compras.Documentos.EditaID(StampBI2);
                                // Scans every line of the order from 1 to NumItens and reads each
                                // line's TipoLinha as text.
                                int contLinhasComentario = myDocFechar.Linhas.NumItens;
                                // Limits this pass to one header text line per order, added just
                                // before the order's first copied line.
                                bool bCheckDocType = true;


                                for (int counterLinhasComentario = 1; counterLinhasComentario <= contLinhasComentario; counterLinhasComentario++)
                                {
                                    CmpBELinhaDocumentoCompra myLinComentario = null;
                                    myLinComentario = myDocFechar.Linhas.GetEdita(counterLinhasComentario);

                                    string sTipoLinha = myLinComentario.TipoLinha;

                                    if ((sTipoLinha == "50" && cAppUtils.bLinhaPortes) || (sTipoLinha == "60" && cAppUtils.bLinhaComentario))
                                    {
                                        string descricao = string.Empty;
                                        double preco = 0;
                                        BasBETiposGcp.compTipoLinhaEspecial myTipoLinha;

                                        if (cAppUtils.bLinhaEspecial && bCheckDocType)
                                        {
                                            string newdoctype = myDocFechar.Tipodoc;
                                            int newdocnum = myDocFechar.NumDoc;
                                            string newdocserie = myDocFechar.Serie;

                                            BasBETiposGcp.compTipoLinhaEspecial myTipoLinha2 = BasBETiposGcp.compTipoLinhaEspecial.Normal;
                                            double TotLinha = 1;
                                            string sDescr = newdoctype + " " + newdocserie + "/N.º" + newdocnum + " de " + myDocFechar.DataDoc.ToShortDateString();
                                            PrimaveraApp.Compras.Documentos.AdicionaLinhaEspecial(myDoc, myTipoLinha2, TotLinha, sDescr);
                                            bCheckDocType = false;
                                        }

                                        // A line of type "50" becomes a Transporte special line,
                                        // and a line of type "60" becomes a Normal one.
                                        if (sTipoLinha == "50")
                                        {
                                            myTipoLinha = BasBETiposGcp.compTipoLinhaEspecial.Transporte;
                                        }
                                        else
                                        {
                                            myTipoLinha = BasBETiposGcp.compTipoLinhaEspecial.Normal;
                                        }

                                        StampDossierPai = "0";
                                        Artigo = myLinComentario.Artigo;
                                        descricao = myLinComentario.Descricao;
                                        preco = myLinComentario.PrecUnit;

                                        // The copied line keeps its description, and its unit
                                        // price is passed as the value of the special line.
                                        PrimaveraApp.Compras.Documentos.AdicionaLinhaEspecial(myDoc, myTipoLinha, preco, descricao);

                                    }
                                }
                            }
                        }
                    }
                }


                myDoc.HoraDocDefinida = true;
                // Saves the new purchase document inside the transaction; if the save throws, the
                // catch block undoes everything done since IniciaTransaccao.
                PrimaveraApp.Compras.Documentos.Actualiza(myDoc);

                //Vai atualizar as linhas temporarias que foram guardadas no cabecalho do documento
                cAppUtils.ActualizaLinhas(myDoc.Tipodoc + " " + myDoc.Serie + "/" + myDoc.NumDoc.ToString(), TabelaTemporaria, myDoc.ID);

                //Fecha a transacção
                PrimaveraApp.TerminaTransaccao();

                // Cleared right after the commit, so the catch block does not try to undo a
                // committed transaction when printing fails.
                transStarted = false;

                // Printing runs only for iImprimeDocumento 1 (the internal and stock writers also
                // accept 2), and only with at least one copy and a report name.
                if (cAppUtils.iImprimeDocumento == 1)
                {
                    if (cAppUtils.iNumeroCopias > 0 && cAppUtils.sNomeReport != "")
                    {
                        string sTmp;

                        cAppUtils.AddLog("Debug", "A imprimir o documento", 1, out sTmp, false);
                        PrimaveraApp.Compras.Documentos.ImprimeDocumento(myDoc.Tipodoc, myDoc.Serie, myDoc.NumDoc, myDoc.Filial, cAppUtils.iNumeroCopias, cAppUtils.sNomeReport, false, "");
                        cAppUtils.AddLog("Debug", "Documento impresso", 1, out sTmp, false);
                    }
                }
                
            }
            catch (Exception ex)
            {
                //Desfaz as alterações mais recentes. Mantém o resultado das alterações gravadas com o método TerminaTransaccao()
                sMsg = ex.Message;

                // An exception without a message gets a fixed text, so the method still returns
                // false.
                if (sMsg == "")
                    sMsg = "Erro na integração das compras / Se está a utilizar campos de utilizador verifique se os campos estão criados";

                // Undoes the transaction only while one is open, that is, after IniciaTransaccao
                // and before TerminaTransaccao.
                if (transStarted)
                {
                    PrimaveraApp.DesfazTransaccao();
                }
            }
            finally
            {
                //We're done with it, so delete it.
                cAppUtils.EliminaTabelaTemporaria(TabelaTemporaria);
                // Both temporary tables are dropped on every exit; each earlier instance of the
                // group table was already dropped before it was recreated.
                cAppUtils.EliminaTabelaTemporaria(TabelaTemporariaStampLinhas);
            }

            // Returns true only when sMsg is still empty at the end.
            return (sMsg == "");
        }

        /// <summary>
        /// Builds one internal document with one ERP line per row and no grouping, for the entity
        /// side given by cAppUtils.sCFType: C loads a customer, F loads a supplier, and any other
        /// value or an empty EntityNumber leaves the entity unset. Lines carry the lot, the unit
        /// conversion, user fields and serials, and serial IDs come from earlier records where one
        /// is found. The document is saved, linked to every source stamp, committed and optionally
        /// printed; failures undo the transaction and return false.
        /// </summary>
        public static bool PDocInternos(DataTable dttable, string sCabuser1, string sCabuser2, string sCabuser3,
                                                                            string sLinuser1, string sLinuser2, string sLinuser3, out string sMsg)
        {
            sMsg = "";

            bool transStarted = false;
            bool bCabec = true;
            int nContLin = 0;
            string Filial = string.Empty;

            // Collects every row's stamp so ActualizaLinhas can update all the source lines after
            // the save.
            string TabelaTemporaria = cAppUtils.CriaTabelaTemporaria();

            try
            {
                IntBEDocumentoInterno myDoc = new IntBEDocumentoInterno();

                PrimaveraApp.IniciaTransaccao();
                transStarted = true;

                if (dttable == null || dttable.Rows.Count <= 0)
                {
                    throw new Exception("Documento sem linhas");
                }

                foreach (DataRow row in dttable.Rows)
                {
                    transStarted = true;

                    // The header comes from the first row, so EntityNumber and the header user
                    // fields of later rows are not read.
                    if (bCabec)
                    {
                        Filial = PrimaveraApp.Base.Filiais.CodigoFilial;
                        string EntidadeSt = row["EntityNumber"].ToString();

                        BasBEFornecedor myForn = null;
                        BasBECliente myClien = null;

                        DateTime dataAtual_Cab = DateTime.Now;

                        myDoc.Filial = Filial;
                        myDoc.Tipodoc = cAppUtils.sTipoDoc;
                        myDoc.Serie = cAppUtils.sSeccao;

                        // The entity side is compared without regard to case; with an empty
                        // EntityNumber neither branch runs and no entity data is copied.
                        if (cAppUtils.sCFType.ToUpper() == "C" && EntidadeSt != "")
                        {
                            myClien = PrimaveraApp.Base.Clientes.Edita(EntidadeSt);

                            myDoc.TipoEntidade = "C";
                            myDoc.CondicaoPagamento = myClien.CondPag;
                            myDoc.Nome = myClien.Nome;
                            myDoc.Morada = myClien.Morada;
                            myDoc.Localidade = myClien.Localidade;
                            myDoc.CodPostal = myClien.CodigoPostal;
                            myDoc.NumContribuinte = myClien.NumContribuinte;
                            myDoc.Entidade = EntidadeSt;

                        }
                        else if (cAppUtils.sCFType.ToUpper() == "F" && EntidadeSt != "")
                        {
                            myForn = PrimaveraApp.Base.Fornecedores.Edita(EntidadeSt);

                            myDoc.TipoEntidade = "F";
                            myDoc.CondicaoPagamento = myForn.CondPag;
                            myDoc.Nome = myForn.Nome;
                            myDoc.Morada = myForn.Morada;
                            myDoc.Localidade = myForn.Localidade;
                            myDoc.CodPostal = myForn.CodigoPostal;
                            myDoc.NumContribuinte = myForn.NumContribuinte;
                            myDoc.Entidade = EntidadeSt;
                        }
                        // Related data is filled in after the entity fields are set.
                        PrimaveraApp.Internos.Documentos.PreencheDadosRelacionados(myDoc);

                        // If filling related data leaves a series other than the configured
                        // section, the document is rejected with a message asking to check that
                        // the series exists.
                        if (myDoc.Serie != cAppUtils.sSeccao)
                        {
                            throw new Exception("Verifique se a série existe");
                        }

                        myDoc.Utilizador = cAppUtils.sUserIntegracao;
                        // HoraDefinida is set, and Data and DataVencimento both take the header
                        // timestamp taken once above.
                        myDoc.HoraDefinida = true;
                        myDoc.Data = dataAtual_Cab;
                        myDoc.DataVencimento = dataAtual_Cab;
                        // ExternalDocNum goes into Referencia unchanged, empty or not.
                        myDoc.Referencia = row["ExternalDocNum"].ToString();


                        //----------------------------------------
                        // Campos Relacionados
                        //----------------------------------------
                        //CamposUT
                        StdBECampos camposUt = new StdBECampos();

                        // Here the header user fields are built as new ftString StdBECampo entries
                        // and inserted one by one, instead of being written through the indexer of
                        // an existing collection.
                        string valorCab = row["CabUserField1"].ToString();

                        if (sCabuser1 != "" && valorCab != "")
                        {
                            StdBECampo camp = new StdBECampo();
                            camp.Nome = sCabuser1;
                            camp.Tipo = StdBETipos.EnumTipoCampo.ftString;
                            camp.Valor = valorCab;
                            camposUt.Insere(camp);
                        }


                        valorCab = row["CabUserField2"].ToString();

                        if (sCabuser2 != "" && valorCab != "")
                        {
                            StdBECampo camp = new StdBECampo();
                            camp.Nome = sCabuser2;
                            camp.Tipo = StdBETipos.EnumTipoCampo.ftString;
                            camp.Valor = valorCab;
                            camposUt.Insere(camp);
                        }

                        valorCab = row["CabUserField3"].ToString();

                        if (sCabuser3 != "" && valorCab != "")
                        {
                            StdBECampo camp = new StdBECampo();
                            camp.Nome = sCabuser3;
                            camp.Tipo = StdBETipos.EnumTipoCampo.ftString;
                            camp.Valor = valorCab;
                            camposUt.Insere(camp);
                        }

                        if (camposUt.NumItens > 0)
                        {
                            myDoc.CamposUtil = camposUt;
                        }


                        //-------------------------------------
                        // Número do Documento:
                        //-------------------------------------
                        myDoc.NumDoc = PrimaveraApp.Base.Series.ProximoNumero("N", cAppUtils.sTipoDoc, cAppUtils.sSeccao, false);

                        bCabec = false;
                    }

                    //-------------------------------------
                    // Linhas do Documento:
                    //-------------------------------------
                    nContLin++;
                    // Line fields. nContLin also serves as the 1-based index of the line
                    // AdicionaLinha adds, one line per row.
                    string Ref = row["Ref"].ToString();
                    double Qty = cConversions.sysStringToDouble(row["Qty"].ToString());
                    double Qty2 = cConversions.sysStringToDouble(row["Qty2"].ToString());
                    string Armazem = row["Warehouse"].ToString();
                    string Localizacao = row["Location"].ToString();
                    string StampBO = row["StampBo"].ToString();
                    string Lot = row["Lot"].ToString();
                    string StampLin = row["StampLin"].ToString();
                    string Serial = row["Serial"].ToString();
                    // Direct unboxing, so the column has to hold a boxed Int32; the other writers
                    // parse the value from text instead. Any other stored type, DBNull included,
                    // throws InvalidCastException.
                    int iTipoNumeroSerie = (int)row["TipoNumeroSerie"];
                    double PrecUnitario = cConversions.sysStringToDouble(row["UnitPrice"].ToString());

                    IntBELinhaDocumentoInterno myLin = null;

                    // Vai buscar o Artigo no Primavera
                    BasBEArtigo ArtigoPR = PrimaveraApp.Base.Artigos.Edita(Ref);

                    // Zero is passed for the variable and original-value arguments of
                    // AdicionaLinha.
                    double dValorOriginal = 0;

                    StampBI = row["StampBi"].ToString();
                    StampLinha = row["StampLin"].ToString();

                    // Every row's stamp is collected for ActualizaLinhas.
                    cAppUtils.InsereStampTabelaTemporaria(row["StampLin"].ToString(), TabelaTemporaria);

                    //----------------------
                    // Lote
                    //----------------------
                    if (Lot != null && Lot != "" && !PrimaveraApp.Inventario.ArtigosLotes.Existe(Ref, Lot))
                    {
                        // Lot creation as in pDocCompras: the production date or MovDate, and the
                        // expiry from Validade or DaValidadeLote.
                        string sArtNovo = "";
                        string sArea = "";

                        DateTime dtCriado;

                        if (row["ProductionDate"].ToString() != "")
                        {
                            dtCriado = cConversions.sysMSSDateToDateTime(row["ProductionDate"].ToString());
                        }
                        else
                        {
                            dtCriado = cConversions.sysMSSDateToDateTime(row["MovDate"].ToString());
                        }


                        DateTime dtQuandoUsar;
                        if (row["Validade"].ToString() != "")
                        {
                            dtQuandoUsar = cConversions.sysMSSDateToDateTime(row["Validade"].ToString());
                        }
                        else
                        {
                            dtQuandoUsar = PrimaveraApp.Inventario.ArtigosLotes.DaValidadeLote(Ref, Lot);
                        }

                        PrimaveraApp.Base.Artigos.CriaLote(Ref, ref Lot, Lot, dtCriado, dtQuandoUsar, sArtNovo, sArea);

                    }
                    //----------------------
                    // Fim do Lote
                    //----------------------


                    PrimaveraApp.Internos.Documentos.AdicionaLinha(myDoc, Ref, Armazem, Localizacao, Lot, PrecUnitario, dValorOriginal, Qty2, dValorOriginal, dValorOriginal, dValorOriginal);
                    // The added line is read back by nContLin, which holds as long as each
                    // AdicionaLinha call adds exactly one line.
                    myLin = myDoc.Linhas.GetEdita(nContLin);

                    // Unit and factor are set for every line, with no check that Qty2UM differs
                    // from the first unit. Example: Qty 10 and Qty2 10 give factor 1, while Qty2 0
                    // makes the factor infinity or NaN.
                    myLin.Unidade = row["Qty2UM"].ToString();
                    myLin.FactorConv = Qty / Qty2;
                    myLin.QntFormula = 0;


                    // An empty location falls back to the warehouse code.
                    if (myLin.Localizacao == null || myLin.Localizacao == "")
                    {
                        myLin.Localizacao = myLin.Armazem;
                    }



                    //CamposUT linha
                    StdBECampos camposUtLinha = new StdBECampos();

                    string valor = row["LinUserField1"].ToString();

                    if (sLinuser1 != "" && valor != "")
                    {
                        StdBECampo camp = new StdBECampo();
                        camp.Nome = sLinuser1;
                        camp.Tipo = StdBETipos.EnumTipoCampo.ftString;
                        camp.Valor = valor;
                        camposUtLinha.Insere(camp);
                    }

                    valor = row["LinUserField2"].ToString();

                    if (sLinuser2 != "" && valor != "")
                    {
                        StdBECampo camp = new StdBECampo();
                        camp.Nome = sLinuser2;
                        camp.Tipo = StdBETipos.EnumTipoCampo.ftString;
                        camp.Valor = valor;
                        camposUtLinha.Insere(camp);
                    }

                    valor = row["LinUserField3"].ToString();

                    if (sLinuser3 != "" && valor != "")
                    {
                        StdBECampo camp = new StdBECampo();
                        camp.Nome = sLinuser3;
                        camp.Tipo = StdBETipos.EnumTipoCampo.ftString;
                        camp.Valor = valor;
                        camposUtLinha.Insere(camp);
                    }

                    if (camposUtLinha.NumItens > 0)
                    {
                        myLin.CamposUtil = camposUtLinha;
                    }



                    // Serials are attached when the row has one or TipoNumeroSerie is 1 or more.
                    if (Serial != "" || iTipoNumeroSerie >= 1)
                    {
                        BasBENumerosSerie NrSeries = new BasBENumerosSerie();
                        BasBENumeroSerie NrSeries2 = new BasBENumeroSerie();
                        string sIdNumeroSerie = "";

                        // In grid mode, serials are read for this row's StampLin with LIKE. Only a
                        // row with no serials at all is rejected; the count is not compared with
                        // Qty2.
                        if (iTipoNumeroSerie >= 1 && cAppUtils.bNumerosSerieGrelha)
                        {
                            DataTable dtNrSeries = cDatabase.ERP_RunQryWithResult("SELECT Serial "
                                                                                 + "FROM u_Kapps_Serials WITH(NOLOCK) "
                                                                                 + "WHERE StampLin Like '" + EscapaSql(StampLin) + "'", out sMsg);

                            if (dtNrSeries.Rows.Count == 0)
                            {
                                throw new Exception("Não existêm números de série disponiveis do artigo " + Ref + " quantidade " + Qty2.ToString());
                            }

                            foreach (DataRow rowSerie in dtNrSeries.Rows)
                            {
                                string NrSerie = rowSerie["Serial"].ToString();

                                //strid to get id of serial number
                                DataTable dtId = cDatabase.ERP_RunQryWithResult("SELECT TOP 1 idNumeroSerie "
                                                                                    + "FROM LinhasNumSerie WITH(NOLOCK) "
                                                                                    + "WHERE NumSerie = '" + EscapaSql(NrSerie) + "' and (Modulo = 'C' or Modulo = 'N') "
                                                                                    + "ORDER BY NumRegisto DESC", out sMsg);
                                // The newest LinhasNumSerie record (highest NumRegisto) in module
                                // C or N supplies the serial's ID, upper-cased, so the serial is
                                // linked to the ID already recorded for it. An unknown serial gets
                                // a new upper-case GUID.
                                if (dtId.Rows.Count > 0)
                                {
                                    sIdNumeroSerie = dtId.Rows[0][0].ToString().ToUpper();
                                }
                                else
                                {
                                    sIdNumeroSerie = Guid.NewGuid().ToString().ToUpper();
                                }

                                NrSeries2 = new BasBENumeroSerie();
                                NrSeries2.NumeroSerie = NrSerie;
                                // Serials on internal lines use module "N".
                                NrSeries2.Modulo = "N";
                                NrSeries2.IdNumeroSerie = sIdNumeroSerie;
                                NrSeries.Add(NrSeries2);
                            }
                            myLin.NumerosSerie = NrSeries;
                        }
                        else
                        {
                            //strid to get id of serial number
                            DataTable dtId = cDatabase.ERP_RunQryWithResult("SELECT TOP 1 idNumeroSerie "
                                                                                + "FROM LinhasNumSerie WITH(NOLOCK) "
                                                                                + "WHERE NumSerie = '" + EscapaSql(Serial) + "' and (Modulo = 'C' or Modulo = 'N') "
                                                                                + "ORDER BY NumRegisto DESC", out sMsg);
                            if (dtId.Rows.Count > 0)
                            {
                                sIdNumeroSerie = dtId.Rows[0][0].ToString().ToUpper();
                            }
                            else
                            {
                                sIdNumeroSerie = Guid.NewGuid().ToString().ToUpper();
                            }

                            NrSeries2 = new BasBENumeroSerie();
                            NrSeries2.NumeroSerie = Serial;
                            NrSeries2.Modulo = "N";
                            NrSeries2.IdNumeroSerie = sIdNumeroSerie;

                            NrSeries.Insere(NrSeries2);
                            myLin.NumerosSerie = NrSeries;
                        }
                    }
                }

                // Saves the internal document inside the transaction; if it throws, the catch
                // block undoes the transaction.
                PrimaveraApp.Internos.Documentos.Actualiza(myDoc);

                //Vai atualizar as linhas temporarias que foram guardadas no cabecalho do documento
                cAppUtils.ActualizaLinhas(myDoc.Tipodoc + " " + myDoc.Serie + "/" + myDoc.NumDoc.ToString(), TabelaTemporaria, myDoc.ID);

                //Fecha a transacção
                PrimaveraApp.TerminaTransaccao();

                transStarted = false;

                // Printing runs for iImprimeDocumento 1 or 2, after the commit, so a print failure
                // returns false without undoing the document.
                if (cAppUtils.iImprimeDocumento == 2 || cAppUtils.iImprimeDocumento == 1)
                {
                    if (cAppUtils.iNumeroCopias > 0 && cAppUtils.sNomeReport != "")
                    {
                        string sTmp;

                        cAppUtils.AddLog("Debug", "A imprimir o documento", 1, out sTmp, false);
                        PrimaveraApp.Internos.Documentos.ImprimeDocumento(myDoc.Tipodoc, myDoc.Serie, myDoc.NumDoc, myDoc.Filial, cAppUtils.iNumeroCopias, cAppUtils.sNomeReport, false, "");
                        cAppUtils.AddLog("Debug", "Documento impresso", 1, out sTmp, false);
                    }
                }

            }
            catch (Exception ex)
            {
                //Desfaz as alterações mais recentes. Mantém o resultado das alterações gravadas com o método TerminaTransaccao()
                sMsg = ex.Message;

                if (sMsg == "")
                    sMsg = "Erro na integração dos documentos internos";

                if (transStarted)
                {
                    PrimaveraApp.DesfazTransaccao();
                }
            }
            finally
            {
                //We're done with it, so delete it.
                cAppUtils.EliminaTabelaTemporaria(TabelaTemporaria);
            }

            return (sMsg == "");
        }

        /// <summary>
        /// Builds one stock transfer document. Agrupa first merges the rows, then each merged row
        /// becomes an origin line with one destination line, both in state DISP. The document
        /// type's tipodocumento decides the line type written on each origin line. Serials come
        /// from the grouped u_Kapps serials, from unassigned ArtigoNumSerie entries in the origin
        /// warehouse, or from the row's own serial, and #TempSerial records the serials already
        /// assigned so later lines in the same call do not pick them again.
        /// </summary>
        public static bool pDocStock(DataTable dttable, string sCabuser1, string sCabuser2, string sCabuser3,
                                                                            string sLinuser1, string sLinuser2, string sLinuser3, out string sMsg)
        {
            sMsg = "";

            bool transStarted = false;
            bool bCabec = true;
            int nContLin = 0;

            // Origin and destination warehouse and location, reset for each row.
            string sArmOrigem = "";
            string sArmDestino = "";
            string sLocalOrigem = "";
            string sLocalDestino = "";

            // Line type for origin lines: "S" for tipodocumento 9 or 2, "E" for 1, and empty for
            // any other value.
            string Destino = "";
            string Filial = string.Empty;
            // The next number of the series, used as the NumDoc of the created document.
            int iDocAgrupado = 0;

            // TabelaNrSeries receives serials from Agrupa, keyed by group stamp; TabelaTemporaria
            // receives every original stamp.
            string TabelaNrSeries = cAppUtils.CriaTabelaTemporaria();
            string TabelaTemporaria = cAppUtils.CriaTabelaTemporaria();
            // #TempSerial lists, by reference, the serials already assigned in this call; it is
            // created before the try block and dropped at the end or in finally.
            string SQLSerial = "CREATE TABLE #TempSerial(Ref varchar(48), NumSerie varchar(30))";

            cDatabase.ERP_RunQryNoResult(SQLSerial, out sMsg);

            // These checks run before the try block, so their exceptions go straight to the caller
            // instead of becoming a false return.
            if (sMsg != "")
            {
                throw new Exception("Erro ao criar tabela temporaria!");
            }

            SQLSerial = "SELECT TipoDocumento FROM DocumentosStk WHERE Documento='" + EscapaSql(cAppUtils.sTipoDoc) + "'";

            DataTable dt = cDatabase.ERP_RunQryWithResult(SQLSerial, out sMsg);

            if (sMsg != "")
            {
                // When the type lookup fails, #TempSerial is dropped first, because the finally
                // block below does not cover this point.
                cDatabase.ERP_RunQryNoResult("DROP TABLE #TempSerial", out string sMsgTemp);
                throw new Exception("Erro ao consultar os detalhes do tipo de documento!");
            }

            // Only the first result row is read; a missing row leaves Destino empty.
            if (dt != null && dt.Rows.Count > 0)
            {
                if (dt.Rows[0][0].ToString() == "9")
                {
                    Destino = "S"; //Consumo Outro
                }

                if (dt.Rows[0][0].ToString() == "2") // coloquei a saida para consumo tb como ordem de saida
                {
                    Destino = "S"; //Saida
                }

                if (dt.Rows[0][0].ToString() == "1")
                {
                    Destino = "E"; //Entrada
                }
            }



            try
            {
                InvBEDocumentoTransf myDoc = new InvBEDocumentoTransf();

                PrimaveraApp.IniciaTransaccao();
                transStarted = true;

                if (dttable == null || dttable.Rows.Count <= 0)
                {
                    throw new Exception("Documento sem linhas");
                }

                // Agrupa merges rows that share every key column (reference, unit, lot, price,
                // serial, warehouses, locations, dates, user fields and entity) and sums Qty and
                // Qty2. For example, two rows of the same item and lot with Qty2 3 and 4 become
                // one line of 7. It also fills both temporary tables.
                DataTable table = Agrupa(dttable, TabelaTemporaria, TabelaNrSeries); //Group By With Qty and Qty2 Sum

                foreach (DataRow row in table.Rows)
                {
                    transStarted = true;

                    if (bCabec)
                    {
                        Filial = PrimaveraApp.Base.Filiais.CodigoFilial;
                        DateTime dataAtual = DateTime.Now;

                        myDoc.Filial = Filial;
                        myDoc.Tipodoc = cAppUtils.sTipoDoc;
                        myDoc.Serie = cAppUtils.sSeccao;
                        myDoc.Utilizador = cAppUtils.sUserIntegracao;

                        //Preenche os dados que estão do lado do Cliente / Fornecedor
                        PrimaveraApp.Inventario.Transferencias.PreencheDadosRelacionados(myDoc);

                        myDoc.Data = dataAtual;
                        // Transfers carry no entity.
                        myDoc.TipoEntidade = "";

                        //----------------------------------------
                        // Campos Relacionados
                        //----------------------------------------
                        //CamposUT
                        StdBECampos camposUt = new StdBECampos();

                        // User fields are built as in PDocInternos: new ftString entries, each
                        // added only when both the name and the value are non-empty.
                        string valorCab = row["CabUserField1"].ToString();

                        if (sCabuser1 != "" && valorCab != "")
                        {
                            StdBECampo camp = new StdBECampo();
                            camp.Nome = sCabuser1;
                            camp.Tipo = StdBETipos.EnumTipoCampo.ftString;
                            camp.Valor = valorCab;
                            camposUt.Insere(camp);
                        }


                        valorCab = row["CabUserField2"].ToString();

                        if (sCabuser2 != "" && valorCab != "")
                        {
                            StdBECampo camp = new StdBECampo();
                            camp.Nome = sCabuser2;
                            camp.Tipo = StdBETipos.EnumTipoCampo.ftString;
                            camp.Valor = valorCab;
                            camposUt.Insere(camp);
                        }

                        valorCab = row["CabUserField3"].ToString();

                        if (sCabuser3 != "" && valorCab != "")
                        {
                            StdBECampo camp = new StdBECampo();
                            camp.Nome = sCabuser3;
                            camp.Tipo = StdBETipos.EnumTipoCampo.ftString;
                            camp.Valor = valorCab;
                            camposUt.Insere(camp);
                        }

                        if (camposUt.NumItens > 0)
                        {
                            myDoc.CamposUtil = camposUt;
                        }

                        //-------------------------------------
                        // Número do Documento:
                        //-------------------------------------
                        iDocAgrupado = PrimaveraApp.Base.Series.ProximoNumero("S", cAppUtils.sTipoDoc, cAppUtils.sSeccao, false);

                        // The number comes from the series in module "S".
                        myDoc.NumDoc = iDocAgrupado;


                        bCabec = false;
                    }

                    //-------------------------------------
                    // Linhas do Documento:
                    //-------------------------------------
                    nContLin++;
                    // The quantities are the decimal sums from Agrupa, turned into doubles through
                    // their text form.
                    string Ref = row["Ref"].ToString();
                    double Qty = cConversions.sysStringToDouble(row["Qty"].ToString());
                    double Qty2 = cConversions.sysStringToDouble(row["Qty2"].ToString());
                    sArmOrigem = "";
                    sArmDestino = "";
                    sLocalOrigem = "";
                    sLocalDestino = "";
                    string Lot = row["Lot"].ToString();
                    double PrecUnitario = cConversions.sysStringToDouble(row["UnitPrice"].ToString());
                    string Serial = row["Serial"].ToString();
                    // Parsed from text because Agrupa stores TipoNumeroSerie as a string column;
                    // empty text throws FormatException.
                    int iTipoNumeroSerie = Convert.ToInt32(row["TipoNumeroSerie"].ToString());

                    InvBELinhaOrigemTransf myLin = new InvBELinhaOrigemTransf();
                    InvBELinhaDestinoTransf myLinDestino = new InvBELinhaDestinoTransf();

                    // Vai buscar o Artigo no Primavera
                    BasBEArtigo ArtigoPR = PrimaveraApp.Base.Artigos.Edita(Ref);

                    // Vai buscar o Tipo de artigo no Primavera
                    BasBETipoArtigo TipoArtigoPR = PrimaveraApp.Base.TiposArtigo.Edita(ArtigoPR.TipoArtigo);

                    double dValorOriginal = 0;

                    StampLinha = row["StampLin"].ToString();

                    // Warehouse and Location are the origin; WarehouseOut and LocationOut are the
                    // destination.
                    sArmOrigem = row["Warehouse"].ToString();
                    sArmDestino = row["WarehouseOut"].ToString();
                    sLocalOrigem = row["Location"].ToString();
                    sLocalDestino = row["LocationOut"].ToString();


                    //----------------------
                    // Lote
                    //----------------------
                    if (Lot != null && Lot != "" && !PrimaveraApp.Inventario.ArtigosLotes.Existe(Ref, Lot))
                    {
                        string sArtNovo = "";
                        string sArea = "";

                        DateTime dtCriado;

                        if (row["ProductionDate"].ToString() != "")
                        {
                            dtCriado = cConversions.sysMSSDateToDateTime(row["ProductionDate"].ToString());
                        }
                        else
                        {
                            dtCriado = cConversions.sysMSSDateToDateTime(row["MovDate"].ToString());
                        }


                        DateTime dtQuandoUsar;
                        if (row["Validade"].ToString() != "")
                        {
                            dtQuandoUsar = cConversions.sysMSSDateToDateTime(row["Validade"].ToString());
                        }
                        else
                        {
                            dtQuandoUsar = PrimaveraApp.Inventario.ArtigosLotes.DaValidadeLote(Ref, Lot);
                        }

                        PrimaveraApp.Base.Artigos.CriaLote(Ref, ref Lot, Lot, dtCriado, dtQuandoUsar, sArtNovo, sArea);

                    }
                    //----------------------
                    // Fim do Lote
                    //----------------------

                    //Linha origem
                    myLin.Artigo = Ref;
                    // The origin line takes Qty2 as its quantity in the Qty2UM unit, with factor
                    // Qty / Qty2: Qty 12 and Qty2 1 give factor 12. Its type starts as the article
                    // type's TipoLinha and is replaced by Destino after insertion.
                    myLin.Descricao = ArtigoPR.Descricao;
                    myLin.Armazem = sArmOrigem;
                    myLin.Localizacao = sLocalOrigem;
                    myLin.Lote = Lot;
                    myLin.Quantidade = Qty2;
                    myLin.PrecUnit = PrecUnitario;
                    myLin.VariavelA = dValorOriginal;
                    myLin.VariavelB = dValorOriginal;
                    myLin.VariavelC = dValorOriginal;
                    myLin.INV_EstadoOrigem = "DISP";
                    myLin.TipoLinha = TipoArtigoPR.TipoLinha;
                    myLin.Unidade = row["Qty2UM"].ToString();
                    myLin.FactorConv = Qty / Qty2;


                    //Linha Destino
                    myLinDestino.Artigo = Ref;
                    // The destination line repeats the origin's article, lot, quantity, price,
                    // unit and factor, with the destination warehouse and location and state DISP.
                    myLinDestino.Armazem = sArmDestino;
                    myLinDestino.Localizacao = sLocalDestino;
                    myLinDestino.Lote = Lot;
                    myLinDestino.Quantidade = Qty2;
                    myLinDestino.PrecUnit = PrecUnitario;
                    myLinDestino.VariavelA = dValorOriginal;
                    myLinDestino.VariavelB = dValorOriginal;
                    myLinDestino.VariavelC = dValorOriginal;
                    myLinDestino.INV_EstadoDestino = "DISP";
                    myLinDestino.TipoLinha = TipoArtigoPR.TipoLinha;
                    myLinDestino.Unidade = row["Qty2UM"].ToString();
                    myLinDestino.FactorConv = Qty / Qty2;


                    if (Serial != "" || iTipoNumeroSerie >= 1)
                    {
                        BasBENumerosSerie NrSeries = new BasBENumerosSerie();
                        BasBENumeroSerie NrSeries2 = new BasBENumeroSerie();

                        //Artigo número de série Grelha
                        if (iTipoNumeroSerie == 1 && cAppUtils.bNumerosSerieGrelha)
                        {
                            // Type 1 in grid mode: the serials are read from TabelaNrSeries under
                            // this group's stamp, where Agrupa put the serials of every row merged
                            // into it.
                            DataTable dtNrSeries = cDatabase.ERP_RunQryWithResult("SELECT Serial "
                                                                                 + "FROM " + TabelaNrSeries + " WITH(NOLOCK) "
                                                                                 + "WHERE StampLin='" + EscapaSql(StampLinha) + "'", out sMsg);

                            // The count must equal Qty2, so a merged line of 3 units needs exactly
                            // 3 serials.
                            if (dtNrSeries.Rows.Count != Qty2)
                            {
                                throw new Exception("Não existêm números de série disponiveis do artigo " + Ref + " quantidade " + Qty2.ToString());
                            }

                            foreach (DataRow rowSerie in dtNrSeries.Rows)
                            {
                                string NrSerie = rowSerie["Serial"].ToString();


                                NrSeries2 = new BasBENumeroSerie();
                                NrSeries2.NumeroSerie = NrSerie;
                                NrSeries2.Modulo = "N";
                                // Each serial gets a fresh GUID as its ID here, unlike the lookup
                                // path further down.
                                NrSeries2.IdNumeroSerie = Guid.NewGuid().ToString();
                                NrSeries.Insere(NrSeries2);
                            }
                            myLinDestino.NumerosSerie = NrSeries;
                        }
                        else if (iTipoNumeroSerie == 2)
                        {
                            //Buscar o número de série disponivel num armazem / localização
                            SQLSerial = "SELECT TOP " + Qty2.ToString() + " NumSerie ";
                            // Type 2 takes the first Qty2 serials of the article in the origin
                            // warehouse that this call has not assigned yet; TOP uses Qty2's text
                            // form, so 3 gives TOP 3. There is no ORDER BY, so the database
                            // decides which free serials come back.
                            SQLSerial += "FROM ArtigoNumSerie WITH(NOLOCK) ";
                            SQLSerial += "WHERE Artigo = '" + EscapaSql(Ref) + "' and Armazem = '" + EscapaSql(row["Warehouse"].ToString()) + "'";
                            SQLSerial += " and NumSerie not in (SELECT NumSerie FROM #TempSerial) ";

                            DataTable dtNrSeries = cDatabase.ERP_RunQryWithResult(SQLSerial, out sMsg);

                            // Fewer free serials than Qty2 rejects the document.
                            if (dtNrSeries.Rows.Count < Qty2)
                            {
                                throw new Exception("Não existêm números de série disponiveis do artigo " + Ref + " quantidade " + Qty2.ToString());
                            }

                            foreach (DataRow rowSerie in dtNrSeries.Rows)
                            {
                                string NrSerie = rowSerie["NumSerie"].ToString();
                                NrSeries2 = new BasBENumeroSerie();
                                NrSeries2.NumeroSerie = NrSerie;
                                NrSeries2.Modulo = "N";
                                NrSeries2.IdNumeroSerie = Guid.NewGuid().ToString();
                                NrSeries.Insere(NrSeries2);

                                // Each chosen serial is recorded in #TempSerial so later lines for
                                // the same article skip it.
                                SQLSerial = "INSERT INTO #TempSerial(Ref, NumSerie) VALUES('" + EscapaSql(Ref) + "','" + EscapaSql(NrSerie) + "')";
                                cDatabase.ERP_RunQryNoResult(SQLSerial, out sMsg);

                                if (sMsg != "")
                                {
                                    throw new Exception("Erro ao criar tabela temporaria!");
                                }
                            }

                            myLinDestino.NumerosSerie = NrSeries;
                        }
                        else
                        {
                            //strid to get id of serial number
                            DataTable dtId = cDatabase.ERP_RunQryWithResult("SELECT TOP 1 idNumeroSerie "
                                                                                + "FROM LinhasNumSerie WITH(NOLOCK) "
                                                                                + "WHERE NumSerie = '" + EscapaSql(Serial) + "' and (Modulo = 'C' or Modulo = 'N') "
                                                                                + "ORDER BY NumRegisto DESC", out sMsg);
                            // A single given serial must already have an ID in LinhasNumSerie for
                            // module C or N; TOP 1 returns zero or one row, so an unknown serial
                            // throws.
                            if (dtId.Rows.Count != 1)
                            {
                                throw new Exception("Não existe o número de série " + Serial + " do artigo " + Ref);
                            }

                            NrSeries2 = new BasBENumeroSerie();
                            NrSeries2.NumeroSerie = Serial;
                            NrSeries2.Modulo = "N";
                            NrSeries2.Manual = 0;
                            NrSeries2.IdNumeroSerie = dtId.Rows[0][0].ToString();

                            NrSeries.Insere(NrSeries2);
                            myLinDestino.NumerosSerie = NrSeries;
                        }
                    }

                    // Each origin line holds exactly one destination line, and the serials are
                    // attached to the destination side.
                    myLin.LinhasDestino.Add(myLinDestino);
                    myDoc.LinhasOrigem.Insere(myLin);

                    // Destino replaces the TipoLinha taken from the article type once the line is
                    // inserted; when Destino is empty, the line type becomes empty.
                    myLin.TipoLinha = Destino;


                    //CamposUT linha origem
                    StdBECampos camposUtLinha = new StdBECampos();

                    // The line user fields go on the origin line only, built the same way as the
                    // header fields.
                    string valor = row["LinUserField1"].ToString();

                    if (sLinuser1 != "" && valor != "")
                    {
                        StdBECampo camp = new StdBECampo();
                        camp.Nome = sLinuser1;
                        camp.Tipo = StdBETipos.EnumTipoCampo.ftString;
                        camp.Valor = valor;
                        camposUtLinha.Insere(camp);
                    }

                    valor = row["LinUserField2"].ToString();

                    if (sLinuser2 != "" && valor != "")
                    {
                        StdBECampo camp = new StdBECampo();
                        camp.Nome = sLinuser2;
                        camp.Tipo = StdBETipos.EnumTipoCampo.ftString;
                        camp.Valor = valor;
                        camposUtLinha.Insere(camp);
                    }

                    valor = row["LinUserField3"].ToString();

                    if (sLinuser3 != "" && valor != "")
                    {
                        StdBECampo camp = new StdBECampo();
                        camp.Nome = sLinuser3;
                        camp.Tipo = StdBETipos.EnumTipoCampo.ftString;
                        camp.Valor = valor;
                        camposUtLinha.Insere(camp);
                    }

                    if (camposUtLinha.NumItens > 0)
                    {
                        myLin.CamposUtil = camposUtLinha;
                    }
                }

                // Actualiza can report problems in sMsg without throwing: they stop the document.
                PrimaveraApp.Inventario.Transferencias.Actualiza(myDoc, ref sMsg);

                // A message from Actualiza is turned into an exception so the transaction is
                // undone.
                if (sMsg != "")
                {
                    throw new Exception(sMsg);
                }

                // The label passed to ActualizaLinhas: type TRA, series A and number 15 give "TRA
                // A/15".
                string DocAgrupado = myDoc.Tipodoc + " " + myDoc.Serie + "/" + myDoc.NumDoc.ToString();

                // The serial table is dropped inside the transaction. When an earlier step throws,
                // the finally block drops it.
                SQLSerial = "DROP TABLE #TempSerial";
                cDatabase.ERP_RunQryNoResult(SQLSerial, out sMsg);

                if (sMsg != "")
                {
                    throw new Exception("Erro a eliminar a tabela temporaria!");
                }

                cAppUtils.ActualizaLinhas(DocAgrupado, TabelaTemporaria, myDoc.ID);

                //Fecha a transacção
                PrimaveraApp.TerminaTransaccao();

                transStarted = false;

                // Printing happens as in PDocInternos: iImprimeDocumento 1 or 2, at least one copy
                // and a report name, and only after the commit.
                if (cAppUtils.iImprimeDocumento == 2 || cAppUtils.iImprimeDocumento == 1)
                {
                    if (cAppUtils.iNumeroCopias > 0 && cAppUtils.sNomeReport != "")
                    {
                        string sTmp;

                        cAppUtils.AddLog("Debug", "A imprimir o documento", 1, out sTmp, false);

                        PrimaveraApp.Internos.Documentos.ImprimeDocumento(myDoc.Tipodoc, myDoc.Serie, myDoc.NumDoc, myDoc.Filial, cAppUtils.iNumeroCopias, cAppUtils.sNomeReport, false, "");
                        cAppUtils.AddLog("Debug", "Documento impresso", 1, out sTmp, false);
                    }
                }

            }
            catch (Exception ex)
            {
                //Desfaz as alterações mais recentes. Mantém o resultado das alterações gravadas com o método TerminaTransaccao()
                sMsg = ex.Message;

                if (sMsg == "")
                    sMsg = "Erro na integração dos documentos de stock";

                if (transStarted)
                {
                    PrimaveraApp.DesfazTransaccao();
                }
            }
            finally
            {
                //We're done with it, so delete it.
                cAppUtils.EliminaTabelaTemporaria(TabelaTemporaria);
                cAppUtils.EliminaTabelaTemporaria(TabelaNrSeries);
                // DROP TABLE IF EXISTS has no effect when the table was already dropped before the
                // commit; its message is not checked.
                cDatabase.ERP_RunQryNoResult("DROP TABLE IF EXISTS #TempSerial", out string sMsgTemp);
            }

            return (sMsg == "");
        }

        //Inventario

        public static bool pInventario(DataTable dtCab, DataTable dtLin, int TipoContagem, out string sMsg)
        {

            // Creates a new ERP inventory (TipoContagem 2) or extends a stored one (TipoContagem
            // 1) with counted lines. Each dtLin row either merges into an existing line with the
            // same article, location and lot, ignoring case, adding its quantity and serial, or
            // becomes a new line with one DISP detail whose original quantity is the stock at the
            // row's MovDate. After the save, the inventory moves from EstadoDoc 1 to 2 and the
            // u_Kapps stock rows for sInternalStamp are marked synced before the commit.
            sMsg = "";

            bool transStarted = false;
            int nContLin = 0;
            // True when the row matches no line already in myInv.
            bool bLinhaNova = false;

            InvBEInventario myInv = null;
            InvBELinhaInventario InvLin = null;
            InvBEDetalheLinhaInventario InvDet = null;

            // Serial collections reused across rows; a merged row adds to the collection its line
            // already has.
            BasBENumerosSerie NrSeries = new BasBENumerosSerie();
            BasBENumeroSerie NrSeries2 = new BasBENumeroSerie();

            try
            {

                // Starts as an empty inventory, which TipoContagem 1 replaces with the stored one.
                myInv = new InvBEInventario();

                // For TipoContagem 1, each header row loads the inventory by CabKey, so with
                // several header rows the last one wins. This runs before the transaction opens.
                foreach (DataRow linha in dtCab.Rows)
                {
                    if (TipoContagem == 1)
                    {
                        myInv = PrimaveraApp.Inventario.Inventarios.EditaID(linha["CabKey"].ToString());
                    }
                }

                PrimaveraApp.IniciaTransaccao();
                transStarted = true;

                if (dtCab == null || dtCab.Rows.Count <= 0)
                {
                    throw new Exception("Documento sem linhas");
                }

                foreach (DataRow rowCab in dtCab.Rows)
                {
                    // For TipoContagem 2, the header is filled from each header row in turn, so
                    // the last row's values remain.
                    if (TipoContagem == 2)
                    {
                        string NumOperacao = "";

                        DateTime dtdocDate = DateTime.Parse(rowCab["DocDate"].ToString());

                        int intYear = dtdocDate.Year;

                        // The next number for DocDate's year is the largest numdoc whose text
                        // starts with that year, plus one. When the result text is empty, the
                        // number becomes the year followed by 000001.
                        string sSQL = "SELECT max(numdoc)+1 as numdoc FROM INV_CabecInventarios (NOLOCK) WHERE numdoc like '" + intYear.ToString() + "%'";

                        StdBELista objListsql = PrimaveraApp.Consulta(sSQL);

                        if (objListsql.Valor("numdoc").ToString() != "" && objListsql.Valor("numdoc").ToString() != null)
                        {
                            NumOperacao = objListsql.Valor("numdoc").ToString();
                        }
                        else
                        {
                            NumOperacao = intYear.ToString() + "000001";
                        }

                        //----------------------------------------
                        // Campos Cabeçalho
                        //----------------------------------------
                        myInv.Id = Guid.Parse(PrimaveraApp.DSO.Plat.FuncoesGlobais.CriaGuid(true));
                        // The number text is converted to an int for NumDoc.
                        myInv.NumDoc = cConversions.sysStringToInt(NumOperacao);
                        myInv.Descricao = rowCab["DocumentName"].ToString();
                        myInv.DataDoc = DateTime.Parse(rowCab["DocDate"].ToString());
                        myInv.DataStock = DateTime.Parse(rowCab["DocDate"].ToString());
                        myInv.EmModoEdicao = true;
                        myInv.Responsavel = cAppUtils.UTILIZADOR_ERP;
                        // EstadoDoc stays 1 while lines are added and is raised to 2 after the
                        // save below.
                        myInv.EstadoDoc = 1;
                        myInv.ArtigosInventariadosAteData = DateTime.Parse(rowCab["DocDate"].ToString());
                        // Fixed bounds of -99999999 and 99999999 for the value and stock filters.
                        myInv.ValorMinimoArt = -99999999;
                        myInv.ValorMaximoArt = 99999999;
                        myInv.StockMinimoArt = -99999999;
                        myInv.StockMaximoArt = 99999999;
                    }
                }


                string sArmazemInventario = "";
                double QuantidadeArtigo = 0;

                foreach (DataRow row in dtLin.Rows)
                {
                    // Until a matching line is found, the row makes a new line.
                    bLinhaNova = true;

                    // An empty Location falls back to the warehouse code, both for matching and
                    // for the stock query.
                    string sArmazemOrigem = row["Warehouse"].ToString();
                    string sLocalizacaoOrigem = row["Location"].ToString();

                    if (sLocalizacaoOrigem == "")
                    {
                        sLocalizacaoOrigem = sArmazemOrigem;
                    }

                    string Ref = row["Ref"].ToString();
                    string sLote = row["Lot"].ToString();

                    int counter = 0;

                    // Linear search over the existing lines. A match needs equal article, location
                    // and lot, ignoring case, so a row with an empty lot matches only lines
                    // without a lot.
                    while (counter <= ((List<InvBELinhaInventario>)myInv.Linhas).Count - 1)
                    {
                        string Artigo = ((InvBELinhaInventario)myInv.Linhas[counter]).Artigo.ToString();


                        string Localizacao = "";

                        if (((InvBELinhaInventario)myInv.Linhas[counter]).Localizacao != null)
                            Localizacao = ((InvBELinhaInventario)myInv.Linhas[counter]).Localizacao.ToString();


                        string Lote = "";

                        if (((InvBELinhaInventario)myInv.Linhas[counter]).Lote != null)
                            Lote = ((InvBELinhaInventario)myInv.Linhas[counter]).Lote.ToString();

                        if (Artigo.Equals(Ref, StringComparison.InvariantCultureIgnoreCase) &&
                           Localizacao.Equals(sLocalizacaoOrigem, StringComparison.InvariantCultureIgnoreCase) &&
                           Lote.Equals(sLote, StringComparison.InvariantCultureIgnoreCase))
                        {
                            // nContLin here is the 0-based list index of the matched line, used to
                            // reach the line and its first detail.
                            nContLin = counter;

                            bLinhaNova = false;
                            break;
                        }

                        counter = counter + 1;
                    }


                    // A new line is numbered after the lines already present.
                    if (bLinhaNova)
                    {
                        // A new line is numbered after the lines already there, in an existing
                        // inventory as in a new one.
                        nContLin = ((List<InvBELinhaInventario>)myInv.Linhas).Count + 1;

                        InvLin = new InvBELinhaInventario();
                    }
                    else
                    {
                        InvLin = ((List<InvBELinhaInventario>)myInv.Linhas)[nContLin];
                    }



                    // The article must exist; its base unit becomes the unit of the line and of
                    // its detail.
                    BasBEArtigo ArtigoPR = PrimaveraApp.Base.Artigos.Edita(row["Ref"].ToString());

                    if (ArtigoPR == null)
                    {
                        throw new Exception("A Referência " + Ref + " não exite no ERP");
                    }

                    //-------------Get last item quantity
                    QuantidadeArtigo = PrimaveraApp.Inventario.Stocks.DaStockArtigo(row["Ref"].ToString(),
                     DateTime.Parse(row["MovDate"].ToString()),
                      row["Warehouse"].ToString(),
                       sLocalizacaoOrigem, "", "", 2, 2, 2, 2, 2, 2, 2, false);

                    // The DISP state record supplies the description of each new detail.
                    InvBEEstadoInventario EstInv = PrimaveraApp.Inventario.EstadosInventario.Edita("DISP");

                    // For a new line, QtdStock is the counted Qty and QtdOriginal is the ERP stock
                    // at MovDate for that article, warehouse and location. Counted 8 with 10 in
                    // stock gives QtdStock 8 and QtdOriginal 10.
                    if (bLinhaNova)
                    {
                        InvLin.Artigo = row["Ref"].ToString();
                        InvLin.Descricao = row["Description"].ToString();
                        InvLin.DataStock = DateTime.Parse(row["MovDate"].ToString());

                        InvLin.EmModoEdicao = true;
                        InvLin.Id = Guid.Parse(PrimaveraApp.DSO.Plat.FuncoesGlobais.CriaGuid(true));
                        InvLin.IDCabecInventario = myInv.Id;
                        InvLin.Contado = true;

                        InvLin.NumLinha = nContLin;
                        InvLin.QtdStock = cConversions.sysStringToDouble(row["Qty"].ToString());
                        InvLin.QtdOriginal = QuantidadeArtigo;
                        InvLin.Unidade = ArtigoPR.UnidadeBase;

                        if (row["Lot"].ToString() != "")
                        {
                            InvLin.TrataLotes = true;
                            InvLin.Lote = row["Lot"].ToString();
                        }


                        // The first new line's warehouse becomes the inventory warehouse (set on
                        // the header for TipoContagem 2) and the location of every row without a
                        // Location, including rows from other warehouses.
                        if (sArmazemInventario == "")
                        {
                            sArmazemInventario = sArmazemOrigem;
                        }


                        if (row["Location"].ToString() == "")
                        {
                            InvLin.Localizacao = sArmazemInventario;
                        }
                        else
                        {
                            InvLin.Localizacao = row["Location"].ToString();
                        }
                    }
                    else
                    {
                        if (row["Location"].ToString() == "")
                        {
                            InvLin.Localizacao = sArmazemInventario;
                        }
                        else
                        {
                            InvLin.Localizacao = row["Location"].ToString();
                        }

                        InvLin.Contado = true;
                        // Counted quantities add up on both the line and its first detail, so rows
                        // of 3 and 4 give 7, while QtdOriginal keeps the stock read for the first
                        // row.
                        InvLin.QtdStock += cConversions.sysStringToDouble(row["Qty"].ToString());

                        InvBEDetalheLinhaInventario DetExistente = ((List<InvBEDetalheLinhaInventario>)((List<InvBELinhaInventario>)myInv.Linhas)[nContLin].Detalhes)[0];
                        DetExistente.QtdStock += cConversions.sysStringToDouble(row["Qty"].ToString());

                        // A serial on a merged row is appended to the line's collection, and that
                        // collection is then set on both the detail and the line.
                        if (row["SerialNumber"].ToString() != "")
                        {
                            NrSeries = InvLin.NumerosSerieStock;
                            NrSeries2 = new BasBENumeroSerie();
                            NrSeries2.NumeroSerie = row["SerialNumber"].ToString();
                            NrSeries2.IdNumeroSerie = Guid.NewGuid().ToString();
                            NrSeries.Add(NrSeries2);

                            DetExistente.NumerosSerieStock = NrSeries;
                            InvLin.NumerosSerieStock = NrSeries;
                        }
                    }

                    // A new line gets exactly one detail, in state DISP, with the same counted
                    // quantity, line number and unit.
                    if (bLinhaNova)
                    {
                        InvDet = new InvBEDetalheLinhaInventario();
                        InvDet.Id = Guid.Parse(PrimaveraApp.DSO.Plat.FuncoesGlobais.CriaGuid(true));
                        InvDet.IDLinhaInventario = InvLin.Id;
                        InvDet.QtdOriginal = QuantidadeArtigo;
                        InvDet.QtdStock = cConversions.sysStringToDouble(row["Qty"].ToString());
                        InvDet.NumLinha = nContLin;
                        InvDet.EstadoStock = "DISP";
                        InvDet.Descricao = EstInv.Descricao;
                        InvDet.Unidade = ArtigoPR.UnidadeBase;

                        // A serial sets TrataNumsSerie on the line and starts a new one-element
                        // collection shared by the line and the detail.
                        if (row["SerialNumber"].ToString() != "")
                        {
                            InvLin.TrataNumsSerie = true;
                            NrSeries = new BasBENumerosSerie();
                            NrSeries2 = new BasBENumeroSerie();
                            NrSeries2.NumeroSerie = row["SerialNumber"].ToString();
                            NrSeries2.IdNumeroSerie = Guid.NewGuid().ToString();
                            NrSeries.Add(NrSeries2);
                            InvDet.NumerosSerieStock = NrSeries;
                            InvLin.NumerosSerieStock = NrSeries;
                        }

                        ((List<InvBEDetalheLinhaInventario>)InvLin.Detalhes).Add(InvDet);
                        ((List<InvBELinhaInventario>)myInv.Linhas).Add(InvLin);
                    }
                }

                // Only a new inventory gets its warehouse set here.
                if (TipoContagem == 2)
                {
                    myInv.Armazem = sArmazemInventario;
                }

                // Saves the whole inventory, new or edited, inside the transaction.
                PrimaveraApp.Inventario.Inventarios.Actualiza(myInv, "");


                InvBEInventario myInvAux;
                // Reloaded by ID so the state check below sees the saved value.
                myInvAux = PrimaveraApp.Inventario.Inventarios.EditaID(myInv.Id);


                // A saved inventory still in state 1 is moved to state 2 through a single
                // attribute update.
                if (myInvAux.EstadoDoc == 1)
                {
                    PrimaveraApp.Inventario.Inventarios.ActualizaValorAtributoID(myInvAux.Id, "EstadoDoc", 2);
                }

                // The u_Kapps_StockLines column that identifies the processed rows:
                // OrigStampHeader for type 1 and InternalStampDoc for type 2.
                string onlyColumn = "OrigStampHeader";

                if (TipoContagem == 2)
                {
                    onlyColumn = "InternalStampDoc";

                    // For type 2, the header row in u_Kapps_StockDocs is also marked as synced and
                    // closed; rows already at Syncr 'S' are left as they are.
                    cDatabase.ERP_RunQryNoResult("UPDATE u_Kapps_StockDocs SET Syncr = 'S', Status = 'C' "
                             + "WHERE Stamp = '" + EscapaSql(cAppUtils.sInternalStamp) + "' and Syncr <>'S'", out sMsg);

                    if (sMsg != "")
                    {
                        throw new Exception(sMsg);
                    }
                }

                //Codigo para update á tabela Inventory
                cDatabase.ERP_RunQryNoResult("UPDATE u_Kapps_StockLines SET Syncr = 'S', Status = 'C', SyncrDate=GETDATE(), "
                                            + " SyncrUser='" + EscapaSql(cAppUtils.sUserIntegracao) + "' "
                                            + "WHERE " + onlyColumn + " = '" + EscapaSql(cAppUtils.sInternalStamp) + "' "
                                             + "and Syncr <>'S'", out sMsg);

                // A non-empty message from the line update becomes an exception, which undoes the
                // ERP transaction.
                if (sMsg != "")
                {
                    throw new Exception(sMsg);
                }
                PrimaveraApp.TerminaTransaccao();

                transStarted = false;
            }
            catch (Exception ex)
            {

                // The exception text becomes sMsg, and the transaction is undone if it is still
                // open.
                sMsg = ex.Message;

                if (transStarted)
                {
                    PrimaveraApp.DesfazTransaccao();
                }
                transStarted = false;
            }

            return (sMsg == "");
        }

        //Consulta para agrupar os artigos caso mesmo artigo e código de barras
        public static DataTable Agrupa(DataTable dtORIGINAL, string sTabelaTemporariaAllStamps2, string sTabelaTemporariaSerialStamps)
        {
            // Merges the rows of dtORIGINAL that agree on every key column into one output row per
            // key, in first-seen order, and sums Qty and Qty2 as decimals. Every original StampLin
            // goes into sTabelaTemporariaAllStamps2. Each row's serials from u_Kapps_Serials are
            // copied into sTabelaTemporariaSerialStamps under the StampLin of the output row it
            // merged into, so a group's serials can be read with a single stamp.
            string StampLinha;
            string StampGrupo;
            // Output schema. The key is every column except StampLin, SSCC, Qty and Qty2, and
            // input columns not listed here, such as QtyUM, are not carried over.
            DataTable dt = new DataTable();

            //-----------------
            // Colunas
            //-----------------
            dt.Columns.Add("StampLin", typeof(string));
            dt.Columns.Add("SSCC", typeof(string));
            dt.Columns.Add("Ref", typeof(string));
            // Qty and Qty2 are decimal so the sums stay exact; every other column is stored as
            // text.
            dt.Columns.Add("Qty", typeof(decimal));
            dt.Columns.Add("Qty2", typeof(decimal));
            dt.Columns.Add("Qty2UM", typeof(string));
            dt.Columns.Add("Lot", typeof(string));
            dt.Columns.Add("UnitPrice", typeof(string));
            dt.Columns.Add("Serial", typeof(string));
            dt.Columns.Add("TipoNumeroSerie", typeof(string));
            dt.Columns.Add("Warehouse", typeof(string));
            dt.Columns.Add("Location", typeof(string));
            dt.Columns.Add("WarehouseOut", typeof(string));
            dt.Columns.Add("LocationOut", typeof(string));
            dt.Columns.Add("ProductionDate", typeof(string));
            dt.Columns.Add("MovDate", typeof(string));
            dt.Columns.Add("Validade", typeof(string));
            dt.Columns.Add("CabUserField1", typeof(string));
            dt.Columns.Add("CabUserField2", typeof(string));
            dt.Columns.Add("CabUserField3", typeof(string));
            dt.Columns.Add("LinUserField1", typeof(string));
            dt.Columns.Add("LinUserField2", typeof(string));
            dt.Columns.Add("LinUserField3", typeof(string));
            dt.Columns.Add("EntityType", typeof(string));
            dt.Columns.Add("EntityNumber", typeof(string));

            bool bAgrupada = false;
            DataRow drNova;

            foreach (DataRow row in dtORIGINAL.Rows)
            {
                StampLinha = row["StampLin"].ToString();
                StampGrupo = StampLinha;

                cAppUtils.InsereStampTabelaTemporaria(StampLinha, sTabelaTemporariaAllStamps2);

                bAgrupada = false;
                // Linear scan of the output rows, so n input rows cost up to n² comparisons; the
                // first matching row takes the quantities.
                foreach (DataRow rowNew in dt.Rows)
                {
                    // All values are compared as text, so UnitPrice "1.5" and "1.50" count as
                    // different keys.
                    if (row["Ref"].ToString() == rowNew["Ref"].ToString() &&
                    row["Qty2UM"].ToString() == rowNew["Qty2UM"].ToString() &&
                    row["Lot"].ToString() == rowNew["Lot"].ToString() &&
                    row["UnitPrice"].ToString() == rowNew["UnitPrice"].ToString() &&
                    row["Serial"].ToString() == rowNew["Serial"].ToString() &&
                    row["TipoNumeroSerie"].ToString() == rowNew["TipoNumeroSerie"].ToString() &&
                    row["Warehouse"].ToString() == rowNew["Warehouse"].ToString() &&
                    row["Location"].ToString() == rowNew["Location"].ToString() &&
                    row["WarehouseOut"].ToString() == rowNew["WarehouseOut"].ToString() &&
                    row["LocationOut"].ToString() == rowNew["LocationOut"].ToString() &&
                    row["ProductionDate"].ToString() == rowNew["ProductionDate"].ToString() &&
                    row["MovDate"].ToString() == rowNew["MovDate"].ToString() &&
                    row["Validade"].ToString() == rowNew["Validade"].ToString() &&
                    row["CabUserField1"].ToString() == rowNew["CabUserField1"].ToString() &&
                    row["CabUserField2"].ToString() == rowNew["CabUserField2"].ToString() &&
                    row["CabUserField3"].ToString() == rowNew["CabUserField3"].ToString() &&
                    row["LinUserField1"].ToString() == rowNew["LinUserField1"].ToString() &&
                    row["LinUserField2"].ToString() == rowNew["LinUserField2"].ToString() &&
                    row["LinUserField3"].ToString() == rowNew["LinUserField3"].ToString() &&
                    row["EntityType"].ToString() == rowNew["EntityType"].ToString() &&
                    row["EntityNumber"].ToString() == rowNew["EntityNumber"].ToString())
                    {
                        //REFERENCIA/QUANTIDADE UNIDADE/QUANTIDADE
                        rowNew["Qty"] = Convert.ToDecimal(rowNew["Qty"]) + Convert.ToDecimal(row["Qty"]);
                        // Quantities add up on the surviving row: Qty2 3 and 4 give 7.
                        rowNew["Qty2"] = Convert.ToDecimal(rowNew["Qty2"]) + Convert.ToDecimal(row["Qty2"]);

                        // StampGrupo becomes the surviving row's stamp, which is the first row
                        // seen with this key.
                        StampGrupo = rowNew["StampLin"].ToString();


                        bAgrupada = true;
                        break;
                    }
                }

                // A row that merged nowhere starts a new output row and becomes its own group.
                if (!bAgrupada)
                {
                    drNova = dt.NewRow();
                    drNova["StampLin"] = row["StampLin"].ToString();
                    drNova["Ref"] = row["Ref"].ToString();
                    drNova["Qty2UM"] = row["Qty2UM"].ToString();
                    drNova["Lot"] = row["Lot"].ToString();
                    drNova["UnitPrice"] = row["UnitPrice"].ToString();
                    drNova["Serial"] = row["Serial"].ToString();
                    drNova["TipoNumeroSerie"] = row["TipoNumeroSerie"].ToString();
                    drNova["Warehouse"] = row["Warehouse"].ToString();
                    drNova["Location"] = row["Location"].ToString();
                    drNova["WarehouseOut"] = row["WarehouseOut"].ToString();
                    drNova["LocationOut"] = row["LocationOut"].ToString();
                    drNova["ProductionDate"] = row["ProductionDate"].ToString();
                    drNova["MovDate"] = row["MovDate"].ToString();
                    drNova["Validade"] = row["Validade"].ToString();
                    drNova["CabUserField1"] = row["CabUserField1"].ToString();
                    drNova["CabUserField2"] = row["CabUserField2"].ToString();
                    drNova["CabUserField3"] = row["CabUserField3"].ToString();
                    drNova["LinUserField1"] = row["LinUserField1"].ToString();
                    drNova["LinUserField2"] = row["LinUserField2"].ToString();
                    drNova["LinUserField3"] = row["LinUserField3"].ToString();
                    drNova["EntityType"] = row["EntityType"].ToString();
                    drNova["EntityNumber"] = row["EntityNumber"].ToString();


                    // Convert.ToDecimal on the text throws FormatException for an empty quantity.
                    drNova["Qty"] = Convert.ToDecimal(row["Qty"].ToString());
                    drNova["Qty2"] = Convert.ToDecimal(row["Qty2"].ToString());

                    StampGrupo = row["StampLin"].ToString();

                    dt.Rows.Add(drNova);
                }

                // Copies this row's serials under the group stamp, so rows S1 and S2 merged under
                // S1 put both rows' serials under S1, where pDocStock reads them.
                string SQLCommand = "INSERT INTO " + sTabelaTemporariaSerialStamps + "(StampLin, Serial)";
                SQLCommand = SQLCommand + " SELECT '" + EscapaSql(StampGrupo) + "', Serial FROM u_Kapps_Serials WHERE StampLin='" + EscapaSql(StampLinha) + "'";


                cDatabase.ERP_RunQryNoResult(SQLCommand, out string sMsgTemp);

                if (sMsgTemp != "")
                {
                    throw new Exception(sMsgTemp);
                }

            }

            // The grouped rows, in the order their keys first appeared.
            return dt;
        }


        /// <summary>
        /// Closes the open company, opens its own engine and company as the shared PrimaveraApp,
        /// then prints a sales document. Any failure returns false with the reason in sMsg.
        /// </summary>
        public static bool Imprime(string doc, string serie, int num, string filial, short copias, string report, out string sMsg)
        {

            // Cleared so that a full run returns true with an empty message.
            sMsg = "";

            // Fecha a empresa que estiver aberta antes de a substituir
            pDisposeAPI();

            // Cria uma instância à BSO de Gestão Comercial
            try
            {
                // Creates the engine and opens the company exactly as pInitAPI does, after the
                // earlier engine was closed just above.
                PrimaveraApp = new ErpBS();
            }
            catch (Exception ex)
            {
                sMsg = "Create Object App : " + ex.Message;
                return false;
            }


            // procedimento para abertura da empresa
            try
            {
                string sCodEmp = cAppUtils.CODIGO_EMPRESA;
                string sUtil = cAppUtils.UTILIZADOR_ERP;
                string sPass = cAppUtils.PASSWORD_ERP;

                StdBETransaccao myTrans = null;

                string sInstance = cAppUtils.BDSISTEMA;
                if (sInstance == "") sInstance = "DEFAULT";

                bool bIntegratedSecurity = true;

                // The same platform choice as pInitAPI: 1 gives tpProfissional and any other value
                // gives tpEmpresarial.
                if (cAppUtils.iPlataforma == 1)
                    PrimaveraApp.AbreEmpresaTrabalho(StdBETipos.EnumTipoPlataforma.tpProfissional, sCodEmp, sUtil, sPass, StdBETipos.EmunTipoLigacao.Default, myTrans, sInstance, bIntegratedSecurity);
                else
                    PrimaveraApp.AbreEmpresaTrabalho(StdBETipos.EnumTipoPlataforma.tpEmpresarial, sCodEmp, sUtil, sPass, StdBETipos.EmunTipoLigacao.Default, myTrans, sInstance, bIntegratedSecurity);
            }
            catch (Exception ex)
            {
                sMsg = "Abrir empresa : " + ex.Message;
                return false;
            }

            try
            {

                // Prints a sales document, unlike the writers above, which print purchase or
                // internal documents; the engine stays open after the call until pDisposeAPI
                // closes it.
                PrimaveraApp.Vendas.Documentos.ImprimeDocumento(doc, serie, num, filial, copias, report, false, "", 1);
            }
            catch (Exception ex)
            {

                sMsg = "Abrir empresa : " + ex.Message;
                return false;

            }
            // Reached only when the company opened and the print call returned without an
            // exception.
            return true;
        }

    }

}
