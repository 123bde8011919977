INSERT INTO tblschemaversions (schemaversion) VALUES (N'1.1.0.0')
GO
