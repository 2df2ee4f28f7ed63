/*
 * Loads shared reference tables (brands, product names, brand kinds, service types and service
 * ways) into static lists the first time each property is read, then serves the same list on every
 * later read. Every load goes through read<T>, which opens a connection with the common connection
 * string and puts DBConfig.LS_ComDB as a table prefix into the query's {0}. It then maps the rows
 * with DataHelper.GetEntityList. Only the brand-kind list can be reloaded, through
 * UpdateBrandKind.
 */
using System.Collections.Generic;
using lorralor.Database;
using DataService.Entity;

namespace DataService
{
    /// <summary>
    /// 公共基础数据缓存
    /// </summary>
    public class DBCache
    {
        /// <summary>
        /// A null field means the table has not been loaded yet. The getter fills it and then keeps
        /// returning that same list object.
        /// </summary>
        private static List<EnBrandInfo> listBrand = null;
        private static List<EnBrandName> listBrandName = null;
        private static List<EnBrandKind> listBrandKind = null;
        private static List<EnServiceType> listServiceType = null;
        private static List<EnServiceWay> listServiceWay = null;

        public static List<EnBrandInfo> ListBrand
        {
            get { return listBrand ?? (listBrand = read<EnBrandInfo>("SELECT ID,产品品牌 FROM {0}SBI_产品品牌")); }
        }

        public static List<EnBrandName> ListBrandName
        {
            get { return listBrandName ?? (listBrandName = read<EnBrandName>("SELECT ID,产品名称 FROM {0}SBI_产品名称")); }
        }

        public static List<EnBrandKind> ListBrandKind
        {
            get { return listBrandKind ?? (listBrandKind = readBrandKind()); }
        }

        public static List<EnServiceType> ListServiceType
        {
            get { return listServiceType ?? (listServiceType = read<EnServiceType>("SELECT ID,服务类别,工单类别 FROM {0}SBI_服务类别")); }
        }

        public static List<EnServiceWay> ListServiceWay
        {
            get { return listServiceWay ?? (listServiceWay = read<EnServiceWay>("SELECT ID,服务方式 FROM {0}SBI_服务方式")); }
        }

        /// <summary>
        /// 重新读取产品大类，返回该品牌下名称相同的大类，没有时返回null
        /// </summary>
        public static EnBrandKind UpdateBrandKind(int brandID, string kindName)
        {
            // This replaces the whole cached list, so rows added since the first load become
            // visible. Find returns null when no row has both this brand ID and this kind text.
            listBrandKind = readBrandKind();
            return listBrandKind.Find(m => m.产品品牌 == brandID && m.产品大类 == kindName);
        }

        private static List<EnBrandKind> readBrandKind()
        {
            return read<EnBrandKind>("SELECT ID,产品品牌,产品大类,产品名称 FROM {0}SBI_产品品牌大类");
        }

        private static List<T> read<T>(string sql) where T : new()
        {
            using (DbOperator objDB = DbBridge.GetDbOperator(DBConnStr.CommonConnStr))
            {
                // A failed query returns a null table, which GetEntityList turns into an empty
                // list. Because that list is not null, the getters cache it like a real result and
                // do not query again.
                return DataHelper.GetEntityList<T>(objDB.ExecSqlForTable(string.Format(sql, DBConfig.LS_ComDB)));
            }
        }
    }
}
