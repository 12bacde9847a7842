-- Sample rows for the README start, run after src/Schema.sql. The one backup record of the sample
-- serial is more than 21 days old, so the free version takes its catch-up backup at start.
USE VerimSQL
GO
INSERT INTO FIRMA (Firma_ID, FIRMAUNVANI, ISFTPUPLOAD) VALUES (1, 'Anadolu Gıda A.Ş.', 1), (2, 'Marmara Hırdavat Ltd. Şti.', 0), (3, 'Ege Tekstil San. A.Ş.', 1);
INSERT INTO FTPUSER (BackupTime) VALUES ('17:00');
INSERT INTO ELMENEXYEDEKLEME (MusteriNo, DosyaYolu, DosyaBoyutuKB, FirmaID, FirmaAdi, SonDegisiklikTarihi) VALUES ('10203040', '/Yedekler/10203040/Verim_3_01-01-2025_17-00-00.zip', 12, 3, 'Ege Tekstil San. A.Ş.', '2025-01-01 17:00:00');
GO
