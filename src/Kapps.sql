-- Tables that the warehouse terminals write and the integration reads and marks. Dates are ISO text.
CREATE TABLE u_Kapps_Processes (
    ProcessId int NOT NULL,
    TypeID varchar(50) NOT NULL DEFAULT ''
);

CREATE TABLE u_Kapps_DossierLin (
    StampLin varchar(50) NOT NULL,
    TerminalID int NOT NULL DEFAULT 0,
    StampBo varchar(50) NOT NULL DEFAULT '',
    StampBi varchar(50) NOT NULL DEFAULT '',
    EntityType varchar(1) NOT NULL DEFAULT '',
    EntityNumber varchar(20) NOT NULL DEFAULT '',
    ExternalDocNum varchar(50) NOT NULL DEFAULT '',
    Ref varchar(48) NOT NULL DEFAULT '',
    Qty decimal(18,3) NOT NULL DEFAULT 0,
    QtyUM varchar(5) NOT NULL DEFAULT '',
    Qty2 decimal(18,3) NOT NULL DEFAULT 0,
    Qty2UM varchar(5) NOT NULL DEFAULT '',
    UnitPrice decimal(18,6) NOT NULL DEFAULT 0,
    Lot varchar(20) NOT NULL DEFAULT '',
    Serial varchar(30) NOT NULL DEFAULT '',
    TipoNumeroSerie int NOT NULL DEFAULT 0,
    Warehouse varchar(5) NOT NULL DEFAULT '',
    Location varchar(30) NOT NULL DEFAULT '',
    WarehouseOut varchar(5) NOT NULL DEFAULT '',
    LocationOut varchar(30) NOT NULL DEFAULT '',
    ProductionDate varchar(19) NOT NULL DEFAULT '',
    MovDate varchar(19) NOT NULL DEFAULT '',
    Validade varchar(19) NOT NULL DEFAULT '',
    CabUserField1 varchar(100) NOT NULL DEFAULT '',
    CabUserField2 varchar(100) NOT NULL DEFAULT '',
    CabUserField3 varchar(100) NOT NULL DEFAULT '',
    LinUserField1 varchar(100) NOT NULL DEFAULT '',
    LinUserField2 varchar(100) NOT NULL DEFAULT '',
    LinUserField3 varchar(100) NOT NULL DEFAULT '',
    Syncr varchar(1) NOT NULL DEFAULT 'N',
    Status varchar(1) NOT NULL DEFAULT 'A',
    SyncrDate varchar(19) NOT NULL DEFAULT '',
    SyncrUser varchar(30) NOT NULL DEFAULT '',
    ERPDocument varchar(50) NOT NULL DEFAULT '',
    ERPDocumentID varchar(50) NOT NULL DEFAULT ''
);

CREATE TABLE u_Kapps_Serials (
    StampLin varchar(50) NOT NULL,
    Serial varchar(30) NOT NULL
);

CREATE TABLE u_Kapps_StockDocs (
    Stamp varchar(50) NOT NULL,
    CabKey varchar(50) NOT NULL DEFAULT '',
    DocumentName varchar(100) NOT NULL DEFAULT '',
    DocDate varchar(19) NOT NULL DEFAULT '',
    Syncr varchar(1) NOT NULL DEFAULT 'N',
    Status varchar(1) NOT NULL DEFAULT 'A'
);

CREATE TABLE u_Kapps_StockLines (
    InternalStampDoc varchar(50) NOT NULL DEFAULT '',
    OrigStampHeader varchar(50) NOT NULL DEFAULT '',
    Ref varchar(48) NOT NULL DEFAULT '',
    Description varchar(100) NOT NULL DEFAULT '',
    Lot varchar(20) NOT NULL DEFAULT '',
    SerialNumber varchar(30) NOT NULL DEFAULT '',
    Warehouse varchar(5) NOT NULL DEFAULT '',
    Location varchar(30) NOT NULL DEFAULT '',
    Qty decimal(18,3) NOT NULL DEFAULT 0,
    MovDate varchar(19) NOT NULL DEFAULT '',
    Validade varchar(19) NOT NULL DEFAULT '',
    ProductionDate varchar(19) NOT NULL DEFAULT '',
    Syncr varchar(1) NOT NULL DEFAULT 'N',
    Status varchar(1) NOT NULL DEFAULT 'A',
    SyncrDate varchar(19) NOT NULL DEFAULT '',
    SyncrUser varchar(30) NOT NULL DEFAULT ''
);

CREATE TABLE u_Kapps_Log (
    LogType varchar(20) NOT NULL,
    LogMessage varchar(4000) NOT NULL,
    LogLevel int NOT NULL,
    LogError bit NOT NULL,
    LogDate varchar(19) NOT NULL
);
