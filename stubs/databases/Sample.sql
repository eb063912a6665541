CREATE TABLE [Customers] (
    [CustomerID] int IDENTITY(1,1) PRIMARY KEY,
    [Name] nvarchar(50) NOT NULL,
    [Balance] money,
    [Active] bit,
    [Joined] datetime,
    [RowVersion] timestamp
);

CREATE TABLE [OrderLines] (
    [OrderID] int NOT NULL,
    [LineNo] smallint NOT NULL,
    [ProductCode] uniqueidentifier,
    [Quantity] decimal(18, 2),
    [Notes] ntext,
    PRIMARY KEY ([OrderID], [LineNo])
);

CREATE TABLE [Order Notes] (
    [NoteID] bigint PRIMARY KEY,
    [Body] varchar(200),
    [Picture] image
);

CREATE VIEW [CustomerNames] AS SELECT [Name] FROM [Customers];
