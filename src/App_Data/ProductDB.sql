-- ProductWeb database: product categories and products.
CREATE TABLE [dbo].[ProCategories] (
    [CateID] INTEGER IDENTITY(1,1) PRIMARY KEY,
    [CateName] NVARCHAR(50) NOT NULL
);

CREATE TABLE [dbo].[Products] (
    [ProID] INTEGER IDENTITY(1,1) PRIMARY KEY,
    [ProName] NVARCHAR(100) NOT NULL,
    [ProCateID] INTEGER NULL,
    [ProIntroduce] NVARCHAR(4000) NULL,
    [ProImagePath] NVARCHAR(200) NULL,
    [IsDelete] BIT NOT NULL DEFAULT 0
);

INSERT INTO [dbo].[ProCategories] ([CateName]) VALUES (N'手机'), (N'电脑'), (N'家电'), (N'图书');
