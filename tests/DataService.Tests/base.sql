-- Reference rows every test shares: districts, the brand Haier (1), its kinds, service types and ways.
INSERT INTO COD_District(DistrictID,ProvinceID,CityID,DistrictName,Sort) VALUES(370212,37,3702,'崂山区',1);
INSERT INTO COD_District(DistrictID,ProvinceID,CityID,DistrictName,Sort) VALUES(370213,37,3702,'李沧区',2);
INSERT INTO COD_Town(TownID,ProvinceID,CityID,DistrictID,TownName,交通距离,Sort) VALUES(37021201,37,3702,370212,'中韩街道',5,1);
INSERT INTO COD_Town(TownID,ProvinceID,CityID,DistrictID,TownName,交通距离,Sort) VALUES(37021301,37,3702,370213,'李村街道',8,1);
INSERT INTO COD_Village(VillageID,ProvinceID,CityID,DistrictID,TownID,VillageName,交通距离,Sort) VALUES(370212011,37,3702,370212,37021201,'张村社区',6,1);
INSERT INTO COD_Village(VillageID,ProvinceID,CityID,DistrictID,TownID,VillageName,交通距离,Sort) VALUES(370213011,37,3702,370213,37021301,'东李社区',9,1);
INSERT INTO SBI_产品品牌(产品品牌) VALUES('海尔');
INSERT INTO SBI_产品名称(产品名称) VALUES('冰箱');
INSERT INTO SBI_产品品牌大类(产品品牌,产品大类,产品名称,型号采集) VALUES(1,'冰箱',1,0);
INSERT INTO SBI_工单类别(工单类别,代码) VALUES('安装','AZ');
INSERT INTO SBI_服务类别(服务类别,工单类别) VALUES('安装',1);
INSERT INTO SBI_服务类别(服务类别,工单类别) VALUES('移机',1);
INSERT INTO SBI_服务方式(服务方式) VALUES('上门');
INSERT INTO SBI_厂商服务类别(产品品牌,厂商服务类别,工单类别,系统服务类别) VALUES(1,'安装',1,1);
INSERT INTO SBI_厂商服务方式(产品品牌,厂商服务方式,系统服务方式) VALUES(1,'上门',1);
