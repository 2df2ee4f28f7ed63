/*
 * Maps DataTable rows to new T objects by reflection. For each public property whose name is a
 * column and whose value is not DBNull, Convert.ChangeType converts the value to the property
 * type, after unwrapping Nullable<>. A null table gives an empty list, and unmatched properties
 * keep their defaults.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;

namespace lorralor.Database
{
    public class DataHelper
    {
        /// <summary>
        /// 每行生成一个实体，按列名填充同名属性
        /// </summary>
        public static List<T> GetEntityList<T>(DataTable dt) where T : new()
        {
            List<T> list = new List<T>();
            if (dt == null) return list;
            foreach (DataRow dr in dt.Rows)
            {
                T model = new T();
                foreach (PropertyInfo p in typeof(T).GetProperties())
                {
                    if (!dt.Columns.Contains(p.Name) || dr[p.Name] == DBNull.Value) continue;
                    // For example, a long column value put into an int property is converted, and
                    // a decimal? property receives a plain decimal.
                    p.SetValue(model, Convert.ChangeType(dr[p.Name], Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType));
                }
                list.Add(model);
            }
            return list;
        }
    }
}
