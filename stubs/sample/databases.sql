-- Sample data for the README start: the ERP catalog and one database for each company, named as
-- DatabaseBackup.RunBackup names them (Verim_<Firma_ID>), each with a table of rows.
CREATE DATABASE VerimSQL
GO
CREATE DATABASE Verim_1
GO
USE Verim_1
GO
CREATE TABLE STOK (Stok_ID INT IDENTITY(1,1) PRIMARY KEY, StokAdi NVARCHAR(100), Miktar INT);
INSERT INTO STOK (StokAdi, Miktar) VALUES ('Un 50 kg', 120), ('Şeker 25 kg', 80), ('Zeytinyağı 5 lt', 45);
GO
CREATE DATABASE Verim_2
GO
USE Verim_2
GO
CREATE TABLE STOK (Stok_ID INT IDENTITY(1,1) PRIMARY KEY, StokAdi NVARCHAR(100), Miktar INT);
INSERT INTO STOK (StokAdi, Miktar) VALUES ('Cıvata M8', 2500), ('Somun M8', 2400);
GO
CREATE DATABASE Verim_3
GO
USE Verim_3
GO
CREATE TABLE STOK (Stok_ID INT IDENTITY(1,1) PRIMARY KEY, StokAdi NVARCHAR(100), Miktar INT);
INSERT INTO STOK (StokAdi, Miktar) VALUES ('Pamuk iplik', 900), ('Kumaş top', 140), ('Düğme', 12000);
GO
