-- Stand-in station CH01: its data, loaded by stubs/start.sh after db/agas.sql and db/egas.sql.
-- Each section starts with \connect; add new sections above the END line.

\connect egas
INSERT INTO chxd.POS (I, C, N, ComCode) VALUES (1, 'CH01', 'Cua hang xang dau so 1', 'CTY01');

INSERT INTO md.sysparams (C, sysvalue) VALUES
    ('port', '8088'),
    ('KTM_MINUTES_REPEAT_PROCESSING', '5'),
    ('MinRevert', '1000'),
    ('KTM_BRITETOR_SCKEY_GEN', 'stationkey01'),
    ('KTM_BRITETOR_TIMEOUT', '3000'),
    ('KTM_BRITETOR_URL_GET_TOKEN', 'http://127.0.0.1:18080/britetor/token'),
    ('KTM_BRITETOR_ACCOUNT', '{"username":"ch01","password":"ch01pass"}'),
    ('KTM_BRITETOR_URL_WRITELOG', 'http://127.0.0.1:18080/britetor/writelog'),
    ('KTM_BRITETOR_URL_POINT', 'http://127.0.0.1:18080/britetor/point'),
    ('KTM_BRITETOR_URL_SEARCH', 'http://127.0.0.1:18080/britetor'),
    ('KTM_ERECEIPT_URL', 'http://127.0.0.1:18080/ereceipt'),
    ('KTM_EGAS_URL', 'http://127.0.0.1:18080/egas/createtransaction');

-- One product; its I is the same as in agas P.
INSERT INTO chxd.v_P (I, C, N, Price, VATCode, VAT) VALUES (1, '0201004', 'Xang RON 95-III', 23000, 10, 10);

-- Shift CA1, open since 2020-01-01 00:00:00 (local seconds) and never closed.
INSERT INTO chxd.WShift (I, C, FromTime, ToTime, Status) VALUES (1, 'CA1', 1577836800, NULL, 1);

\connect agas
INSERT INTO dbo.P (I, C, N) VALUES (1, '0201004', 'Xang RON 95-III');

-- Fuel-sale verification (issue 4): three customers, the credit areas, their contracts at POS 1
-- and a closed shift.
\connect egas
INSERT INTO chxd.Cust (I, C, N, PLXID, TaxCode) VALUES
    (1, 'KH0001', 'Cong ty TNHH Van Tai A', 'PLX0001', '0100100079'),
    (2, 'KH0002', 'Cong ty CP Logistics B', 'PLX0002', '0100109106'),
    (3, 'KH0003', 'Cong ty TNHH C', 'PLX0003', '0101243150');

-- AreaScope 1: the contract portal manages the credit; 0: the station does.
INSERT INTO md.CreditArea (I, C, N, AreaScope) VALUES (1, 'KV01', 'Cua hang quan ly', 0), (2, 'KV02', 'Portal quan ly', 1);

-- 101 station-managed credit, 102 portal-managed credit, 103 quantity quota of 500 for product 1.
INSERT INTO chxd.v_Cust2POS (I, C, Cust, POS, Role, CreditLimit, QuotaQty, P) VALUES
    (101, 'HD0101', 1, 1, 1, 50000000, NULL, NULL),
    (102, 'HD0102', 2, 1, 2, 20000000, NULL, NULL),
    (103, 'HD0103', 3, 1, 1, 0, 500, 1);

-- Shift CA0, closed on 2019-12-31 23:59:59.
INSERT INTO chxd.WShift (I, C, FromTime, ToTime, Status) VALUES (2, 'CA0', 1577750400, 1577836799, 0);

\connect egas
-- E-invoices of CH01: the pattern and serial of its numbering at the back office (VNPTAPI stand-in).
INSERT INTO chxd.VNPT_Numbering (C, Pattern, Serial, LastNo) VALUES ('CH01', '1/001', 'C25TCH', 0);

-- Payment result (issue 6): the discount rule and the portal's vouchers.
\connect agas
-- Discount rule for product 1 ('0201004'): 500 per litre off, any bank, card, trantype, customer and POS group.
INSERT INTO dbo.DiscountRule (ProductId, FromDate, ToDate, Discount) VALUES (1, 1577836800, 4102444799, 500);

\connect egas
-- Portal vouchers of the loyalty stand-in's customers (the voucher ids it answers for their plxids), held for them.
INSERT INTO chxd.Portal_Voucher (VoucherId, PLXID, Balance, Held) VALUES
    ('V0001', 'PLX0001', 1000000, 1),
    ('V0002', 'PLX0002', 500000, 1),
    ('V0003', 'PLX0003', 100000, 1);

-- Invoice for an automatic-payment fill (issue 7).
\connect egas
-- The automatic-payment (FEAP) customer; BSX lists its two plates (spaces and hyphens are ignored when matching).
INSERT INTO md.FEAPCUST (MST, NAME, ADDRESS, EMAIL, BSX, BUYER, PLXID) VALUES
    ('0100100079', 'Cong ty TNHH Van Tai A', '12 Ly Thuong Kiet, Ha Noi', 'ketoan@vantaia.vn', '30A-123 45, 30A67890', 'Nguyen Van An', 'PLX0001');

-- END of station.sql
