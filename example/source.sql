-- The example's source database: a schema, two tables joined by a foreign key, an indexed view,
-- a function and a procedure that read them, and a SQL login's user with its roles and rights.
-- The tests run against it too.
CREATE SCHEMA [Sales]
GO
CREATE TABLE [Sales].[Customer] (
    [CustomerId] int NOT NULL,
    [Name] nvarchar(100) NOT NULL,
    CONSTRAINT [PK_Customer] PRIMARY KEY CLUSTERED ([CustomerId])
)
GO
CREATE TABLE [Sales].[Order] (
    [OrderId] int NOT NULL PRIMARY KEY,
    [CustomerId] int NOT NULL,
    [Amount] decimal(10, 2) NOT NULL,
    CONSTRAINT [FK_Order_Customer] FOREIGN KEY ([CustomerId]) REFERENCES [Sales].[Customer] ([CustomerId])
)
GO
CREATE VIEW [Sales].[CustomerTotals] WITH SCHEMABINDING AS
SELECT o.[CustomerId], COUNT_BIG(*) AS [Orders], SUM(o.[Amount]) AS [Total]
FROM [Sales].[Order] AS o
GROUP BY o.[CustomerId]
GO
CREATE UNIQUE CLUSTERED INDEX [IX_CustomerTotals] ON [Sales].[CustomerTotals] ([CustomerId])
GO
CREATE FUNCTION [Sales].[CustomerTotal] (@CustomerId int) RETURNS decimal(10, 2) AS
BEGIN
    RETURN (SELECT [Total] FROM [Sales].[CustomerTotals] WHERE [CustomerId] = @CustomerId)
END
GO
CREATE PROCEDURE [Sales].[GetCustomers] AS
SELECT c.[Name], [Sales].[CustomerTotal](c.[CustomerId]) AS [Total]
FROM [Sales].[Customer] AS c
GO
CREATE LOGIN [report_login] WITH PASSWORD = 'Rep0rt!Pass', SID = 0x0A0B0C0D
GO
CREATE USER [report_user] FOR LOGIN [report_login] WITH DEFAULT_SCHEMA = [Sales]
GO
CREATE ROLE [Reporting]
GO
ALTER ROLE [Reporting] ADD MEMBER [report_user]
GO
ALTER ROLE [db_datareader] ADD MEMBER [report_user]
GO
GRANT EXECUTE ON SCHEMA::[Sales] TO [Reporting]
GO
ALTER AUTHORIZATION ON OBJECT::[Sales].[GetCustomers] TO [report_user]
GO
