CREATE TABLE tbl_moduller
(
    ID uniqueidentifier NOT NULL PRIMARY KEY,
    ModulDosyaAdi nvarchar(260) NOT NULL,
    VersiyonNumarasi nvarchar(50) NOT NULL,
    Dosya varbinary(max) NULL
);
