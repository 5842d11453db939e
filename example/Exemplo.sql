-- The example company DEMO: ERP master data and what terminal 1 captured.
INSERT INTO u_Kapps_Processes VALUES (1, 'STORE IN');
INSERT INTO DocumentosCompra VALUES ('VGR', 1);
INSERT INTO Fornecedores VALUES ('F001', 'Ferragens do Minho, Lda', 'Rua Direita 1', 'Braga', '4700-001', '500000001', '1');
INSERT INTO TiposArtigo VALUES ('3', '10');
INSERT INTO Artigo VALUES ('PARAF', 'Parafuso M6', 'UN', '3'), ('TINTA', 'Tinta branca 5L', 'LT', '3'), ('BERB', 'Berbequim', 'UN', '3');
INSERT INTO ArtigoArmazem VALUES ('PARAF', 'A1', 'A1', 120), ('TINTA', 'A1', 'A1', 8);
INSERT INTO INV_EstadosInventario VALUES ('DISP', 'Disponível');

-- A receipt from supplier F001: two rows of the same article, 2 boxes of 12 tins with a lot, and a drill with its serial.
INSERT INTO u_Kapps_DossierLin (StampLin, TerminalID, StampBo, EntityType, EntityNumber, ExternalDocNum, Ref, Qty, QtyUM, Qty2, Qty2UM,
    UnitPrice, Lot, Serial, Warehouse, Location, MovDate, Validade) VALUES
    ('T1-1', 1, 'T1-GR1', 'F', 'F001', 'GR 2026/123', 'PARAF', 100, 'UN', 100, 'UN', 0.05, '', '', 'A1', 'A1', '2026-12-14 09:30:00', ''),
    ('T1-2', 1, 'T1-GR1', 'F', 'F001', 'GR 2026/123', 'PARAF', 50, 'UN', 50, 'UN', 0.05, '', '', 'A1', 'A1', '2026-12-14 09:31:00', ''),
    ('T1-3', 1, 'T1-GR1', 'F', 'F001', 'GR 2026/123', 'TINTA', 24, 'LT', 2, 'CX', 12.5, 'L2026-12', '', 'A1', 'A1', '2026-12-14 09:35:00', '2028-12-31'),
    ('T1-4', 1, 'T1-GR1', 'F', 'F001', 'GR 2026/123', 'BERB', 1, 'UN', 1, 'UN', 49.9, '', 'SN-0001', 'A1', '', '2026-12-14 09:40:00', '');

-- A new stock count of warehouse A1.
INSERT INTO u_Kapps_StockDocs (Stamp, DocumentName, DocDate) VALUES ('CONT1', 'Contagem do armazém A1', '2026-12-14');
INSERT INTO u_Kapps_StockLines (InternalStampDoc, Ref, Description, Warehouse, Location, Qty, MovDate) VALUES
    ('CONT1', 'PARAF', 'Parafuso M6', 'A1', 'A1', 118, '2026-12-14 18:00:00'),
    ('CONT1', 'TINTA', 'Tinta branca 5L', 'A1', 'A1', 7, '2026-12-14 18:05:00'),
    ('CONT1', 'PARAF', 'Parafuso M6', 'A1', 'A1', 2, '2026-12-14 18:10:00');
