-- The 1.0 to 1.1 step: shares are looked up by the hash of their folder's path.
USE sgvault
GO
CREATE INDEX ix_fsobjectshares_pathhash ON tblfsobjectshares (folderpathhash)
GO
