// Stand-in for the ERP's SDK: the business entities (…BE…) that src/Primavera10.cs uses, as plain
// properties. Collections start empty and strings start as "". The ERP itself is not rebuilt.
using System;
using System.Collections.Generic;

namespace StdBE100
{
    public class StdBETransaccao
    {
    }

    public class StdBETipos
    {
        public enum EnumTipoPlataforma { tpEmpresarial, tpProfissional }
        public enum EmunTipoLigacao { Default }
        public enum EnumTipoCampo { ftString }
    }

    // Colecção do ERP: Insere acrescenta, GetEdita(n) dá o elemento n (a contar de 1)
    public class StdBEColeccao<T> : List<T>
    {
        public int NumItens { get { return Count; } }

        public void Insere(T item)
        {
            Add(item);
        }

        public T GetEdita(int n)
        {
            return this[n - 1];
        }
    }

    public class StdBECampo
    {
        public string Nome { get; set; } = "";
        public StdBETipos.EnumTipoCampo Tipo { get; set; }
        public string Valor { get; set; } = "";
    }

    public class StdBECampos : StdBEColeccao<StdBECampo>
    {
        public StdBECampo this[string sNome]
        {
            get
            {
                StdBECampo campo = Find(c => c.Nome.Equals(sNome, StringComparison.OrdinalIgnoreCase));
                if (campo == null)
                {
                    throw new Exception("O campo " + sNome + " não existe");
                }
                return campo;
            }
        }
    }

    // Resultado de uma consulta: Valor(coluna) é o valor da primeira linha
    public class StdBELista
    {
        public System.Data.DataTable Dados { get; set; }

        public object Valor(string sColuna)
        {
            return Dados.Rows[0][sColuna];
        }
    }
}

namespace BasBE100
{
    using StdBE100;

    public class BasBEFornecedor
    {
        public string Nome { get; set; } = "";
        public string Morada { get; set; } = "";
        public string Localidade { get; set; } = "";
        public string CodigoPostal { get; set; } = "";
        public string NumContribuinte { get; set; } = "";
        public string CondPag { get; set; } = "";
    }

    public class BasBECliente : BasBEFornecedor
    {
    }

    public class BasBEArtigo
    {
        public string Descricao { get; set; } = "";
        public string UnidadeBase { get; set; } = "";
        public string TipoArtigo { get; set; } = "";
        public string Dimensao1 { get; set; } = "";
        public string Dimensao2 { get; set; } = "";
        public string Dimensao3 { get; set; } = "";
    }

    public class BasBETipoArtigo
    {
        public string TipoLinha { get; set; } = "";
    }

    public class BasBENumeroSerie
    {
        public string NumeroSerie { get; set; } = "";
        public string Modulo { get; set; } = "";
        public string IdNumeroSerie { get; set; } = "";
        public int Manual { get; set; }
    }

    public class BasBENumerosSerie : StdBEColeccao<BasBENumeroSerie>
    {
    }

    public class BasBETiposGcp
    {
        public enum compTipoLinhaEspecial { Normal, Transporte }
    }
}

namespace VndBE100
{
    using StdBE100;

    public class VndBEDocumentoVenda
    {
        public string Nome { get; set; } = "";
        public DateTime DataDoc { get; set; }
        public int NumDoc { get; set; }
        public double Cambio { get; set; }
        public bool Fechado { get; set; }
        public StdBECampos CamposUtil { get; set; } = new StdBECampos();
    }
}

namespace CmpBE100
{
    using StdBE100;
    using BasBE100;

    public class CmpBEDocumentoCompra
    {
        public string ID { get; set; } = "";
        public string Filial { get; set; } = "";
        public string Tipodoc { get; set; } = "";
        public string Serie { get; set; } = "";
        public int NumDoc { get; set; }
        public string TipoEntidade { get; set; } = "";
        public string Entidade { get; set; } = "";
        public bool Fechado { get; set; }
        public bool CalculoManual { get; set; }
        public string CondPag { get; set; } = "";
        public string Nome { get; set; } = "";
        public string Morada { get; set; } = "";
        public string Localidade { get; set; } = "";
        public string CodigoPostal { get; set; } = "";
        public string NumContribuinte { get; set; } = "";
        public string MoradaAlternativaEntrega { get; set; } = "";
        public string MoradaEntrega { get; set; } = "";
        public string Morada2Entrega { get; set; } = "";
        public string LocalidadeEntrega { get; set; } = "";
        public string CodPostalEntrega { get; set; } = "";
        public string CodPostalLocalidadeEntrega { get; set; } = "";
        public double DescFornecedor { get; set; }
        public double DescFinanceiro { get; set; }
        public string Observacoes { get; set; } = "";
        public string Requisicao { get; set; } = "";
        public string Responsavel { get; set; } = "";
        public string CargaDescarga { get; set; } = "";
        public bool TrataIvaCaixa { get; set; }
        public string ModoPag { get; set; } = "";
        public string ModoExp { get; set; } = "";
        public string Moeda { get; set; } = "";
        public string ContaDomiciliacao { get; set; } = "";
        public double Cambio { get; set; }
        public string Utilizador { get; set; } = "";
        public DateTime DataIntroducao { get; set; }
        public DateTime DataDoc { get; set; }
        public bool HoraDocDefinida { get; set; }
        public string NumDocExterno { get; set; } = "";
        public StdBECampos CamposUtil { get; set; } = new StdBECampos();
        public StdBEColeccao<CmpBELinhaDocumentoCompra> Linhas { get; set; } = new StdBEColeccao<CmpBELinhaDocumentoCompra>();
    }

    public class CmpBELinhaDocumentoCompra
    {
        public string TipoLinha { get; set; } = "";
        public string Artigo { get; set; } = "";
        public string Descricao { get; set; } = "";
        public double Quantidade { get; set; }
        public string Unidade { get; set; } = "";
        public double FactorConv { get; set; }
        public double QuantFormula { get; set; }
        public string Armazem { get; set; } = "";
        public string Localizacao { get; set; } = "";
        public string Lote { get; set; } = "";
        public double PrecUnit { get; set; }
        public double PercIncidenciaIVA { get; set; }
        public bool Fechado { get; set; }
        public DateTime DataEntrega { get; set; }
        public StdBECampos CamposUtil { get; set; } = new StdBECampos();
        public BasBENumerosSerie NumerosSerie { get; set; } = new BasBENumerosSerie();
    }
}

namespace IntBE100
{
    using StdBE100;
    using BasBE100;

    public class IntBEDocumentoInterno
    {
        public string ID { get; set; } = "";
        public string Filial { get; set; } = "";
        public string Tipodoc { get; set; } = "";
        public string Serie { get; set; } = "";
        public int NumDoc { get; set; }
        public string TipoEntidade { get; set; } = "";
        public string Entidade { get; set; } = "";
        public string CondicaoPagamento { get; set; } = "";
        public string Nome { get; set; } = "";
        public string Morada { get; set; } = "";
        public string Localidade { get; set; } = "";
        public string CodPostal { get; set; } = "";
        public string NumContribuinte { get; set; } = "";
        public string Utilizador { get; set; } = "";
        public bool HoraDefinida { get; set; }
        public DateTime Data { get; set; }
        public DateTime DataVencimento { get; set; }
        public string Referencia { get; set; } = "";
        public StdBECampos CamposUtil { get; set; } = new StdBECampos();
        public StdBEColeccao<IntBELinhaDocumentoInterno> Linhas { get; set; } = new StdBEColeccao<IntBELinhaDocumentoInterno>();
    }

    public class IntBELinhaDocumentoInterno
    {
        public string Artigo { get; set; } = "";
        public string Descricao { get; set; } = "";
        public double Quantidade { get; set; }
        public string Unidade { get; set; } = "";
        public double FactorConv { get; set; }
        public double QntFormula { get; set; }
        public string Armazem { get; set; } = "";
        public string Localizacao { get; set; } = "";
        public string Lote { get; set; } = "";
        public double PrecoUnitario { get; set; }
        public StdBECampos CamposUtil { get; set; } = new StdBECampos();
        public BasBENumerosSerie NumerosSerie { get; set; } = new BasBENumerosSerie();
    }
}

namespace InvBE100
{
    using StdBE100;
    using BasBE100;

    public class InvBEDocumentoTransf
    {
        public string ID { get; set; } = "";
        public string Filial { get; set; } = "";
        public string Tipodoc { get; set; } = "";
        public string Serie { get; set; } = "";
        public int NumDoc { get; set; }
        public string TipoEntidade { get; set; } = "";
        public string Utilizador { get; set; } = "";
        public DateTime Data { get; set; }
        public StdBECampos CamposUtil { get; set; } = new StdBECampos();
        public StdBEColeccao<InvBELinhaOrigemTransf> LinhasOrigem { get; set; } = new StdBEColeccao<InvBELinhaOrigemTransf>();
    }

    public class InvBELinhaTransf
    {
        public string TipoLinha { get; set; } = "";
        public string Artigo { get; set; } = "";
        public string Armazem { get; set; } = "";
        public string Localizacao { get; set; } = "";
        public string Lote { get; set; } = "";
        public double Quantidade { get; set; }
        public string Unidade { get; set; } = "";
        public double FactorConv { get; set; }
        public double PrecUnit { get; set; }
        public double VariavelA { get; set; }
        public double VariavelB { get; set; }
        public double VariavelC { get; set; }
    }

    public class InvBELinhaOrigemTransf : InvBELinhaTransf
    {
        public string Descricao { get; set; } = "";
        public string INV_EstadoOrigem { get; set; } = "";
        public StdBECampos CamposUtil { get; set; } = new StdBECampos();
        public StdBEColeccao<InvBELinhaDestinoTransf> LinhasDestino { get; set; } = new StdBEColeccao<InvBELinhaDestinoTransf>();
    }

    public class InvBELinhaDestinoTransf : InvBELinhaTransf
    {
        public string INV_EstadoDestino { get; set; } = "";
        public BasBENumerosSerie NumerosSerie { get; set; } = new BasBENumerosSerie();
    }

    public class InvBEInventario
    {
        public Guid Id { get; set; }
        public int NumDoc { get; set; }
        public string Descricao { get; set; } = "";
        public string Armazem { get; set; } = "";
        public string Responsavel { get; set; } = "";
        public int EstadoDoc { get; set; }
        public bool EmModoEdicao { get; set; }
        public DateTime DataDoc { get; set; }
        public DateTime DataStock { get; set; }
        public DateTime ArtigosInventariadosAteData { get; set; }
        public double ValorMinimoArt { get; set; }
        public double ValorMaximoArt { get; set; }
        public double StockMinimoArt { get; set; }
        public double StockMaximoArt { get; set; }
        public List<InvBELinhaInventario> Linhas { get; set; } = new List<InvBELinhaInventario>();
    }

    public class InvBELinhaInventario
    {
        public Guid Id { get; set; }
        public Guid IDCabecInventario { get; set; }
        public int NumLinha { get; set; }
        public string Artigo { get; set; } = "";
        public string Descricao { get; set; } = "";
        public string Localizacao { get; set; } = "";
        public string Lote { get; set; } = "";
        public string Unidade { get; set; } = "";
        public DateTime DataStock { get; set; }
        public bool EmModoEdicao { get; set; }
        public bool Contado { get; set; }
        public bool TrataLotes { get; set; }
        public bool TrataNumsSerie { get; set; }
        public double QtdStock { get; set; }
        public double QtdOriginal { get; set; }
        public BasBENumerosSerie NumerosSerieStock { get; set; } = new BasBENumerosSerie();
        public List<InvBEDetalheLinhaInventario> Detalhes { get; set; } = new List<InvBEDetalheLinhaInventario>();
    }

    public class InvBEDetalheLinhaInventario
    {
        public Guid Id { get; set; }
        public Guid IDLinhaInventario { get; set; }
        public int NumLinha { get; set; }
        public string EstadoStock { get; set; } = "";
        public string Descricao { get; set; } = "";
        public string Unidade { get; set; } = "";
        public double QtdStock { get; set; }
        public double QtdOriginal { get; set; }
        public BasBENumerosSerie NumerosSerieStock { get; set; } = new BasBENumerosSerie();
    }

    public class InvBEEstadoInventario
    {
        public string Descricao { get; set; } = "";
    }
}
