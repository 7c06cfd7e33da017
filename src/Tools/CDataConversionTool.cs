/*
 * Turns a list into a DataTable by reflection over T's public properties. The properties are read
 * once and used both for the columns and for each row's cells. An empty list gives the columns
 * with no rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;

namespace LocalTool.Tools
{
    public static class CDataConversionTool
    {
        /// <summary>
        /// A column per public property of T, named after it, and a row per item; null becomes
        /// DBNull.
        /// </summary>
        public static DataTable GetDataTable<T>(List<T> list)
        {
            DataTable dataTable = new DataTable(typeof(T).Name);
            PropertyInfo[] properties = typeof(T).GetProperties();
            foreach (PropertyInfo property in properties)
            {
                // DataColumn does not accept Nullable<T>, so an int? property becomes an Int32
                // column, and its null values go in as DBNull below.
                Type type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                dataTable.Columns.Add(property.Name, type);
            }

            foreach (T item in list)
            {
                DataRow row = dataTable.NewRow();
                foreach (PropertyInfo property in properties)
                {
                    row[property.Name] = property.GetValue(item) ?? DBNull.Value;
                }

                dataTable.Rows.Add(row);
            }

            return dataTable;
        }
    }
}
