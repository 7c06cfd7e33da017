using System;
using System.Reflection;

namespace LocalTool.Tools
{
    /// <summary>
    /// The SQL texts that CDatabaseSqlite builds its commands from, each read with GetRemark().
    /// </summary>
    public enum sqlcommand
    {
        [Remark("create table ")]
        DB_CREATE_TABLE,

        // Rebuilt by CDatabaseSqlite.FromatDitits from DB_INSERT.
        [Remark("insert into ")]
        DB_INSERT_DataTable,

        [Remark("insert into ")]
        DB_INSERT,

        [Remark("select * from ")]
        DB_SELECT,

        [Remark("delete from {0} where {1}")]
        DB_DELETE_WHERE,

        [Remark("select * from {0} where {1}")]
        DB_SELECT_WHERE
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class RemarkAttribute : Attribute
    {
        public string Remark { get; private set; }

        public RemarkAttribute(string remark)
        {
            Remark = remark;
        }
    }

    public static class RemarkExtension
    {
        /// <summary>
        /// The text of the value's Remark attribute.
        /// </summary>
        public static string GetRemark(this Enum value)
        {
            return value.GetType().GetField(value.ToString()).GetCustomAttribute<RemarkAttribute>().Remark;
        }
    }
}
