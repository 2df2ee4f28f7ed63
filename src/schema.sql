-- DataService tables (SQL Server). The common tables share the one database (DBConfig.LS_ComDB is empty).

CREATE TABLE SBC_厂商系统信息 (
    AI INT IDENTITY(1,1) PRIMARY KEY,
    类型 INT,
    品牌 INT,
    登录帐号 NVARCHAR(50),
    登录密码 NVARCHAR(50),
    采集密码 NVARCHAR(50),
    自动采集 INT NOT NULL DEFAULT 0,
    结算公司 INT,
    CorpID INT,
    读取时长 INT,
    错误提示 NVARCHAR(100)
);

CREATE TABLE SGD_工单自动采集 (
    AI INT IDENTITY(1,1) PRIMARY KEY,
    品牌 INT,
    子公司 INT,
    系统单号 NVARCHAR(50),
    用户姓名 NVARCHAR(50),
    移动电话 NVARCHAR(50),
    家庭电话 NVARCHAR(50),
    其它电话 NVARCHAR(50),
    区县 NVARCHAR(100),
    乡镇街道 NVARCHAR(100),
    村社区 NVARCHAR(100),
    具体位置 NVARCHAR(200),
    详细地址 NVARCHAR(200),
    产品大类 NVARCHAR(50),
    产品型号 NVARCHAR(100),
    产品序列号 NVARCHAR(50),
    购买日期 DATETIME,
    保修类型 NVARCHAR(20),
    服务类别 NVARCHAR(50),
    服务方式 NVARCHAR(50),
    反映情况 NVARCHAR(1000),
    要求服务时间 DATETIME,
    紧急工单 NVARCHAR(10),
    接单时间 DATETIME,
    联系次数 INT,
    工程师 NVARCHAR(50),
    派单时间 DATETIME,
    服务过程记录 NVARCHAR(1000),
    订单来源 NVARCHAR(50),
    来源单号 NVARCHAR(50),
    集配单号 NVARCHAR(50),
    代收货款 INT,
    CorpID INT,
    状态 INT NOT NULL DEFAULT 0,
    ErrorType INT,
    采集时间 DATETIME DEFAULT GETDATE()
);

CREATE TABLE SGD_工单采集日志 (
    AI INT IDENTITY(1,1) PRIMARY KEY,
    CorpID INT,
    LogType INT,
    Detail NVARCHAR(4000),
    记录时间 DATETIME DEFAULT GETDATE()
);

CREATE TABLE SGD_工单信息 (
    id INT IDENTITY(1,1) PRIMARY KEY,
    工单号 NVARCHAR(50),
    工单性质 INT,
    用户 BIGINT,
    产品品牌 INT,
    用户产品 BIGINT,
    工单类别 INT,
    保修类型 INT,
    服务类别 INT,
    服务方式 INT,
    保修类型0 INT,
    服务类别0 INT,
    服务方式0 INT,
    厂商服务类别 INT,
    厂商服务方式 INT,
    信息来源 INT,
    系统单号 NVARCHAR(50),
    来源单号 NVARCHAR(50),
    是否网单 INT,
    订单来源 NVARCHAR(50),
    订单号 NVARCHAR(50),
    集配单号 NVARCHAR(50),
    紧急工单 INT,
    代收货款 INT,
    反映情况 NVARCHAR(1000),
    要求服务时间 DATETIME,
    联系次数 INT,
    接单时间 DATETIME,
    工单状态 INT,
    SubID INT,
    CorpID INT,
    zdcj INT
);

CREATE TABLE SGD_工单日志 (
    AI INT IDENTITY(1,1) PRIMARY KEY,
    工单号 NVARCHAR(50),
    操作类型 NVARCHAR(50),
    操作内容 NVARCHAR(500),
    操作人 NVARCHAR(50),
    操作时间 DATETIME,
    CorpID INT
);

CREATE TABLE SBI_用户信息 (
    ID BIGINT PRIMARY KEY,
    姓名 NVARCHAR(50),
    用户类别 INT,
    电话1 NVARCHAR(50),
    电话2 NVARCHAR(50),
    电话3 NVARCHAR(50),
    省 INT,
    市 INT,
    区县 INT,
    乡镇 INT,
    村 INT,
    位置 INT,
    住址 NVARCHAR(200),
    详细地址 NVARCHAR(200),
    交通距离 FLOAT,
    登记时间 DATETIME,
    CorpID INT
);

CREATE TABLE SBI_用户产品信息 (
    ID BIGINT PRIMARY KEY,
    用户 BIGINT,
    产品品牌 INT,
    产品名称 INT,
    产品大类 INT,
    产品型号 INT,
    产品型号n NVARCHAR(100),
    产品全称 NVARCHAR(200),
    购买日期 DATETIME,
    购买商场 NVARCHAR(100),
    台数 INT,
    登记时间 DATETIME,
    CorpID INT
);

CREATE TABLE SBI_产品品牌 (
    ID INT IDENTITY(1,1) PRIMARY KEY,
    产品品牌 NVARCHAR(50)
);

CREATE TABLE SBI_产品名称 (
    ID INT IDENTITY(1,1) PRIMARY KEY,
    产品名称 NVARCHAR(50)
);

CREATE TABLE SBI_产品品牌大类 (
    ID INT IDENTITY(1,1) PRIMARY KEY,
    产品品牌 INT,
    产品大类 NVARCHAR(50),
    产品名称 INT,
    型号采集 INT
);

CREATE TABLE SBI_产品型号 (
    ID INT IDENTITY(1,1) PRIMARY KEY,
    产品品牌 INT,
    产品名称 INT,
    产品大类 INT,
    产品型号 NVARCHAR(100),
    型号编码 NVARCHAR(50),
    产品尺寸 INT,
    状态 INT,
    录入单位 INT
);

CREATE TABLE SBI_厂商服务类别 (
    ID INT IDENTITY(1,1) PRIMARY KEY,
    产品品牌 INT,
    厂商服务类别 NVARCHAR(50),
    工单类别 INT,
    系统服务类别 INT
);

CREATE TABLE SBI_厂商服务方式 (
    ID INT IDENTITY(1,1) PRIMARY KEY,
    产品品牌 INT,
    厂商服务方式 NVARCHAR(50),
    系统服务方式 INT
);

CREATE TABLE SBI_服务类别 (
    ID INT IDENTITY(1,1) PRIMARY KEY,
    服务类别 NVARCHAR(50),
    工单类别 INT
);

CREATE TABLE SBI_服务方式 (
    ID INT IDENTITY(1,1) PRIMARY KEY,
    服务方式 NVARCHAR(50)
);

CREATE TABLE SBI_工单类别 (
    ID INT IDENTITY(1,1) PRIMARY KEY,
    工单类别 NVARCHAR(50),
    代码 NVARCHAR(10)
);

CREATE TABLE CO_Config (
    AI INT IDENTITY(1,1) PRIMARY KEY,
    CorpID INT,
    Name NVARCHAR(50),
    Value NVARCHAR(500)
);

CREATE TABLE ZZ_Unit (
    ID INT IDENTITY(1,1) PRIMARY KEY,
    名称 NVARCHAR(100),
    County NVARCHAR(500)
);

CREATE TABLE COD_District (
    DistrictID INT PRIMARY KEY,
    ProvinceID INT,
    CityID INT,
    DistrictName NVARCHAR(50),
    Sort INT
);

CREATE TABLE COD_Town (
    TownID INT PRIMARY KEY,
    ProvinceID INT,
    CityID INT,
    DistrictID INT,
    TownName NVARCHAR(50),
    交通距离 FLOAT,
    Sort INT
);

CREATE TABLE COD_Village (
    VillageID INT PRIMARY KEY,
    ProvinceID INT,
    CityID INT,
    DistrictID INT,
    TownID INT,
    VillageName NVARCHAR(50),
    交通距离 FLOAT,
    Sort INT
);

CREATE TABLE COD_Position (
    PositionID INT IDENTITY(1,1) PRIMARY KEY,
    ProvinceID INT,
    CityID INT,
    DistrictID INT,
    TownID INT,
    VillageID INT,
    PositionName NVARCHAR(100),
    交通距离 FLOAT,
    Sort INT
);

CREATE TABLE CO_管理员提醒 (
    AI INT IDENTITY(1,1) PRIMARY KEY,
    页面 NVARCHAR(200),
    标题 NVARCHAR(100),
    内容 NVARCHAR(500),
    提醒时间 DATETIME DEFAULT GETDATE()
);
