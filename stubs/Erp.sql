-- Stand-in for the ERP's company database: the tables that the project's SQL and the ERP stand-in
-- read, in plainest form, with the column names the code uses.
CREATE TABLE DocumentosVenda (Documento varchar(5) NOT NULL, TipoDocumento int NOT NULL DEFAULT 0);
CREATE TABLE DocumentosCompra (Documento varchar(5) NOT NULL, TipoDocumento int NOT NULL DEFAULT 0);
CREATE TABLE DocumentosInternos (Documento varchar(5) NOT NULL, TipoDocumento int NOT NULL DEFAULT 0,
    Clientes int NOT NULL DEFAULT 0, Fornecedores int NOT NULL DEFAULT 0);
CREATE TABLE DocumentosStk (Documento varchar(5) NOT NULL, TipoDocumento int NOT NULL DEFAULT 0);
CREATE TABLE INV_DocumentosTransferencia (Documento varchar(5) NOT NULL, TipoTransferencia int NOT NULL DEFAULT 0);

CREATE TABLE LinhasNumSerie (IdNumeroSerie varchar(50) NOT NULL, NumSerie varchar(30) NOT NULL,
    Modulo varchar(1) NOT NULL, NumRegisto int NOT NULL);
CREATE TABLE ArtigoNumSerie (Artigo varchar(48) NOT NULL, Armazem varchar(5) NOT NULL, NumSerie varchar(30) NOT NULL);
CREATE TABLE INV_CabecInventarios (Id varchar(50) NOT NULL, NumDoc int NOT NULL);

CREATE TABLE Artigo (Artigo varchar(48) NOT NULL, Descricao varchar(100) NOT NULL DEFAULT '',
    UnidadeBase varchar(5) NOT NULL DEFAULT '', TipoArtigo varchar(2) NOT NULL DEFAULT '');
CREATE TABLE TiposArtigo (TipoArtigo varchar(2) NOT NULL, TipoLinha varchar(2) NOT NULL DEFAULT '');
CREATE TABLE Fornecedores (Fornecedor varchar(12) NOT NULL, Nome varchar(100) NOT NULL DEFAULT '',
    Morada varchar(100) NOT NULL DEFAULT '', Localidade varchar(50) NOT NULL DEFAULT '', CodigoPostal varchar(20) NOT NULL DEFAULT '',
    NumContribuinte varchar(20) NOT NULL DEFAULT '', CondPag varchar(2) NOT NULL DEFAULT '');
CREATE TABLE Clientes (Cliente varchar(12) NOT NULL, Nome varchar(100) NOT NULL DEFAULT '',
    Morada varchar(100) NOT NULL DEFAULT '', Localidade varchar(50) NOT NULL DEFAULT '', CodigoPostal varchar(20) NOT NULL DEFAULT '',
    NumContribuinte varchar(20) NOT NULL DEFAULT '', CondPag varchar(2) NOT NULL DEFAULT '');
CREATE TABLE ArtigoArmazem (Artigo varchar(48) NOT NULL, Armazem varchar(5) NOT NULL, Localizacao varchar(30) NOT NULL,
    StkActual decimal(18,3) NOT NULL DEFAULT 0);
-- What the ERP stand-in stores (documents, series, lots), in the order it stored them.
CREATE TABLE ErpDados (Chave varchar(200) NOT NULL, Valor text NOT NULL);
CREATE TABLE INV_EstadosInventario (Estado varchar(4) NOT NULL, Descricao varchar(50) NOT NULL DEFAULT '');
