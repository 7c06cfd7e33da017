/*
 * Stores objects of type T in a temporary SQLite file, in one table named after T with a column
 * for each string, int, float, double or DateTime property. The constructor reflects over T once
 * and builds the CREATE, INSERT and SELECT texts and the column list that every later method
 * relies on. CreateNewDatabase must run before any insert, select or delete, since it opens the
 * connection those methods use, and each call replaces the previous file. Rows are read back by
 * composing a JSON object per row and deserializing it into T. Close releases the connection and
 * deletes the file.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.SQLite;
using System.Reflection;

namespace LocalTool.Tools
{
    public class CDatabaseSqlite<T> where T : new()
    {
        /// <summary>
        /// Relative path of the current file under the SQLite folder; Dispose deletes whatever file
        /// this names.
        /// </summary>
        private string sqlitefilepath;

        private SQLiteConnection conn;

        private T MyObject { get; set; }

        private FileSystem fileTool = new FileSystem();

        /// <summary>
        /// Starts as the command prefix from the enum remark, and FromatDitits appends the table
        /// name and column definitions to it once, in the constructor.
        /// </summary>
        private string DB_CREATE_TABLE = sqlcommand.DB_CREATE_TABLE.GetRemark();

        /// <summary>
        /// Holds every runtime property of T with its type, including types that get no column;
        /// SelectLcmData walks this dictionary, not DataTableColumns.
        /// </summary>
        private Dictionary<string, Type> Table_Parameter_Dictionary;

        /// <summary>
        /// Names of the properties that got a column, in reflection order; the insert parameters,
        /// the row copy and the filters in ClearDatabase and Get_DataType_String all follow this
        /// list.
        /// </summary>
        private List<string> DataTableColumns = new List<string>();

        private string DB_INSERT_DataTable = sqlcommand.DB_INSERT_DataTable.GetRemark();

        private string DB_INSERT = sqlcommand.DB_INSERT.GetRemark();

        private string DB_SELECT = sqlcommand.DB_SELECT.GetRemark();

        /// <summary>
        /// cmd and reader are kept as fields so that Close can dispose whichever ones were used
        /// last.
        /// </summary>
        private SQLiteCommand cmd;

        private SQLiteDataReader reader;

        private string db_TableName;

        /// <summary>
        /// The instance of T exists only for reflection and, later, for the table name; no
        /// connection exists until CreateNewDatabase runs.
        /// </summary>
        public CDatabaseSqlite()
        {
            MyObject = new T();
            FromatDitits(MyObject);
        }

        /// <summary>
        /// Deletes the current file when the object is collected, if a later call has not already
        /// removed it.
        /// </summary>
        ~CDatabaseSqlite()
        {
            Close();
        }


        private void FromatDitits<T0>(T0 model)
        {
            Type type = model.GetType();
            db_TableName = type.Name;
            DB_CREATE_TABLE = DB_CREATE_TABLE + type.Name + "(";
            DB_INSERT = DB_INSERT + type.Name + "(";
            DB_SELECT += type.Name;
            Table_Parameter_Dictionary = new Dictionary<string, Type>();
            // Each property is recorded in the dictionary, but only the five exact types below add
            // a column; a bool or an int? property gets none.
            foreach (PropertyInfo runtimeProperty in type.GetRuntimeProperties())
            {
                Table_Parameter_Dictionary.Add(runtimeProperty.Name, runtimeProperty.PropertyType);

                if (runtimeProperty.PropertyType == typeof(string))
                {
                    DB_CREATE_TABLE += runtimeProperty.Name + " TEXT,";
                    DB_INSERT += runtimeProperty.Name + ",";
                    DataTableColumns.Add(runtimeProperty.Name);
                }
                if (runtimeProperty.PropertyType == typeof(int))
                {
                    DB_CREATE_TABLE += runtimeProperty.Name + " integer,";
                    DB_INSERT += runtimeProperty.Name + ",";
                    DataTableColumns.Add(runtimeProperty.Name);
                }
                if (runtimeProperty.PropertyType == typeof(float))
                {
                    DB_CREATE_TABLE += runtimeProperty.Name + " float,";
                    DB_INSERT += runtimeProperty.Name + ",";
                    DataTableColumns.Add(runtimeProperty.Name);
                }
                if (runtimeProperty.PropertyType == typeof(double))
                {
                    DB_CREATE_TABLE += runtimeProperty.Name + " double,";
                    DB_INSERT += runtimeProperty.Name + ",";
                    DataTableColumns.Add(runtimeProperty.Name);
                }
                if (runtimeProperty.PropertyType == typeof(DateTime))
                {
                    DB_CREATE_TABLE += runtimeProperty.Name + " TEXT,";
                    DB_INSERT += runtimeProperty.Name + ",";
                    DataTableColumns.Add(runtimeProperty.Name);
                }
            }
            // Drops the trailing comma. If no property got a column, this removes the "(" after
            // the table name instead.
            DB_CREATE_TABLE = DB_CREATE_TABLE.Remove(DB_CREATE_TABLE.Length - 1, 1);
            DB_INSERT = DB_INSERT.Remove(DB_INSERT.Length - 1, 1);
            DB_CREATE_TABLE += ")";
            DB_INSERT += ") values ";
            string text = "(";
            int num = 0;
            // Joins the parameter names with commas and no comma after the last one. With no
            // columns the body never runs and the text becomes "()".
            while (num < DataTableColumns.Count)
            {
                text = text + "@" + DataTableColumns[num];
                if (num != DataTableColumns.Count - 1)
                {
                    text += ",";
                    num++;
                    continue;
                }
                break;
            }

            text += ")";
            DB_INSERT_DataTable = DB_INSERT + text;
        }

        /// <summary>
        /// Every call first closes and deletes the file of the call before, then creates a new file
        /// named from the current time to ten-thousandths of a second, giving 18 digits. It opens
        /// the file, then creates the table, which needs the open connection.
        /// </summary>
        public void CreateNewDatabase()
        {
            fileTool.Pathjudgment("SQLite");
            if (conn != null)
            {
                Close();
            }

            string text = DateTime.Now.ToString("yyyyMMddHHmmssffff");
            sqlitefilepath = $"SQLite//{text}.sqlite";
            SQLiteConnection.CreateFile(sqlitefilepath);
            conn = CreateDatabaseConnection();
            Open();
            CreateTable();
        }

        private SQLiteConnection CreateDatabaseConnection()
        {
            return new SQLiteConnection("DataSource = " + sqlitefilepath);
        }

        private void Open()
        {
            // Skipping an already open connection keeps a repeated call from throwing.
            if (conn.State != ConnectionState.Open)
            {
                conn.Open();
            }
        }

        private void CreateTable()
        {
            using (cmd = conn.CreateCommand())
            {
                cmd.CommandText = DB_CREATE_TABLE;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Inserts one row by appending the literal values from Get_DataType_String to the insert
        /// prefix. conn is null until CreateNewDatabase has run.
        /// </summary>
        public void AddLcmData(T cData)
        {
            string commandText = DB_INSERT + Get_DataType_String(cData);
            using (cmd = conn.CreateCommand())
            {
                cmd.CommandText = commandText;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Copies the list into a DataTable through CDataConversionTool, then inserts each row
        /// inside one transaction with the parameterised text. Cells are read by property name, so
        /// that table's columns must carry those names.
        /// </summary>
        public void AddLcmData(List<T> cData)
        {
            DataTable dataTable = CDataConversionTool.GetDataTable(cData);
            // Turns off synchronous writes for this connection before the bulk insert. The setting
            // stays on the connection for every later command.
            using (cmd = new SQLiteCommand("pragma synchronous = 0", conn))
            {
                cmd.ExecuteNonQuery();
            }
            using (SQLiteTransaction transaction = conn.BeginTransaction())
            {
                try
                {
                    using (SQLiteCommand command = new SQLiteCommand(DB_INSERT_DataTable, conn))
                    {
                        foreach (DataRow row in dataTable.Rows)
                        {
                            for (int i = 0; i < DataTableColumns.Count; i++)
                            {
                                // Parameters are added afresh for each row and cleared after it,
                                // so the command keeps its text but never carries values over from
                                // the previous row.
                                command.Parameters.Add(new SQLiteParameter("@" + DataTableColumns[i], row[DataTableColumns[i]]));
                            }

                            command.ExecuteNonQuery();
                            command.Parameters.Clear();
                        }
                    }

                    transaction.Commit();
                }
                catch
                {
                    // A failure in any row undoes every row of the batch, and then the exception
                    // reaches the caller.
                    transaction.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// Deletes rows that match every non-default property of t that has a column, joined with
        /// AND; a failure reaches the caller. Strings that are null or empty, or whose text is "0",
        /// are skipped, as are unset DateTime values; a set DateTime is matched as
        /// "yyyy-MM-dd HH:mm:ss", the form the rows hold.
        /// </summary>
        public void ClearDatabase(T t)
        {
            string text = "";
            foreach (PropertyInfo runtimeProperty in t.GetType().GetRuntimeProperties())
            {
                if (!DataTableColumns.Contains(runtimeProperty.Name))
                {
                    continue;
                }

                if (runtimeProperty.PropertyType == typeof(string))
                {
                    if (!string.IsNullOrEmpty(runtimeProperty.GetValue(t)?.ToString()) && runtimeProperty.GetValue(t).ToString() != "0")
                    {
                        text += $"{runtimeProperty.Name}='{runtimeProperty.GetValue(t).ToString().Replace("'", "''")}' And ";
                    }
                }
                else if (runtimeProperty.PropertyType == typeof(DateTime))
                {
                    if ((DateTime)runtimeProperty.GetValue(t) != default(DateTime))
                    {
                        text += $"{runtimeProperty.Name}='{(DateTime)runtimeProperty.GetValue(t):yyyy-MM-dd HH:mm:ss}' And ";
                    }
                }
                else if (!string.IsNullOrEmpty(runtimeProperty.GetValue(t).ToString()) && runtimeProperty.GetValue(t).ToString() != "0")
                {
                    text += $"{runtimeProperty.Name}={runtimeProperty.GetValue(t)} And ";
                }
            }

            // When every property is unset, nothing is deleted; an empty filter does not empty the
            // table.
            if (!string.IsNullOrEmpty(text))
            {
                // Strips the final "And " (four characters), leaving a trailing space, then places
                // the filter in the DELETE template with the table name.
                text = text.Remove(text.Length - 4, 4);
                string commandText = string.Format(sqlcommand.DB_DELETE_WHERE.GetRemark(), MyObject.GetType().Name, text);
                using (cmd = conn.CreateCommand())
                {
                    cmd.CommandText = commandText;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns every row, or only the rows matching condition, which is placed as given into
        /// the WHERE template. Each row becomes a JSON object built from Table_Parameter_Dictionary
        /// and is deserialized into a new T, so properties of other types keep their defaults.
        /// </summary>
        public ObservableCollection<T> SelectLcmData(string condition = null)
        {
            ObservableCollection<T> observableCollection = new ObservableCollection<T>();
            try
            {
                string text = DB_SELECT;
                if (!string.IsNullOrEmpty(condition))
                {
                    text = string.Format(sqlcommand.DB_SELECT_WHERE.GetRemark(), db_TableName, condition);
                }
                using (cmd = conn.CreateCommand())
                {
                    cmd.CommandText = text;
                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        string jsonText = "{";
                        foreach (KeyValuePair<string, Type> table_Parameter in Table_Parameter_Dictionary)
                        {
                            if (table_Parameter.Value == typeof(string))
                            {
                                // JsonConvert.ToString quotes and escapes the text. A NULL column
                                // yields an empty string, since DBNull prints as empty.
                                jsonText += $"\"{table_Parameter.Key}\":{JsonConvert.ToString(reader[table_Parameter.Key].ToString())},";
                            }

                            if (table_Parameter.Value == typeof(int))
                            {
                                jsonText += $"\"{table_Parameter.Key}\":{Convert.ToInt32(reader[table_Parameter.Key])},";
                            }

                            if (table_Parameter.Value == typeof(double))
                            {
                                jsonText += $"\"{table_Parameter.Key}\":{Convert.ToDouble(reader[table_Parameter.Key])},";
                            }

                            if (table_Parameter.Value == typeof(float))
                            {
                                jsonText += $"\"{table_Parameter.Key}\":{Convert.ToSingle(reader[table_Parameter.Key])},";
                            }

                            if (table_Parameter.Value == typeof(DateTime))
                            {
                                // The date is written in single quotes, which Json.NET accepts, in
                                // the same form that the rows were stored in.
                                jsonText += $"\"{table_Parameter.Key}\":'{Convert.ToDateTime(reader[table_Parameter.Key]).ToString("yyyy-MM-dd HH:mm:ss")}',";
                            }
                        }

                        jsonText = jsonText.Remove(jsonText.Length - 1, 1);
                        jsonText += "}";
                        observableCollection.Add(JsonConvert.DeserializeObject<T>(jsonText));
                    }

                    reader.Close();
                }
            }
            catch (Exception)
            {
                // The message is written to the console and the exception is rethrown, so the
                // caller still sees the failure.
                Console.WriteLine("提示----读取数据失败！");
                throw;
            }

            return observableCollection;
        }

        /// <summary>
        /// Deletes all rows but keeps the table and the file.
        /// </summary>
        public void EmptyDataBase()
        {
            string commandText = "delete from " + MyObject.GetType().Name;
            using (cmd = conn.CreateCommand())
            {
                cmd.CommandText = commandText;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Builds "(v1,v2,...)" in property order, from the properties that have a column. A string
        /// "O'Neil" and an int 3 give "('O''Neil',3)", and a null string gives ''.
        /// </summary>
        private string Get_DataType_String(T t)
        {
            string text = "(";
            foreach (PropertyInfo runtimeProperty in t.GetType().GetRuntimeProperties())
            {
                if (!DataTableColumns.Contains(runtimeProperty.Name))
                {
                    continue;
                }

                if (runtimeProperty.PropertyType == typeof(string))
                {
                    text += $"'{runtimeProperty.GetValue(t)?.ToString().Replace("'", "''")}',";
                    continue;
                }

                if (runtimeProperty.PropertyType == typeof(DateTime))
                {
                    // Dates are stored as text without fractions of a second, in the form that
                    // ClearDatabase matches and SelectLcmData reads back.
                    text += $"'{((DateTime)runtimeProperty.GetValue(t)).ToString("yyyy-MM-dd HH:mm:ss")}',";
                    continue;
                }

                // Numbers go in unquoted, through ToString.
                text += runtimeProperty.GetValue(t)?.ToString() + ",";
            }

            // Replaces the trailing comma with the closing parenthesis.
            return text.Remove(text.Length - 1, 1) + ")";
        }

        /// <summary>
        /// Runs from the finalizer, and from CreateNewDatabase for the file before. Pooled
        /// connections keep the file open, so the pools are cleared and finalizers are run before
        /// the file is deleted.
        /// </summary>
        private void Close()
        {
            cmd?.Dispose();
            reader?.Dispose();
            conn?.Dispose();
            SQLiteConnection.ClearAllPools();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Dispose();
        }

        /// <summary>
        /// Deletion errors are swallowed, so a file that is still locked stays on disk without any
        /// report.
        /// </summary>
        private void Dispose()
        {
            try
            {
                fileTool.DeleteFile(sqlitefilepath);
            }
            catch (Exception)
            {
            }
        }
    }
}
