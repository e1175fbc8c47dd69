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

\connect egas
-- E-invoices of CH01: the pattern and serial of its numbering at the back office (VNPTAPI stand-in).
INSERT INTO chxd.VNPT_Numbering (C, Pattern, Serial, LastNo) VALUES ('CH01', '1/001', 'C25TCH', 0);

-- END of station.sql
