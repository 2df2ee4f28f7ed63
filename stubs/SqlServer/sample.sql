-- Sample rows for one collection round with the stand-ins (see README): company 1 with its
-- service districts, the brand Haier (EnBrand.Haier = 1), its product kinds, the service types
-- and ways, the work-order types and one enabled collection account that stubs/Hcsp knows.

INSERT INTO ZZ_Unit(名称,County) VALUES('示例服务公司','370212');
INSERT INTO CO_Config(CorpID,Name,Value) VALUES(1,'SYS_ServiceDistrictID','370212,370213');

INSERT INTO COD_District(DistrictID,ProvinceID,CityID,DistrictName,Sort) VALUES(370212,37,3702,'崂山区',1);
INSERT INTO COD_District(DistrictID,ProvinceID,CityID,DistrictName,Sort) VALUES(370213,37,3702,'李沧区',2);
INSERT INTO COD_Town(TownID,ProvinceID,CityID,DistrictID,TownName,交通距离,Sort) VALUES(37021201,37,3702,370212,'中韩街道',5,1);
INSERT INTO COD_Town(TownID,ProvinceID,CityID,DistrictID,TownName,交通距离,Sort) VALUES(37021202,37,3702,370212,'沙子口街道',12,2);
INSERT INTO COD_Town(TownID,ProvinceID,CityID,DistrictID,TownName,交通距离,Sort) VALUES(37021301,37,3702,370213,'李村街道',8,1);
INSERT INTO COD_Village(VillageID,ProvinceID,CityID,DistrictID,TownID,VillageName,交通距离,Sort) VALUES(370212011,37,3702,370212,37021201,'张村社区',6,1);
INSERT INTO COD_Village(VillageID,ProvinceID,CityID,DistrictID,TownID,VillageName,交通距离,Sort) VALUES(370213011,37,3702,370213,37021301,'东李社区',9,1);
INSERT INTO COD_Position(ProvinceID,CityID,DistrictID,TownID,VillageID,PositionName,交通距离,Sort) VALUES(37,3702,370212,37021201,370212011,'海尔路',7,1);

INSERT INTO SBI_产品品牌(产品品牌) VALUES('海尔');
INSERT INTO SBI_产品名称(产品名称) VALUES('冰箱');
INSERT INTO SBI_产品名称(产品名称) VALUES('洗衣机');
INSERT INTO SBI_产品品牌大类(产品品牌,产品大类,产品名称,型号采集) VALUES(1,'冰箱',1,0);
INSERT INTO SBI_产品品牌大类(产品品牌,产品大类,产品名称,型号采集) VALUES(1,'洗衣机',2,1);

INSERT INTO SBI_工单类别(工单类别,代码) VALUES('安装','AZ');
INSERT INTO SBI_工单类别(工单类别,代码) VALUES('维修','WX');
INSERT INTO SBI_服务类别(服务类别,工单类别) VALUES('安装',1);
INSERT INTO SBI_服务类别(服务类别,工单类别) VALUES('维修',2);
INSERT INTO SBI_服务方式(服务方式) VALUES('上门');
INSERT INTO SBI_服务方式(服务方式) VALUES('送修');
INSERT INTO SBI_厂商服务类别(产品品牌,厂商服务类别,工单类别,系统服务类别) VALUES(1,'安装',1,1);
INSERT INTO SBI_厂商服务类别(产品品牌,厂商服务类别,工单类别,系统服务类别) VALUES(1,'维修',2,2);
INSERT INTO SBI_厂商服务方式(产品品牌,厂商服务方式,系统服务方式) VALUES(1,'上门',1);

INSERT INTO SBC_厂商系统信息(类型,品牌,登录帐号,登录密码,自动采集,CorpID) VALUES(1,1,'demo','demo123',1,1);
