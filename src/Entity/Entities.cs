/*
 * Plain property bags with no logic. For the classes that DBCache reads, DataHelper.GetEntityList
 * matches each property name against a result column name, so those names, including the Chinese
 * ones, must equal the column names in the SELECT. A column that is DBNull is skipped, so a
 * non-nullable int stays 0 while a nullable one stays null.
 */
namespace DataService.Entity
{
    public class EnDistrict
    {
        public int ProvinceID { get; set; }
        public int CityID { get; set; }
        public int DistrictID { get; set; }
        public string DistrictName { get; set; }
    }

    public class EnTown
    {
        public int ProvinceID { get; set; }
        public int CityID { get; set; }
        public int DistrictID { get; set; }
        public int TownID { get; set; }
        public string TownName { get; set; }
        public decimal? 交通距离 { get; set; }
    }

    public class EnVillage
    {
        public int ProvinceID { get; set; }
        public int CityID { get; set; }
        public int DistrictID { get; set; }
        public int TownID { get; set; }
        public int VillageID { get; set; }
        public string VillageName { get; set; }
        public decimal? 交通距离 { get; set; }
    }

    public class EnPosition
    {
        public int ProvinceID { get; set; }
        public int CityID { get; set; }
        public int DistrictID { get; set; }
        public int TownID { get; set; }
        /// <summary>
        /// Nullable, so a DBNull column leaves this null instead of 0 when the row is mapped
        /// through DataHelper.GetEntityList.
        /// </summary>
        public int? VillageID { get; set; }
        public int PositionID { get; set; }
        public string PositionName { get; set; }
        public decimal? 交通距离 { get; set; }
    }

    /// <summary>
    /// 厂商服务类别（对应系统服务类别）
    /// </summary>
    public class EnCSServiceType
    {
        public int ID { get; set; }
        public int 产品品牌 { get; set; }
        public string 厂商服务类别 { get; set; }
        public int 工单类别 { get; set; }
        public int 系统服务类别 { get; set; }
    }

    /// <summary>
    /// 厂商服务方式（对应系统服务方式）
    /// </summary>
    public class EnCSServiceWay
    {
        public int ID { get; set; }
        public int 产品品牌 { get; set; }
        public string 厂商服务方式 { get; set; }
        public int 系统服务方式 { get; set; }
    }

    public class EnServiceType
    {
        public int ID { get; set; }
        public string 服务类别 { get; set; }
        public int 工单类别 { get; set; }
    }

    public class EnServiceWay
    {
        public int ID { get; set; }
        public string 服务方式 { get; set; }
    }

    /// <summary>
    /// 产品大类，产品名称为产品名称表的ID
    /// </summary>
    public class EnBrandKind
    {
        public int ID { get; set; }
        /// <summary>
        /// An int holding a brand ID, unlike EnBrandInfo.产品品牌, which holds the brand text.
        /// DBCache.UpdateBrandKind compares this field with brandID.
        /// </summary>
        public int 产品品牌 { get; set; }
        public string 产品大类 { get; set; }
        public int 产品名称 { get; set; }
    }

    public class EnBrandInfo
    {
        public int ID { get; set; }
        /// <summary>
        /// Text of the brand. Its numeric key is ID, which is the value that EnBrandKind.产品品牌
        /// carries.
        /// </summary>
        public string 产品品牌 { get; set; }
    }

    public class EnBrandName
    {
        public int ID { get; set; }
        public string 产品名称 { get; set; }
    }
}
