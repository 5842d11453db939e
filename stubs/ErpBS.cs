// Stand-in for the ERP's SDK: the engine (ErpBS) and the modules that src/Primavera10.cs calls. The
// ERP, a whole host program, is not rebuilt. Master data is read from the company database
// (stubs/Erp.sql) through the SQL Server stand-in; documents, series and lots are kept in memory per
// company, and a transaction can undo them; the company's database holds them between runs (ErpDados),
// read when a process first opens the company and written when it is closed; printing writes one line
// to the console.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using StdBE100;
using BasBE100;
using BasBS100;
using CmpBE100;
using IntBE100;
using InvBE100;

namespace ErpBS100
{
    public class ErpBS
    {
        // Pasta das bases de dados das empresas: a empresa X é o ficheiro X.db
        public static string PastaEmpresas = AppContext.BaseDirectory;

        static Dictionary<string, Dictionary<string, string>> dEmpresas = new Dictionary<string, Dictionary<string, string>>();
        static JsonSerializerOptions oJson = new JsonSerializerOptions { NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals };

        internal SqlConnection oLigacao;
        internal Dictionary<string, string> dDados;
        Dictionary<string, string> dAntesTransaccao;

        public BasBSBase Base;
        public CmpBSCompras Compras;
        public IntBSInternos Internos;
        public InvBSInventario Inventario;
        public VndBSVendas Vendas;
        public ErpDSO DSO = new ErpDSO();

        public ErpBS()
        {
            Base = new BasBSBase(this);
            Compras = new CmpBSCompras(this);
            Internos = new IntBSInternos(this);
            Inventario = new InvBSInventario(this);
            Vendas = new VndBSVendas(this);
        }

        public void AbreEmpresaTrabalho(StdBETipos.EnumTipoPlataforma tipoPlataforma, string sEmpresa, string sUtilizador, string sPassword,
                                        StdBETipos.EmunTipoLigacao tipoLigacao, StdBETransaccao oTransaccao, string sInstancia, bool bSegurancaIntegrada)
        {
            // This stub ignores the platform, user, password, instance and transaction arguments
            // and only checks that the file exists. The ERP's own AbreEmpresaTrabalho logs in with
            // them.
            string sFicheiro = Path.GetFullPath(Path.Combine(PastaEmpresas, sEmpresa + ".db"));
            if (!File.Exists(sFicheiro))
            {
                throw new Exception("A empresa " + sEmpresa + " não existe");
            }

            oLigacao = new SqlConnection("Data Source=" + sFicheiro);
            oLigacao.Open();

            // Na primeira abertura do processo, os dados que a empresa guardou
            if (!dEmpresas.TryGetValue(sFicheiro, out dDados))
            {
                dDados = new Dictionary<string, string>();
                foreach (DataRow row in Executa("SELECT Chave, Valor FROM ErpDados").Rows)
                {
                    dDados[row["Chave"].ToString()] = row["Valor"].ToString();
                }
                dEmpresas[sFicheiro] = dDados;
            }
        }

        // Guarda os dados da empresa na sua base de dados
        public void FechaEmpresaTrabalho()
        {
            Executa("DELETE FROM ErpDados");
            foreach (KeyValuePair<string, string> kv in dDados)
            {
                Executa("INSERT INTO ErpDados(Chave, Valor) VALUES(@Chave, @Valor)", new SqlParameter("@Chave", kv.Key), new SqlParameter("@Valor", kv.Value));
            }
            oLigacao.Close();
        }

        public void IniciaTransaccao()
        {
            dAntesTransaccao = new Dictionary<string, string>(dDados);
        }

        public void TerminaTransaccao()
        {
            dAntesTransaccao = null;
        }

        // Repõe os documentos, séries e lotes como estavam em IniciaTransaccao
        public void DesfazTransaccao()
        {
            dDados.Clear();
            foreach (KeyValuePair<string, string> kv in dAntesTransaccao)
            {
                dDados[kv.Key] = kv.Value;
            }
            dAntesTransaccao = null;
        }

        public StdBELista Consulta(string sSql)
        {
            return new StdBELista { Dados = Executa(sSql) };
        }

        internal DataTable Executa(string sSql, params SqlParameter[] aParametros)
        {
            SqlCommand cmd = new SqlCommand(sSql, oLigacao);
            cmd.Parameters.AddRange(aParametros);
            DataTable dt = new DataTable();
            new SqlDataAdapter(cmd).Fill(dt);
            return dt;
        }

        // Os dados guardam-se como texto: quem os lê recebe sempre uma cópia
        internal void Guarda(string sChave, object oValor)
        {
            dDados[sChave] = JsonSerializer.Serialize(oValor, oValor.GetType(), oJson);
        }

        internal T Copia<T>(string sChave)
        {
            string sValor;
            return dDados.TryGetValue(sChave, out sValor) ? JsonSerializer.Deserialize<T>(sValor, oJson) : default(T);
        }

        internal List<T> Lista<T>(string sPrefixo)
        {
            return dDados.Keys.Where(k => k.StartsWith(sPrefixo)).Select(k => Copia<T>(k)).ToList();
        }
    }

    public class ErpDSO
    {
        public ErpPlat Plat = new ErpPlat();
    }

    public class ErpPlat
    {
        public ErpFuncoesGlobais FuncoesGlobais = new ErpFuncoesGlobais();
    }

    public class ErpFuncoesGlobais
    {
        public string CriaGuid(bool bSemChavetas)
        {
            return Guid.NewGuid().ToString();
        }
    }

    // Documentos de um módulo, guardados pelo ID
    public class ErpDocumentos<T>
    {
        protected ErpBS oErp;
        string sArquivo;

        public ErpDocumentos(ErpBS erp, string arquivo)
        {
            oErp = erp;
            sArquivo = arquivo + "/";
        }

        public bool ExisteID(string sId)
        {
            return oErp.dDados.ContainsKey(sArquivo + sId);
        }

        public T EditaID(string sId)
        {
            return oErp.Copia<T>(sArquivo + sId);
        }

        protected void Guarda(string sId, T oDoc)
        {
            oErp.Guarda(sArquivo + sId, oDoc);
        }

        protected List<T> Lista()
        {
            return oErp.Lista<T>(sArquivo);
        }

        /// <summary>
        /// This stub only writes one console line, whereas the ERP's ImprimeDocumento prints the
        /// document with the named report. The preview and file arguments therefore change nothing
        /// here.
        /// </summary>
        public void ImprimeDocumento(string sTipoDoc, string sSerie, int nNumDoc, string sFilial, int nCopias, string sReport, bool bPrevisualiza, string sFicheiro)
        {
            Console.WriteLine("Impressão: " + sTipoDoc + " " + sSerie + "/" + nNumDoc + ", " + nCopias + " cópia(s), mapa " + sReport);
        }
    }

    public class CmpBSCompras
    {
        public CmpBSDocumentos Documentos;

        public CmpBSCompras(ErpBS erp)
        {
            Documentos = new CmpBSDocumentos(erp);
        }
    }

    public class CmpBSDocumentos : ErpDocumentos<CmpBEDocumentoCompra>
    {
        public CmpBSDocumentos(ErpBS erp) : base(erp, "Compras")
        {
        }

        public void Actualiza(CmpBEDocumentoCompra oDoc)
        {
            if (oDoc.ID == "")
            {
                oDoc.ID = Guid.NewGuid().ToString();
            }
            Guarda(oDoc.ID, oDoc);
        }

        public void PreencheDadosRelacionados(CmpBEDocumentoCompra oDoc)
        {
            if (oDoc.Entidade == "")
            {
                return;
            }
            BasBEFornecedor oForn = oErp.Base.Fornecedores.Edita(oDoc.Entidade);
            if (oForn == null)
            {
                throw new Exception("O fornecedor " + oDoc.Entidade + " não existe");
            }
            oDoc.Nome = oForn.Nome;
            oDoc.Morada = oForn.Morada;
            oDoc.Localidade = oForn.Localidade;
            oDoc.CodigoPostal = oForn.CodigoPostal;
            oDoc.NumContribuinte = oForn.NumContribuinte;
            oDoc.CondPag = oForn.CondPag;
        }

        public void AdicionaLinha(CmpBEDocumentoCompra oDoc, string sArtigo, ref double dQuantidade, ref string sArmazem, ref string sLocalizacao,
                                  double dPrecUnit, int iIvaIncluido, string sLote, double dDesc1, double dDesc2, double dDesc3, double dDesc4,
                                  double dDesc5, short iPerDesc1, short iPerDesc2, bool bAlteraPreco, bool bAlteraDesc, ref double dValor)
        {
            BasBEArtigo oArtigo = oErp.Base.Artigos.Edita(sArtigo);
            if (oArtigo == null)
            {
                throw new Exception("O artigo " + sArtigo + " não existe");
            }
            oDoc.Linhas.Insere(new CmpBELinhaDocumentoCompra
            {
                Artigo = sArtigo, Descricao = oArtigo.Descricao, Unidade = oArtigo.UnidadeBase, Quantidade = dQuantidade,
                Armazem = sArmazem, Localizacao = sLocalizacao, Lote = sLote, PrecUnit = dPrecUnit
            });
        }

        // Copia a linha N do documento de compra guardado (tipo, série, número), com a quantidade dada
        public void AdicionaLinhaTransformada(CmpBEDocumentoCompra oDoc, string sTipoDoc, int nNumDoc, int nLinha, ref string sFilial, ref string sSerie, double dQuantidade)
        {
            string sSerieOrigem = sSerie;
            CmpBEDocumentoCompra oOrigem = Lista().Find(d => d.Tipodoc == sTipoDoc && d.Serie == sSerieOrigem && d.NumDoc == nNumDoc);
            if (oOrigem == null || nLinha < 1 || nLinha > oOrigem.Linhas.NumItens)
            {
                throw new Exception("Não existe a linha " + nLinha + " do documento " + sTipoDoc + " " + sSerie + "/" + nNumDoc);
            }
            CmpBELinhaDocumentoCompra oLinha = oOrigem.Linhas.GetEdita(nLinha);
            oLinha.Quantidade = dQuantidade;
            oDoc.Linhas.Insere(oLinha);
        }

        public void AdicionaLinhaEspecial(CmpBEDocumentoCompra oDoc, BasBETiposGcp.compTipoLinhaEspecial tipoLinha, double dValor, string sDescricao)
        {
            oDoc.Linhas.Insere(new CmpBELinhaDocumentoCompra
            {
                TipoLinha = tipoLinha == BasBETiposGcp.compTipoLinhaEspecial.Transporte ? "50" : "60", Descricao = sDescricao, PrecUnit = dValor
            });
        }
    }

    public class IntBSInternos
    {
        public IntBSDocumentos Documentos;

        public IntBSInternos(ErpBS erp)
        {
            Documentos = new IntBSDocumentos(erp);
        }
    }

    public class IntBSDocumentos : ErpDocumentos<IntBEDocumentoInterno>
    {
        public IntBSDocumentos(ErpBS erp) : base(erp, "Internos")
        {
        }

        public void Actualiza(IntBEDocumentoInterno oDoc)
        {
            if (oDoc.ID == "")
            {
                oDoc.ID = Guid.NewGuid().ToString();
            }
            Guarda(oDoc.ID, oDoc);
        }

        public void PreencheDadosRelacionados(IntBEDocumentoInterno oDoc)
        {
            if (oDoc.Entidade == "")
            {
                return;
            }
            BasBEFornecedor oEntidade = oDoc.TipoEntidade == "C" ? oErp.Base.Clientes.Edita(oDoc.Entidade) : oErp.Base.Fornecedores.Edita(oDoc.Entidade);
            if (oEntidade == null)
            {
                throw new Exception("A entidade " + oDoc.TipoEntidade + " " + oDoc.Entidade + " não existe");
            }
            oDoc.Nome = oEntidade.Nome;
            oDoc.Morada = oEntidade.Morada;
            oDoc.Localidade = oEntidade.Localidade;
            oDoc.CodPostal = oEntidade.CodigoPostal;
            oDoc.NumContribuinte = oEntidade.NumContribuinte;
            oDoc.CondicaoPagamento = oEntidade.CondPag;
        }

        public void AdicionaLinha(IntBEDocumentoInterno oDoc, string sArtigo, string sArmazem, string sLocalizacao, string sLote, double dPrecoUnitario,
                                  double dDesconto, double dQuantidade, double dVariavelA, double dVariavelB, double dVariavelC)
        {
            BasBEArtigo oArtigo = oErp.Base.Artigos.Edita(sArtigo);
            if (oArtigo == null)
            {
                throw new Exception("O artigo " + sArtigo + " não existe");
            }
            oDoc.Linhas.Insere(new IntBELinhaDocumentoInterno
            {
                Artigo = sArtigo, Descricao = oArtigo.Descricao, Unidade = oArtigo.UnidadeBase, Quantidade = dQuantidade,
                Armazem = sArmazem, Localizacao = sLocalizacao, Lote = sLote, PrecoUnitario = dPrecoUnitario
            });
        }
    }

    public class VndBSVendas
    {
        public VndBSDocumentos Documentos;

        public VndBSVendas(ErpBS erp)
        {
            Documentos = new VndBSDocumentos(erp);
        }
    }

    public class VndBSDocumentos : ErpDocumentos<VndBE100.VndBEDocumentoVenda>
    {
        public VndBSDocumentos(ErpBS erp) : base(erp, "Vendas")
        {
        }

        public void ImprimeDocumento(string sTipoDoc, string sSerie, int nNumDoc, string sFilial, int nCopias, string sReport, bool bPrevisualiza, string sFicheiro, int iModo)
        {
            ImprimeDocumento(sTipoDoc, sSerie, nNumDoc, sFilial, nCopias, sReport, bPrevisualiza, sFicheiro);
        }
    }

    public class InvBSInventario
    {
        public InvBSArtigosLotes ArtigosLotes;
        public InvBSTransferencias Transferencias;
        public InvBSInventarios Inventarios;
        public InvBSStocks Stocks;
        public BasBSTabela<InvBEEstadoInventario> EstadosInventario;

        public InvBSInventario(ErpBS erp)
        {
            ArtigosLotes = new InvBSArtigosLotes(erp);
            Transferencias = new InvBSTransferencias(erp);
            Inventarios = new InvBSInventarios(erp);
            Stocks = new InvBSStocks(erp);
            EstadosInventario = new BasBSTabela<InvBEEstadoInventario>(erp, "INV_EstadosInventario", "Estado");
        }
    }

    // Lotes registados por Base.Artigos.CriaLote: datas de criação e de validade
    public class InvBSArtigosLotes
    {
        ErpBS oErp;

        public InvBSArtigosLotes(ErpBS erp)
        {
            oErp = erp;
        }

        public bool Existe(string sArtigo, string sLote)
        {
            return oErp.dDados.ContainsKey("Lotes/" + sArtigo + "/" + sLote);
        }

        public DateTime DaValidadeLote(string sArtigo, string sLote)
        {
            DateTime[] datas = oErp.Copia<DateTime[]>("Lotes/" + sArtigo + "/" + sLote);
            return datas == null ? DateTime.MinValue : datas[1];
        }
    }

    public class InvBSTransferencias : ErpDocumentos<InvBEDocumentoTransf>
    {
        public InvBSTransferencias(ErpBS erp) : base(erp, "Transferencias")
        {
        }

        // As transferências não têm entidade: o cabeçalho fica como está
        public void PreencheDadosRelacionados(InvBEDocumentoTransf oDoc)
        {
        }

        public void Actualiza(InvBEDocumentoTransf oDoc, ref string sAvisos)
        {
            if (oDoc.ID == "")
            {
                oDoc.ID = Guid.NewGuid().ToString();
            }
            Guarda(oDoc.ID, oDoc);
        }
    }

    public class InvBSInventarios : ErpDocumentos<InvBEInventario>
    {
        public InvBSInventarios(ErpBS erp) : base(erp, "Inventarios")
        {
        }

        public new InvBEInventario EditaID(string sId)
        {
            return base.EditaID(Guid.Parse(sId).ToString());
        }

        public InvBEInventario EditaID(Guid id)
        {
            return base.EditaID(id.ToString());
        }

        public void Actualiza(InvBEInventario oInv, string sAvisos)
        {
            if (oInv.Id == Guid.Empty)
            {
                oInv.Id = Guid.NewGuid();
            }
            // Um inventário novo fica também no cabeçalho da base de dados, que dá a numeração
            if (!ExisteID(oInv.Id.ToString()))
            {
                oErp.Executa("INSERT INTO INV_CabecInventarios(Id, NumDoc) VALUES(@Id, @NumDoc)", new SqlParameter("@Id", oInv.Id.ToString()), new SqlParameter("@NumDoc", oInv.NumDoc));
            }
            Guarda(oInv.Id.ToString(), oInv);
        }

        public void ActualizaValorAtributoID(Guid id, string sAtributo, object oValor)
        {
            InvBEInventario oInv = EditaID(id);
            PropertyInfo p = typeof(InvBEInventario).GetProperty(sAtributo);
            p.SetValue(oInv, Convert.ChangeType(oValor, p.PropertyType));
            Guarda(id.ToString(), oInv);
        }
    }

    public class InvBSStocks
    {
        ErpBS oErp;

        public InvBSStocks(ErpBS erp)
        {
            oErp = erp;
        }

        public double DaStockArtigo(string sArtigo, DateTime dtData, string sArmazem, string sLocalizacao, string sLote, string sEstado,
                                    int i1, int i2, int i3, int i4, int i5, int i6, int i7, bool bReservas)
        {
            // This stub ignores the date, lot, state and reservation arguments, which the ERP's
            // stock query takes into account. The sum here covers only article, warehouse and
            // location, and no matching row gives 0.
            DataTable dt = oErp.Executa("SELECT SUM(StkActual) FROM ArtigoArmazem WHERE Artigo = @Artigo AND Armazem = @Armazem AND Localizacao = @Localizacao",
                                   new SqlParameter("@Artigo", sArtigo), new SqlParameter("@Armazem", sArmazem), new SqlParameter("@Localizacao", sLocalizacao));
            return dt.Rows[0][0] == DBNull.Value ? 0 : Convert.ToDouble(dt.Rows[0][0]);
        }
    }
}

namespace BasBS100
{
    public class BasBSBase
    {
        public BasBSFiliais Filiais = new BasBSFiliais();
        public BasBSTabela<BasBEFornecedor> Fornecedores;
        public BasBSTabela<BasBECliente> Clientes;
        public BasBSArtigos Artigos;
        public BasBSSeries Series;
        public BasBSTabela<BasBETipoArtigo> TiposArtigo;

        public BasBSBase(ErpBS100.ErpBS erp)
        {
            Fornecedores = new BasBSTabela<BasBEFornecedor>(erp, "Fornecedores", "Fornecedor");
            Clientes = new BasBSTabela<BasBECliente>(erp, "Clientes", "Cliente");
            Artigos = new BasBSArtigos(erp);
            Series = new BasBSSeries(erp);
            TiposArtigo = new BasBSTabela<BasBETipoArtigo>(erp, "TiposArtigo", "TipoArtigo");
        }
    }

    public class BasBSFiliais
    {
        public string CodigoFilial { get { return "000"; } }
    }

    // Uma tabela da base de dados da empresa: Edita lê a linha do código, ou dá null
    public class BasBSTabela<T> where T : new()
    {
        protected ErpBS100.ErpBS oErp;
        string sTabela;
        string sChave;

        public BasBSTabela(ErpBS100.ErpBS erp, string tabela, string chave)
        {
            oErp = erp;
            sTabela = tabela;
            sChave = chave;
        }

        public T Edita(string sCodigo)
        {
            DataTable dt = oErp.Executa("SELECT * FROM " + sTabela + " WHERE " + sChave + " = @Codigo", new SqlParameter("@Codigo", sCodigo));
            if (dt.Rows.Count == 0)
            {
                return default(T);
            }
            T oEntidade = new T();
            foreach (DataColumn col in dt.Columns)
            {
                PropertyInfo p = typeof(T).GetProperty(col.ColumnName);
                if (p != null && dt.Rows[0][col] != DBNull.Value)
                {
                    p.SetValue(oEntidade, Convert.ToString(dt.Rows[0][col]));
                }
            }
            return oEntidade;
        }
    }

    public class BasBSArtigos : BasBSTabela<BasBEArtigo>
    {
        public BasBSArtigos(ErpBS100.ErpBS erp) : base(erp, "Artigo", "Artigo")
        {
        }

        public void CriaLote(string sArtigo, ref string sLote, string sDescricao, DateTime dtCriacao, DateTime dtValidade, string sArtigoNovo, string sArea)
        {
            oErp.Guarda("Lotes/" + sArtigo + "/" + sLote, new DateTime[] { dtCriacao, dtValidade });
        }
    }

    public class BasBSSeries
    {
        ErpBS100.ErpBS oErp;

        public BasBSSeries(ErpBS100.ErpBS erp)
        {
            oErp = erp;
        }

        // O número seguinte do módulo, tipo de documento e série, a começar em 1
        public int ProximoNumero(string sModulo, string sTipoDoc, string sSerie, bool bReserva)
        {
            string sChave = "Series/" + sModulo + "/" + sTipoDoc + "/" + sSerie;
            string sUltimo;
            int nProximo = oErp.dDados.TryGetValue(sChave, out sUltimo) ? int.Parse(sUltimo) + 1 : 1;
            oErp.dDados[sChave] = nProximo.ToString();
            return nProximo;
        }
    }
}
