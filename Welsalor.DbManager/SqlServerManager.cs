/*
 * Maps attribute-tagged classes to SQL Server tables and runs plain SQL through ADO.NET, returning
 * scalars, lists, data sets, single entities and paged entity lists, and it also builds
 * CREATE/ALTER scripts from the same attributes. Each method that talks to the database opens its
 * own SqlConnection through CreateSqlConnection and applies the optional Timeout. Most methods
 * also record the SQL they run in LastSql. Reflection over DbProperty, DbPrimaryProperty and the
 * loaded-property attributes, found through SqlUtils, decides which columns are read, inserted,
 * updated or scripted. Many methods catch failures and pass them to DelegateException, which
 * raises OnSqlError and may rethrow depending on the ThrowExceptions app setting; otherwise those
 * methods return a fallback value or a failed ExecutionResult. The filter, sort and paging helpers
 * build the SQL that GetEntityListPaged runs, and the script helpers share one list of issued
 * foreign key names per instance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Configuration;
using System.Web.UI.WebControls;
using Welsalor.DbManager.Attributes;
using Welsalor.DbManager.DataSource;
using Welsalor.DbManager.Enums;
using Welsalor.DbManager.Extensions;
using Welsalor.DbManager.Props;
using System.Linq;
using Welsalor.DbManager.DataSource.SupportClasses;

namespace Welsalor.DbManager
{
    /// <summary>
    /// Holds no open connection between calls. The state shared across calls is the timeout, the
    /// last-call diagnostics and the list of foreign key names already issued.
    /// </summary>
    public class SqlServerManager
    {
        /// <summary>
        /// Kept for the instance's lifetime; CreateSqlConnection builds a fresh connection from it
        /// for each operation, so no connection is held between calls.
        /// </summary>
        private string _connectionString;
        /// <summary>
        /// Command timeout in seconds, applied to every SqlCommand this class creates. While it is
        /// null, commands keep the ADO.NET default of 30 seconds.
        /// </summary>
        public int? Timeout;

        /// <summary>
        /// Set in the catch blocks of the methods that report through DelegateException and never
        /// reset on success, so it can still hold an error from an earlier call.
        /// </summary>
        public Exception LastException { get; set; }
        /// <summary>
        /// Written at the start of most calls and again on failure, so after a successful call it
        /// holds the SQL that just ran. DelegateException passes it on to OnSqlError.
        /// </summary>
        public string LastSql { get; set; }
        /// <summary>
        /// Only assigned in catch blocks. The entity insert, update and delete methods set it to
        /// null because their parameters are SqlParameters, not DbParams.
        /// </summary>
        public List<DbParam> LastParams { get; set; }

        /// <summary>
        /// Raised by DelegateException for each reported failure, carrying the exception and the
        /// recorded SQL and parameters. Exceptions thrown by handlers are swallowed there.
        /// </summary>
        public event EventHandler<ExecutionError> OnSqlError;

        /// <summary>
        /// Only stores the string; nothing is opened or validated until the first database call.
        /// </summary>
        public SqlServerManager(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// The only place connections are created, so every query path goes through it. The
        /// connection comes back closed, and callers open it inside a using block.
        /// </summary>
        private SqlConnection CreateSqlConnection(string cs)
        {
            return new SqlConnection(cs);
        }

        #region BasicCalls

        #region ControlsPopulate
        /// <summary>
        /// Fills a web DropDownList from a query. Text and value come from the named columns
        /// through Convert.ToString, and an item is selected when its value equals selectedValue by
        /// ordinal comparison. On failure the list keeps the leading item and any rows read before
        /// the error, and a failed ExecutionResult is returned.
        /// </summary>
        public virtual ExecutionResult FillDropDownList(string sql, DropDownList ddl, string valueName, string textName, string selectedValue, string addedText = null, string addedValue = null, params DbParam[] parameters)
        {
            // Items are cleared first, so repeated calls replace the list rather than append to
            // it.
            ddl.Items.Clear();
            // The leading item is added only when addedText is non-null. It is selected when
            // selectedValue equals addedValue, including when both are null.
            if (addedText != null)
            {
                ddl.Items.Add(new ListItem()
                {
                    Text = addedText,
                    Value = addedValue,
                    Selected = selectedValue == addedValue
                });
            }
            
            try
            {
                LastSql = sql;

                using (SqlConnection cn = CreateSqlConnection(_connectionString))
                {
                    cn.Open();
                    using (SqlCommand cmd = new SqlCommand(sql, cn))
                    {
                        if (Timeout.HasValue)
                            cmd.CommandTimeout = Timeout.Value;

                        // Each DbParam becomes a SqlParameter named by its Key. ToList needs a
                        // non-null array, which the List overloads guarantee by passing an empty
                        // array for null.
                        parameters.ToList().ForEach(p => cmd.Parameters.Add(new SqlParameter(p.Key, p.Value)));
                        using (var r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                // Columns are read by name, so the query must return columns named
                                // textName and valueName; a missing name throws and the call
                                // fails. A NULL cell becomes an empty string through
                                // Convert.ToString.
                                var text = Convert.ToString(r[textName]);
                                var value = Convert.ToString(r[valueName]);
                                ddl.Items.Add(new ListItem()
                                {
                                    Text = text,
                                    Value = value,
                                    Selected = value == selectedValue
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failure state is recorded before DelegateException so the OnSqlError handler
                // sees this call's SQL and parameters. When ThrowExceptions is on, the exception
                // leaves here and the return below is not reached.
                LastException = ex;
                LastSql = sql;
                LastParams = parameters.ToList();
                DelegateException(ex);
                return new ExecutionResult() { Success = false, Exception = ex };
            }
            return new ExecutionResult() { Success = true };
        }
        #endregion

        #region GetResults
        /// <summary>
        /// List overload: a null list becomes an empty array, so the params overload can call
        /// ToList without a null check.
        /// </summary>
        public virtual int GetScalarInt(string sql, int errorValue, List<DbParam> parameters = null)
        {
            return GetScalarInt(sql, errorValue, parameters == null ? new DbParam[0] : parameters.ToArray());
        }

        /// <summary>
        /// Returns the query's first cell as an int. It returns errorValue when there is no row,
        /// when the cell cannot convert, or when GetScalar failed.
        /// </summary>
        public virtual int GetScalarInt(string sql, int errorValue, params DbParam[] parameters)
        {
            try
            {
                // GetScalar returns false on failure instead of throwing (unless ThrowExceptions
                // rethrows), which is why a bool result is read as failure below.
                object result = GetScalar(sql, parameters);

                // ExecuteScalar gives null only when the query returns no rows. A NULL cell comes
                // back as DBNull, which makes Convert.ToInt32 throw below, so it also ends in
                // errorValue.
                if (result == null)
                    return errorValue;

                // Because false is the failure marker, any bool result counts as an error,
                // including a real bit column value.
                if (result is bool)
                    return errorValue;

                // Accepts any numeric cell or numeric string. For example, a decimal 2.5 rounds to
                // 2 under banker's rounding, and a value outside the int range throws and yields
                // errorValue.
                return Convert.ToInt32(result);
            }
            catch (Exception)
            { 
            }

            // Reached when conversion throws or when GetScalar rethrows under ThrowExceptions, so
            // this method never lets those exceptions out.
            return errorValue;
        }

        /// <summary>
        /// List overload; null becomes an empty parameter array.
        /// </summary>
        public virtual List<int> GetListInt(string sql, List<DbParam> parameters = null)
        {
            return GetListInt(sql, parameters == null ? new DbParam[0] : parameters.ToArray());
        }

        /// <summary>
        /// Reads the first column of every row as an int. An empty result gives an empty list; any
        /// failure gives a new empty list, dropping the rows already read.
        /// </summary>
        public virtual List<int> GetListInt(string sql, params DbParam[] parameters)
        {
            try
            {
                List<int> items = new List<int>();
                LastSql = sql;

                using (SqlConnection cn = CreateSqlConnection(_connectionString))
                {
                    cn.Open();

                    using (SqlCommand cmd = new SqlCommand(sql, cn))
                    {
                        if (Timeout.HasValue)
                            cmd.CommandTimeout = Timeout.Value;

                        parameters.ToList().ForEach(p => cmd.Parameters.Add(new SqlParameter(p.Key, p.Value)));
                        // The reader is read to the end before the using blocks close the command
                        // and the connection.
                        SqlDataReader dr = cmd.ExecuteReader();
                        while (dr.Read())
                        {
                            // GetInt32 performs no conversion, so the column must be SQL int. A
                            // NULL cell throws, which sends the whole call to the catch and an
                            // empty list.
                            items.Add(dr.GetInt32(0));
                        }
                    }
                }
                return items;
            }
            catch (Exception ex)
            {
                LastException = ex;
                LastSql = sql;
                LastParams = parameters.ToList();
                DelegateException(ex);
                return new List<int>();
            }
        }

        /// <summary>
        /// List overload; null becomes an empty parameter array.
        /// </summary>
        public virtual string GetScalarString(string sql, string errorValue, List<DbParam> parameters = null)
        {
            return GetScalarString(sql, errorValue, parameters == null ? new DbParam[0] : parameters.ToArray());
        }

        /// <summary>
        /// Returns the first cell as text. Unlike the int and decimal versions, no row gives null
        /// rather than errorValue, and a NULL cell (DBNull) gives an empty string through ToString.
        /// </summary>
        public virtual string GetScalarString(string sql, string errorValue, params DbParam[] parameters)
        {
            try
            {
                object result = GetScalar(sql, parameters);

                if (result == null)
                    return null;

                // A bool is GetScalar's failure marker, so a real bit result also returns
                // errorValue.
                if (result is bool)
                    return errorValue;

                return result.ToString();
            }
            catch (Exception)
            {
            }

            // Only reached when GetScalar rethrows under ThrowExceptions or when ToString throws.
            return errorValue;
        }

        /// <summary>
        /// List overload; null becomes an empty parameter array.
        /// </summary>
        public virtual List<string> GetListString(string sql, List<DbParam> parameters = null)
        {
            return GetListString(sql, parameters == null ? new DbParam[0] : parameters.ToArray());
        }

        /// <summary>
        /// Same flow as GetListInt, but it reads through GetString. The first column must be a
        /// character type, and a NULL cell throws, which empties the result.
        /// </summary>
        public virtual List<string> GetListString(string sql, params DbParam[] parameters)
        {
            try
            {
                List<string> items = new List<string>();
                LastSql = sql;

                using (SqlConnection cn = CreateSqlConnection(_connectionString))
                {
                    cn.Open();

                    using (SqlCommand cmd = new SqlCommand(sql, cn))
                    {
                        if (Timeout.HasValue)
                            cmd.CommandTimeout = Timeout.Value;

                        parameters.ToList().ForEach(p => cmd.Parameters.Add(new SqlParameter(p.Key, p.Value)));
                        SqlDataReader dr = cmd.ExecuteReader();
                        while (dr.Read())
                        {
                            items.Add(dr.GetString(0));
                        }
                    }
                }
                return items;
            }
            catch (Exception ex)
            {
                LastException = ex;
                LastSql = sql;
                LastParams = parameters.ToList();
                DelegateException(ex);
                return new List<string>();
            }
        }
        /// <summary>
        /// List overload. errorValue is an int here and widens to decimal on return.
        /// </summary>
        public virtual decimal GetScalarDecimal(string sql, int errorValue, List<DbParam> parameters = null)
        {
            return GetScalarDecimal(sql, errorValue, parameters == null ? new DbParam[0] : parameters.ToArray());
        }

        /// <summary>
        /// Returns the first cell as a decimal. It returns errorValue on no row, on a DBNull cell
        /// (Convert.ToDecimal throws on it), on the bool failure marker, or on a conversion error.
        /// </summary>
        public virtual decimal GetScalarDecimal(string sql, int errorValue, params DbParam[] parameters)
        {
            try
            {
                object result = GetScalar(sql, parameters);

                if (result == null)
                    return errorValue;

                if (result is bool)
                    return errorValue;

                // Converts any numeric cell. For example, a float 1.5 becomes 1.5m, and a string
                // cell is parsed with the current culture.
                return Convert.ToDecimal(result);
            }
            catch (Exception)
            {
            }

            return errorValue;
        }

        /// <summary>
        /// List overload; null becomes an empty parameter array.
        /// </summary>
        public virtual List<decimal> GetListDecimal(string sql, List<DbParam> parameters = null)
        {
            return GetListDecimal(sql, parameters == null ? new DbParam[0] : parameters.ToArray());
        }

        /// <summary>
        /// Same flow as GetListInt, collecting the first column of each row as a decimal, or an
        /// empty list on failure.
        /// </summary>
        public virtual List<decimal> GetListDecimal(string sql, params DbParam[] parameters)
        {
            try
            {
                List<decimal> items = new List<decimal>();
                LastSql = sql;

                using (SqlConnection cn = CreateSqlConnection(_connectionString))
                {
                    cn.Open();

                    using (SqlCommand cmd = new SqlCommand(sql, cn))
                    {
                        if (Timeout.HasValue)
                            cmd.CommandTimeout = Timeout.Value;

                        parameters.ToList().ForEach(p => cmd.Parameters.Add(new SqlParameter(p.Key, p.Value)));
                        SqlDataReader dr = cmd.ExecuteReader();
                        while (dr.Read())
                        {
                            // GetDecimal performs no conversion, so the column must be
                            // decimal-typed, such as decimal, numeric or money; an int column or a
                            // NULL cell throws into the catch.
                            items.Add(dr.GetDecimal(0));
                        }
                    }
                }
                return items;
            }
            catch (Exception ex)
            {
                LastException = ex;
                LastSql = sql;
                LastParams = parameters.ToList();
                DelegateException(ex);
                return new List<decimal>();
            }
        }

        /// <summary>
        /// List overload; null becomes an empty parameter array.
        /// </summary>
        public virtual object GetScalar(string sql, List<DbParam> parameters = null)
        {
            return GetScalar(sql, parameters == null ? new DbParam[0] : parameters.ToArray());
        }

        /// <summary>
        /// Returns what ExecuteScalar gives: the first column of the first row, null for no rows,
        /// or DBNull for a NULL cell. On failure it returns a boxed false, which the typed
        /// GetScalar methods test for.
        /// </summary>
        public virtual object GetScalar(string sql, params DbParam[] parameters)
        {
            try
            {
                LastSql = sql;

                using (SqlConnection cn = CreateSqlConnection(_connectionString))
                {
                    cn.Open();
                    using (SqlCommand cmd = new SqlCommand(sql, cn))
                    {
                        if (Timeout.HasValue)
                            cmd.CommandTimeout = Timeout.Value;
                        parameters.ToList().ForEach(p => cmd.Parameters.Add(new SqlParameter(p.Key, p.Value)));

                        // Returning from inside the using blocks still disposes the command and
                        // the connection.
                        return cmd.ExecuteScalar();
                    }
                }
            }
            catch (Exception ex)
            {
                LastException = ex;
                LastSql = sql;
                LastParams = parameters.ToList();
                DelegateException(ex);
                return false;
            }
        }

        /// <summary>
        /// List overload; null becomes an empty parameter array.
        /// </summary>
        public virtual DataSet GetDataSet(string sql, List<DbParam> parameters = null)
        {
            return GetDataSet(sql, parameters == null ? new DbParam[0] : parameters.ToArray());
        }

        /// <summary>
        /// Fills a DataSet with every result set of the batch, and the adapter names the tables
        /// Table, Table1 and so on. Returns null on failure.
        /// </summary>
        public virtual DataSet GetDataSet(string sql, params DbParam[] parameters)
        {
            try
            {
                LastSql = sql;

                using (SqlConnection cn = CreateSqlConnection(_connectionString))
                {
                    cn.Open();
                    using (SqlCommand cmd = new SqlCommand(sql, cn))
                    {
                        if (Timeout.HasValue)
                            cmd.CommandTimeout = Timeout.Value;
                        parameters.ToList().ForEach(p => cmd.Parameters.Add(new SqlParameter(p.Key, p.Value)));

                        SqlDataAdapter adapter = new SqlDataAdapter();
                        adapter.SelectCommand = cmd;

                        DataSet result = new DataSet();
                        // The connection is already open, so Fill leaves it open and the using
                        // block closes it.
                        adapter.Fill(result);

                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                LastException = ex;
                LastSql = sql;
                LastParams = parameters.ToList();
                DelegateException(ex);
                return null;
            }            
        }
        #endregion

        #region ExecuteOperations
        /// <summary>
        /// List overload; null becomes an empty parameter array.
        /// </summary>
        public virtual ExecutionResult ExecuteSql(string sql, List<DbParam> parameters = null)
        {
            return ExecuteSql(sql, parameters == null ? new DbParam[0] : parameters.ToArray());
        }

        /// <summary>
        /// Runs a non-query and reports the count in RowsAffected. ExecuteNonQuery returns -1 for
        /// statements other than INSERT, UPDATE and DELETE, such as DDL.
        /// </summary>
        public virtual ExecutionResult ExecuteSql(string sql, params DbParam[] parameters)
        {
            // Declared outside the try so the success result after the try can read it.
            int rowsCount = 0;
            try
            {
                LastSql = sql;

                using (SqlConnection cn = CreateSqlConnection(_connectionString))
                {
                    cn.Open();
                    using (SqlCommand cmd = new SqlCommand(sql, cn))
                    {
                        if (Timeout.HasValue)
                            cmd.CommandTimeout = Timeout.Value;
                        parameters.ToList().ForEach(p => cmd.Parameters.Add(new SqlParameter(p.Key, p.Value)));
                        rowsCount = cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                LastException = ex;
                LastSql = sql;
                LastParams = parameters.ToList();
                DelegateException(ex);
                return new ExecutionResult() { Success = false, Exception = ex };
            }

            return new ExecutionResult() { Success = true, RowsAffected = rowsCount };
        }

        /// <summary>
        /// Seeds a table with entities that carry their own Id. Each entity is looked up by Id;
        /// missing ones are batched into one INSERT script with explicit keys, and present ones are
        /// re-saved through UpdateEntity when any mapped non-key value differs. Exceptions are not
        /// caught here, and an entity whose insert SQL cannot be built throws before any row is
        /// written.
        /// </summary>
        public virtual ExecutionResult SeedEntities<T>(params T[] entities) where T : BaseEntity
        {
            // An empty array returns success without touching the database.
            if (entities.Length == 0) return new ExecutionResult() {Success = true, ShortMessage = "Řetězec entit je prázdný!"};
            // Counter for parameter suffixes, so the third inserted entity's parameters end in
            // _ins2 and do not clash with another entity's in the shared batch.
            int ix = 0;
            string sql = "";
            List<T> entitiesToUpdate = new List<T>();
            List<SqlParameter> allParams = new List<SqlParameter>();
            foreach (var entity in entities)
            {
                // Runs one query per entity. GetEntity returns null when no row has this Id, and
                // also when its query fails (unless ThrowExceptions rethrows), so a failed lookup
                // leads to an insert attempt.
                var entityInTable = GetEntity<T>(entity.Id);
                if (entityInTable != null)
                {
                    // Only DbProperty columns that are not the key are compared. The first
                    // difference queues the entity once and stops the scan.
                    foreach (var prop in SqlUtils.GetProperties(typeof(T)))                    
                    {
                        if (prop.GetCustomAttributes(typeof(DbPropertyAttribute), false).FirstOrDefault() != null
                            && !prop.GetCustomAttributes(typeof(DbPrimaryPropertyAttribute), false).Any())
                        {
                            object entityInCodeValue = prop.GetValue(entity, null);
                            object entityValueInTable = prop.GetValue(entityInTable);

                            // object.Equals compares boxed values by value, so an int 5 on the
                            // entity and 5 loaded from the table count as equal.
                            if (!Equals(entityInCodeValue, entityValueInTable))
                            {
                                entitiesToUpdate.Add(entity);
                                break;
                            }
                        }
                    }
                }
                else
                {
                    List <SqlParameter> pList = new List<SqlParameter>();
                    PropertyInfo propInfo;
                    // insertPrimaryProperty true puts the Id column into the INSERT, so the new
                    // row keeps the entity's key.
                    ExecutionResult resultInsert = GetInsertSql(entity, out propInfo, out pList, "_ins" + ix, true);
                    allParams.AddRange(pList);

                    if (!resultInsert.Success)
                    {
                        // Throwing here discards the batch built so far; no rows have been
                        // inserted yet.
                        throw new Exception("Entitu se nepodařilo seedovat!" + entity.ToString());
                    }
                    // Each INSERT, with its trailing SELECT of SCOPE_IDENTITY, is separated from
                    // the next by a semicolon and a newline.
                    sql += resultInsert.Data + ";\n";
                    ix++;
                }
            }
            if (sql != "")
            {
                var tableName = SqlUtils.GetTablePropertyName(entities.First().GetType());
                // IDENTITY_INSERT must be ON for the table to accept explicit values in an
                // identity column, and it is switched OFF after the batch. The table name comes
                // from the first entity's runtime type, so all entities are expected to map to one
                // table.
                sql = string.Format("SET IDENTITY_INSERT [{0}] ON \n", tableName) + sql + string.Format("SET IDENTITY_INSERT [{0}] OFF", tableName);
                using (SqlConnection cn = CreateSqlConnection(_connectionString))
                {
                    cn.Open();
                    using (SqlCommand cmd = new SqlCommand(sql, cn))
                    {
                        if (Timeout.HasValue)
                            cmd.CommandTimeout = Timeout.Value;
                        allParams.ForEach(p => cmd.Parameters.Add(p));
                        // ExecuteScalar runs the whole batch; the identity values it could return
                        // are ignored.
                        cmd.ExecuteScalar();
                    }
                }
            }
            // Updates run after the inserts, each through UpdateEntity on its own connection, and
            // their results are not checked.
            foreach (T e in entitiesToUpdate)
            {
                UpdateEntity(e);
            }

            // Reports success even when an UpdateEntity call failed, because those results are
            // discarded.
            return new ExecutionResult() { Success = true };
        }

        /// <summary>
        /// Same as SeedEntities but leaves existing rows alone: only entities whose Id is not found
        /// are inserted, with explicit keys under IDENTITY_INSERT.
        /// </summary>
        public virtual ExecutionResult SeedEntitiesNoUpdate<T>(params T[] entities) where T : BaseEntity
        {
            // An empty array returns success without touching the database.
            if (entities.Length == 0) return new ExecutionResult() { Success = true, ShortMessage = "Řetězec entit je prázdný!" };
            int ix = 0;
            string sql = "";
            List<SqlParameter> allParams = new List<SqlParameter>();
            foreach (var entity in entities)
            {
                var entityInTable = GetEntity<T>(entity.Id);
                if (entityInTable == null)
                {
                    List<SqlParameter> pList = new List<SqlParameter>();
                    PropertyInfo propInfo;
                    ExecutionResult resultInsert = GetInsertSql(entity, out propInfo, out pList, "_ins" + ix, true);
                    allParams.AddRange(pList);

                    if (!resultInsert.Success)
                    {
                        throw new Exception("Entitu se nepodařilo seedovat!" + entity.ToString());
                    }
                    sql += resultInsert.Data + ";\n";
                    ix++;
                }
            }
            if (sql != "")
            {
                var tableName = SqlUtils.GetTablePropertyName(entities.First().GetType());
                // As in SeedEntities, IDENTITY_INSERT brackets the batch so the explicit key
                // values are accepted.
                sql = string.Format("SET IDENTITY_INSERT [{0}] ON \n", tableName) + sql + string.Format("SET IDENTITY_INSERT [{0}] OFF", tableName);
                using (SqlConnection cn = CreateSqlConnection(_connectionString))
                {
                    cn.Open();
                    using (SqlCommand cmd = new SqlCommand(sql, cn))
                    {
                        if (Timeout.HasValue)
                            cmd.CommandTimeout = Timeout.Value;
                        allParams.ForEach(p => cmd.Parameters.Add(p));
                        cmd.ExecuteScalar();
                    }
                }
            }

            return new ExecutionResult() { Success = true };
        }

        /// <summary>
        /// Inserts each entity unless a row already matches it on the columns named by
        /// identifierExpressions, then writes the new or existing key back into an int key
        /// property. Each entity runs in its own connection and batch with no surrounding
        /// transaction, so a failure on a later entity leaves earlier ones written. Errors come
        /// back only in the result; LastException, LastParams and OnSqlError are not touched here.
        /// </summary>
        public virtual ExecutionResult AddEntityIfNotExists<T>(T[] entities, params System.Linq.Expressions.Expression<Func<T, object>>[] identifierExpressions) where T : class
        {
            try
            {
                foreach (var item in entities)
                {
                    List<SqlParameter> pList;
                    PropertyInfo primaryPropertyInfo;

                    // Builds the insert SQL without the key column, using _ins parameter names.
                    // The where-clause parameters below use _pri, so one column can appear in both
                    // without a name clash.
                    var insertResult = GetInsertSql(item, out primaryPropertyInfo, out pList, "_ins", false);
                    if (!insertResult.Success) return insertResult;
                    // Starts with 1=1 so each identifier can be appended with AND. With no
                    // identifier expressions the condition matches any row, so the insert then
                    // runs only on an empty table.
                    string where = " WHERE 1=1";
                    foreach (var exp in identifierExpressions)
                    {
                        // Each expression must resolve to a property. Its column name comes from
                        // the key attribute first, then from DbProperty.
                        var prop = SqlUtils.GetPropertyFromExpression<T>(exp);
                        var attrPrim = prop.GetCustomAttributes(typeof(DbPrimaryPropertyAttribute), false).FirstOrDefault();
                        var attr = prop.GetCustomAttributes(typeof(DbPropertyAttribute), false).FirstOrDefault();
                        string columnName = "";

                        if (attrPrim != null)
                        {
                            var primAttribute = attrPrim as DbPrimaryPropertyAttribute;
                            columnName = primAttribute.ColumnName;
                        }
                        else if (attr != null)
                        {
                            var anAttribute = attr as DbPropertyAttribute;
                            columnName = anAttribute.ColumnName;
                        }
                        else
                        {
                            // An identifier without a mapping attribute stops the whole call;
                            // entities earlier in the array have already been processed.
                            return new ExecutionResult()
                            {
                                Success = false,
                                ShortMessage = "Property určená pro filtr nemá štítky DbPrimaryPropertyAttribute, ani DbPropertyAttribute"
                            };
                        }

                        var value = prop.GetValue(item, null);
                        // A null identifier becomes IS NULL, since = never matches NULL in SQL
                        // Server.
                        if (value != null)
                        {
                            where += " AND [" + columnName + "]=@" + columnName + "_pri";
                            // For example, an identifier column Code with value "A1" appends " AND
                            // [Code]=@Code_pri" and adds a parameter Code_pri set to "A1".
                            pList.Add(new SqlParameter(columnName + "_pri", value));
                        }
                        else
                        {
                            where += " AND [" + columnName + "] IS NULL ";
                        }
                    }

                    // Runs as one batch. If no row matches, the insert runs and its SELECT of
                    // SCOPE_IDENTITY gives the new key; otherwise the key of the first matching
                    // row is selected. Either way, ExecuteScalar reads that single value.
                    string sql = @"IF NOT EXISTS (SELECT TOP 1 * FROM [{0}] {1})
                                BEGIN
                                    {2}
                                END
                                ELSE
                                BEGIN
                                    SELECT TOP (1) {3} as [identity] FROM [{0}] {1};
                                END
                              ";
                    string tableName = SqlUtils.GetTablePropertyName<T>();
                    var primPropname = SqlUtils.GetPrimaryPropertyName<T>();
                    // Placeholder {0} is the table, {1} the where clause (used twice), {2} the
                    // insert SQL and {3} the key column name.
                    var finalSql = string.Format(sql, tableName, where, insertResult.Data, primPropname);

                    LastSql = finalSql;

                    using (SqlConnection cn = CreateSqlConnection(_connectionString))
                    {
                        cn.Open();

                        using (SqlCommand cmd = new SqlCommand(finalSql, cn))
                        {
                            if (Timeout.HasValue)
                                cmd.CommandTimeout = Timeout.Value;

                            pList.ForEach(p => cmd.Parameters.Add(p));

                            // For an existing row this is the key column's value; for a new row it
                            // is the SCOPE_IDENTITY value selected after the insert.
                            object id = cmd.ExecuteScalar();

                            // Only int keys are written back; keys of other types keep their
                            // current value.
                            if (primaryPropertyInfo != null && id != null && primaryPropertyInfo.PropertyType == typeof(int))
                            {
                                primaryPropertyInfo.SetValue(item, Convert.ToInt32(id));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return new ExecutionResult { Success = false, Exception = ex };
            }
            return new ExecutionResult() { Success = true };
        }

        /// <summary>
        /// Convenience overloads for one to fifteen entities. Each wraps its arguments in an array
        /// and calls the array version.
        /// </summary>
        public virtual ExecutionResult AddEntityIfNotExists<T>(T entity, params System.Linq.Expressions.Expression<Func<T, object>>[] identifierExpressions) where T : class
        {
            return AddEntityIfNotExists(new T[] { entity }, identifierExpressions);
        }

        public virtual ExecutionResult AddEntityIfNotExists<T>(T entity, T entity2, params System.Linq.Expressions.Expression<Func<T, object>>[] identifierExpressions) where T : class
        {
            return AddEntityIfNotExists(new T[] { entity, entity2 }, identifierExpressions);
        }

        public virtual ExecutionResult AddEntityIfNotExists<T>(T entity, T entity2, T entity3, params System.Linq.Expressions.Expression<Func<T, object>>[] identifierExpressions) where T : class
        {
            return AddEntityIfNotExists(new T[] { entity, entity2, entity3 }, identifierExpressions);
        }

        public virtual ExecutionResult AddEntityIfNotExists<T>(T entity, T entity2, T entity3, T entity4, params System.Linq.Expressions.Expression<Func<T, object>>[] identifierExpressions) where T : class
        {
            return AddEntityIfNotExists(new T[] { entity, entity2, entity3, entity4 }, identifierExpressions);
        }

        public virtual ExecutionResult AddEntityIfNotExists<T>(T entity, T entity2, T entity3, T entity4, T entity5, params System.Linq.Expressions.Expression<Func<T, object>>[] identifierExpressions) where T : class
        {
            return AddEntityIfNotExists(new T[] { entity, entity2, entity3, entity4, entity5 }, identifierExpressions);
        }

        public virtual ExecutionResult AddEntityIfNotExists<T>(T entity, T entity2, T entity3, T entity4, T entity5, T entity6, params System.Linq.Expressions.Expression<Func<T, object>>[] identifierExpressions) where T : class
        {
            return AddEntityIfNotExists(new T[] { entity, entity2, entity3, entity4, entity5, entity6, }, identifierExpressions);
        }

        public virtual ExecutionResult AddEntityIfNotExists<T>(T entity, T entity2, T entity3, T entity4, T entity5, T entity6, T entity7, params System.Linq.Expressions.Expression<Func<T, object>>[] identifierExpressions) where T : class
        {
            return AddEntityIfNotExists(new T[] { entity, entity2, entity3, entity4, entity5, entity6, entity7 }, identifierExpressions);
        }

        public virtual ExecutionResult AddEntityIfNotExists<T>(T entity, T entity2, T entity3, T entity4, T entity5, T entity6, T entity7, T entity8, params System.Linq.Expressions.Expression<Func<T, object>>[] identifierExpressions) where T : class
        {
            return AddEntityIfNotExists(new T[] { entity, entity2, entity3, entity4, entity5, entity6, entity7, entity8 }, identifierExpressions);
        }

        public virtual ExecutionResult AddEntityIfNotExists<T>(T entity, T entity2, T entity3, T entity4, T entity5, T entity6, T entity7, T entity8, T entity9, params System.Linq.Expressions.Expression<Func<T, object>>[] identifierExpressions) where T : class
        {
            return AddEntityIfNotExists(new T[] { entity, entity2, entity3, entity4, entity5, entity6, entity7, entity8, entity9 }, identifierExpressions);
        }

        public virtual ExecutionResult AddEntityIfNotExists<T>(T entity, T entity2, T entity3, T entity4, T entity5, T entity6, T entity7, T entity8, T entity9, T entity10, params System.Linq.Expressions.Expression<Func<T, object>>[] identifierExpressions) where T : class
        {
            return AddEntityIfNotExists(new T[] { entity, entity2, entity3, entity4, entity5, entity6, entity7, entity8, entity9, entity10 }, identifierExpressions);
        }
        
        public virtual ExecutionResult AddEntityIfNotExists<T>(T entity, T entity2, T entity3, T entity4, T entity5, T entity6, T entity7, T entity8, T entity9, T entity10, T entity11, params System.Linq.Expressions.Expression<Func<T, object>>[] identifierExpressions) where T : class
        {
            return AddEntityIfNotExists(new T[] { entity, entity2, entity3, entity4, entity5, entity6, entity7, entity8, entity9, entity10, entity11 }, identifierExpressions);
        }
        
        public virtual ExecutionResult AddEntityIfNotExists<T>(T entity, T entity2, T entity3, T entity4, T entity5, T entity6, T entity7, T entity8, T entity9, T entity10, T entity11, T entity12, params System.Linq.Expressions.Expression<Func<T, object>>[] identifierExpressions) where T : class
        {
            return AddEntityIfNotExists(new T[] { entity, entity2, entity3, entity4, entity5, entity6, entity7, entity8, entity9, entity10, entity11, entity12 }, identifierExpressions);
        }
        
        public virtual ExecutionResult AddEntityIfNotExists<T>(T entity, T entity2, T entity3, T entity4, T entity5, T entity6, T entity7, T entity8, T entity9, T entity10, T entity11, T entity12, T entity13, params System.Linq.Expressions.Expression<Func<T, object>>[] identifierExpressions) where T : class
        {
            return AddEntityIfNotExists(new T[] { entity, entity2, entity3, entity4, entity5, entity6, entity7, entity8, entity9, entity10, entity11, entity12, entity13 }, identifierExpressions);
        }

        public virtual ExecutionResult AddEntityIfNotExists<T>(T entity, T entity2, T entity3, T entity4, T entity5, T entity6, T entity7, T entity8, T entity9, T entity10, T entity11, T entity12, T entity13, T entity14, params System.Linq.Expressions.Expression<Func<T, object>>[] identifierExpressions) where T : class
        {
            return AddEntityIfNotExists(new T[] { entity, entity2, entity3, entity4, entity5, entity6, entity7, entity8, entity9, entity10, entity11, entity12, entity13, entity14 }, identifierExpressions);
        }
        
        public virtual ExecutionResult AddEntityIfNotExists<T>(T entity, T entity2, T entity3, T entity4, T entity5, T entity6, T entity7, T entity8, T entity9, T entity10, T entity11, T entity12, T entity13, T entity14, T entity15, params System.Linq.Expressions.Expression<Func<T, object>>[] identifierExpressions) where T : class
        {
            return AddEntityIfNotExists(new T[] { entity, entity2, entity3, entity4, entity5, entity6, entity7, entity8, entity9, entity10, entity11, entity12, entity13, entity14, entity15 }, identifierExpressions);
        }

        /// <summary>
        /// Inserts each entity, or updates the first row matching its identifier columns, and
        /// returns that row's key, in one batch per entity. Keys are written back into int key
        /// properties. As with AddEntityIfNotExists, no transaction spans entities, and failures
        /// only come back in the result.
        /// </summary>
        public virtual ExecutionResult AddOrUpdateEntity<T>(T[] entities, params System.Linq.Expressions.Expression<Func<T, object>>[] identifierExpressions) where T : class
        {
            try
            {
                foreach (var item in entities)
                {
                    List<SqlParameter> pList;
                    PropertyInfo primaryPropertyInfo;

                    var insertResult = GetInsertSql(item, out primaryPropertyInfo, out pList, "_ins", false);
                    if (!insertResult.Success) return insertResult;

                    List<SqlParameter> pUpdateList;
                    // useWhereQuery false drops the key condition from the UPDATE, so the row is
                    // chosen by the identifier WHERE placed after it in the batch. Its parameters
                    // use _upd so they do not clash with _ins and _pri.
                    var updateResult = GetUpdateSql(item, out pUpdateList, "_upd", false);
                    if (!updateResult.Success) return updateResult;

                    // With no identifiers, WHERE 1=1 matches any row, so the first row of a
                    // non-empty table is the one updated.
                    string where = " WHERE 1=1";
                    foreach (var exp in identifierExpressions)
                    {
                        var prop = SqlUtils.GetPropertyFromExpression<T>(exp);
                        var attrPrim = prop.GetCustomAttributes(typeof(DbPrimaryPropertyAttribute), false).FirstOrDefault();
                        var attr = prop.GetCustomAttributes(typeof(DbPropertyAttribute), false).FirstOrDefault();
                        string columnName = "";

                        if (attrPrim != null)
                        {
                            var primAttribute = attrPrim as DbPrimaryPropertyAttribute;
                            columnName = primAttribute.ColumnName;
                        }
                        else if (attr != null)
                        {
                            var anAttribute = attr as DbPropertyAttribute;
                            columnName = anAttribute.ColumnName;
                        }
                        else
                        {
                            return new ExecutionResult()
                            {
                                Success = false,
                                ShortMessage = "Property určená pro filtr nemá štítky DbPrimaryPropertyAttribute, ani DbPropertyAttribute"
                            };
                        }

                        var value = prop.GetValue(item, null);
                        // As in AddEntityIfNotExists, a null identifier becomes IS NULL, so rows
                        // with nulls can be matched and updated.
                        if (value != null)
                        {
                            where += " AND [" + columnName + "]=@" + columnName + "_pri";
                            pList.Add(new SqlParameter(columnName + "_pri", value));
                        }
                        else
                        {
                            where += " AND [" + columnName + "] IS NULL ";
                        }
                        
                    }

                    // Slots {3} and {4} join the "UPDATE TOP (1) ... SET" text with the identifier
                    // WHERE, so only one matching row changes, and the SELECT then returns that
                    // row's key for ExecuteScalar. The NOT EXISTS branch returns SCOPE_IDENTITY
                    // from the insert instead.
                    string sql = @"IF NOT EXISTS (SELECT * FROM [{0}] {1})
                                BEGIN
                                    {2}
                                END
                                ELSE
                                BEGIN
                                    {3} {4}; SELECT TOP (1) {5} as [identity] FROM [{0}] {1};
                                END";
                    string tableName = SqlUtils.GetTablePropertyName<T>();
                    var primPropname = SqlUtils.GetPrimaryPropertyName<T>();
                    // For example, with identifier Code the ELSE branch reads "UPDATE TOP (1)
                    // [Items] SET [Name]=@Name_upd WHERE 1=1 AND [Code]=@Code_pri; SELECT TOP (1)
                    // <key column> as [identity] FROM [Items] WHERE 1=1 AND [Code]=@Code_pri;".
                    var finalSql = string.Format(sql, tableName, where, insertResult.Data, updateResult.Data, where, primPropname);

                    LastSql = finalSql;

                    using (SqlConnection cn = CreateSqlConnection(_connectionString))
                    {
                        cn.Open();

                        using (SqlCommand cmd = new SqlCommand(finalSql, cn))
                        {
                            if (Timeout.HasValue)
                                cmd.CommandTimeout = Timeout.Value;

                            // Both lists go onto one command; the distinct suffixes keep every
                            // parameter name unique.
                            pList.ForEach(p => cmd.Parameters.Add(p));
                            pUpdateList.ForEach(p => cmd.Parameters.Add(p));

                            object id = cmd.ExecuteScalar();

                            if (primaryPropertyInfo != null && id != null && primaryPropertyInfo.PropertyType == typeof(int))
                            {
                                primaryPropertyInfo.SetValue(item, Convert.ToInt32(id));
                            }
                        }
                    }
                }               
            }
            catch(Exception ex)
            {
                return new ExecutionResult {Success = false, Exception = ex};
            }
            return new ExecutionResult() { Success = true };
        }

        public virtual ExecutionResult AddOrUpdateEntity<T>(T entity, params System.Linq.Expressions.Expression<Func<T, object>>[] identifierExpressions) where T : class
        {
            return AddOrUpdateEntity(new T[] { entity }, identifierExpressions);
        }

        public virtual ExecutionResult AddOrUpdateEntity<T>(T entity, T entity2, params System.Linq.Expressions.Expression<Func<T, object>>[] identifierExpressions) where T : class
        {
            return AddOrUpdateEntity(new T[] { entity, entity2 }, identifierExpressions);
        }

        public virtual ExecutionResult AddOrUpdateEntity<T>(T entity, T entity2, T entity3, params System.Linq.Expressions.Expression<Func<T, object>>[] identifierExpressions) where T : class
        {
            return AddOrUpdateEntity(new T[] { entity, entity2, entity3 }, identifierExpressions);
        }

        public virtual ExecutionResult AddOrUpdateEntity<T>(T entity, T entity2, T entity3, T entity4, params System.Linq.Expressions.Expression<Func<T, object>>[] identifierExpressions) where T : class
        {
            return AddOrUpdateEntity(new T[] { entity, entity2, entity3, entity4 }, identifierExpressions);
        }

        public virtual ExecutionResult AddOrUpdateEntity<T>(T entity, T entity2, T entity3, T entity4, T entity5, params System.Linq.Expressions.Expression<Func<T, object>>[] identifierExpressions) where T : class
        {
            return AddOrUpdateEntity(new T[] { entity, entity2, entity3, entity4, entity5 }, identifierExpressions);
        }

        public virtual ExecutionResult AddOrUpdateEntity<T>(T entity, T entity2, T entity3, T entity4, T entity5, T entity6, params System.Linq.Expressions.Expression<Func<T, object>>[] identifierExpressions) where T : class
        {
            return AddOrUpdateEntity(new T[] { entity, entity2, entity3, entity4, entity5, entity6, }, identifierExpressions);
        }

        public virtual ExecutionResult AddOrUpdateEntity<T>(T entity, T entity2, T entity3, T entity4, T entity5, T entity6, T entity7, params System.Linq.Expressions.Expression<Func<T, object>>[] identifierExpressions) where T : class
        {
            return AddOrUpdateEntity(new T[] { entity, entity2, entity3, entity4, entity5, entity6, entity7 }, identifierExpressions);
        }

        public virtual ExecutionResult AddOrUpdateEntity<T>(T entity, T entity2, T entity3, T entity4, T entity5, T entity6, T entity7, T entity8, params System.Linq.Expressions.Expression<Func<T, object>>[] identifierExpressions) where T : class
        {
            return AddOrUpdateEntity(new T[] { entity, entity2, entity3, entity4, entity5, entity6, entity7, entity8 }, identifierExpressions);
        }

        public virtual ExecutionResult AddOrUpdateEntity<T>(T entity, T entity2, T entity3, T entity4, T entity5, T entity6, T entity7, T entity8, T entity9, params System.Linq.Expressions.Expression<Func<T, object>>[] identifierExpressions) where T : class
        {
            return AddOrUpdateEntity(new T[] { entity, entity2, entity3, entity4, entity5, entity6, entity7, entity8, entity9 }, identifierExpressions);
        }

        public virtual ExecutionResult AddOrUpdateEntity<T>(T entity, T entity2, T entity3, T entity4, T entity5, T entity6, T entity7, T entity8, T entity9, T entity10, params System.Linq.Expressions.Expression<Func<T, object>>[] identifierExpressions) where T : class
        {
            return AddOrUpdateEntity(new T[] { entity, entity2, entity3, entity4, entity5, entity6, entity7, entity8, entity9, entity10 }, identifierExpressions);
        }

        public virtual ExecutionResult AddOrUpdateEntity<T>(T entity, T entity2, T entity3, T entity4, T entity5, T entity6, T entity7, T entity8, T entity9, T entity10, T entity11, params System.Linq.Expressions.Expression<Func<T, object>>[] identifierExpressions) where T : class
        {
            return AddOrUpdateEntity(new T[] { entity, entity2, entity3, entity4, entity5, entity6, entity7, entity8, entity9, entity10, entity11 }, identifierExpressions);
        }

        public virtual ExecutionResult AddOrUpdateEntity<T>(T entity, T entity2, T entity3, T entity4, T entity5, T entity6, T entity7, T entity8, T entity9, T entity10, T entity11, T entity12, params System.Linq.Expressions.Expression<Func<T, object>>[] identifierExpressions) where T : class
        {
            return AddOrUpdateEntity(new T[] { entity, entity2, entity3, entity4, entity5, entity6, entity7, entity8, entity9, entity10, entity11, entity12 }, identifierExpressions);
        }

        public virtual ExecutionResult AddOrUpdateEntity<T>(T entity, T entity2, T entity3, T entity4, T entity5, T entity6, T entity7, T entity8, T entity9, T entity10, T entity11, T entity12, T entity13, params System.Linq.Expressions.Expression<Func<T, object>>[] identifierExpressions) where T : class
        {
            return AddOrUpdateEntity(new T[] { entity, entity2, entity3, entity4, entity5, entity6, entity7, entity8, entity9, entity10, entity11, entity12, entity13 }, identifierExpressions);
        }

        public virtual ExecutionResult AddOrUpdateEntity<T>(T entity, T entity2, T entity3, T entity4, T entity5, T entity6, T entity7, T entity8, T entity9, T entity10, T entity11, T entity12, T entity13, T entity14, params System.Linq.Expressions.Expression<Func<T, object>>[] identifierExpressions) where T : class
        {
            return AddOrUpdateEntity(new T[] { entity, entity2, entity3, entity4, entity5, entity6, entity7, entity8, entity9, entity10, entity11, entity12, entity13, entity14 }, identifierExpressions);
        }

        public virtual ExecutionResult AddOrUpdateEntity<T>(T entity, T entity2, T entity3, T entity4, T entity5, T entity6, T entity7, T entity8, T entity9, T entity10, T entity11, T entity12, T entity13, T entity14, T entity15, params System.Linq.Expressions.Expression<Func<T, object>>[] identifierExpressions) where T : class
        {
            return AddOrUpdateEntity(new T[] { entity, entity2, entity3, entity4, entity5, entity6, entity7, entity8, entity9, entity10, entity11, entity12, entity13, entity14, entity15 }, identifierExpressions);
        }

        #endregion

        #region EntityManagers

        public virtual T GetEntity<T>(int id) where T : class
        {
            var primaryProp = SqlUtils.GetProperties(typeof(T)).Where(p => p.GetCustomAttributes(typeof(DbPrimaryPropertyAttribute), false).FirstOrDefault() != null).FirstOrDefault().GetCustomAttributes(typeof(DbPrimaryPropertyAttribute), false).FirstOrDefault();
            var tableName = typeof (T).GetCustomAttributes(typeof (DbTableNameAttribute), true).FirstOrDefault() as DbTableNameAttribute;
            var primaryKey = ((DbPrimaryPropertyAttribute)primaryProp).ColumnName;
            string append = "";
            string mainTableName = "";
            if (tableName != null)
            {
                // GetSelectAppend adds the extra select items for foreign-key-loaded and
                // SQL-loaded properties; each item starts with a comma so it follows the property
                // list.
                append = GetSelectAppend(typeof(T), tableName.TableName);
                mainTableName = tableName.TableName;
            }
            return
                GetEntity<T>("SELECT TOP 1 " + SqlUtils.GetPropertiesToSelect(typeof (T)) + " "
                    + append + " FROM [" + mainTableName
                    + "] WHERE [" + primaryKey + "] = @Id ",
                            new DbParam("Id", id));

        }

        /// <summary>
        /// List overload; null becomes an empty parameter array.
        /// </summary>
        public virtual T GetEntity<T>(string sql, List<DbParam> parameters = null) where T : class
        {
            return GetEntity<T>(sql, parameters == null ? new DbParam[0] : parameters.ToArray());
        }

        /// <summary>
        /// Runs the query and maps only the first row onto a new T created through its
        /// parameterless constructor. No rows, or a failure, gives default(T), which is null since
        /// T is a class.
        /// </summary>
        public virtual T GetEntity<T>(string sql, params DbParam[] parameters) where T : class
        {
            try
            {
                T entity = (T)Activator.CreateInstance(typeof(T));
                LastSql = sql;

                using (SqlConnection cn = CreateSqlConnection(_connectionString))
                {
                    cn.Open();
                    using (SqlCommand cmd = new SqlCommand(sql, cn))
                    {
                        if (Timeout.HasValue)
                            cmd.CommandTimeout = Timeout.Value;
                        parameters.ToList().ForEach(p => cmd.Parameters.Add(new SqlParameter(p.Key, p.Value)));
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            // HasRows is checked before Read, so an empty result returns null
                            // instead of an entity with all default values.
                            if (!reader.HasRows)
                                return default(T);

                            // Only the first row is read; any further rows are ignored.
                            reader.Read();
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                FillProperties(entity, reader);
                            }
                        }
                    }
                }

                return entity;
            }
            catch (Exception ex)
            {
                LastException = ex;
                LastSql = sql;
                LastParams = parameters.ToList();
                DelegateException(ex);
                return default(T);
            }
        }

        /// <summary>
        /// Builds an INSERT for the entity's table from its mapped properties and returns it in
        /// Data, along with the SqlParameters and the key property for the caller to run the
        /// statement and write the key back. Values are taken from the entity at this moment.
        /// Parameter names are the column name plus paramAppend, which lets callers combine several
        /// statements in one batch.
        /// </summary>
        private ExecutionResult GetInsertSql<T>(T entity, out PropertyInfo primaryPropertyInfo, out List<SqlParameter> parameters, string paramAppend = "", bool insertPrimaryProperty = false)
        {
            parameters = new List<SqlParameter>();
            // Stays null if T has no key property; callers then skip the identity write-back.
            primaryPropertyInfo = null;

            var attrTableName = typeof(T).GetCustomAttributes(typeof(DbTableNameAttribute), true).FirstOrDefault() as DbTableNameAttribute;
            // Without a table attribute there is no target table, so a failed result is returned
            // with an empty parameter list and a null key property.
            if (attrTableName == null)
                return new ExecutionResult()
                {
                    Success = false,
                    ShortMessage = "Entita neobsahuje DbTableNameAttribute, tedy nelze namapovat na konkrétní tabulku."
                };

            var properties = SqlUtils.GetProperties(typeof(T));
            // A property typed SqlServerManager on the entity receives this manager, so the entity
            // can run queries later; FillProperties does the same on load.
            var connProp = properties.FirstOrDefault(p => p.PropertyType == typeof(SqlServerManager));
            if (connProp != null) connProp.SetValue(entity, this);

            StringBuilder columnNames = new StringBuilder();
            StringBuilder paramNames = new StringBuilder();
            string cDel = "";

            foreach (var prop in properties)
            {
                var attr = prop.GetCustomAttributes(typeof(DbPropertyAttribute), false).FirstOrDefault();
                // Handles non-key DbProperty columns. A property that also carries
                // DbPrimaryPropertyAttribute is handled only by the key branch below.
                if (attr != null && !prop.GetCustomAttributes(typeof(DbPrimaryPropertyAttribute), false).Any())
                {
                    var anAttribute = attr as DbPropertyAttribute;

                    object value = prop.GetValue(entity, null);
                    string columnName = anAttribute.ColumnName;

                    // A null value on a column configured as not nullable leaves that column out
                    // of the INSERT, so the column's DEFAULT, if any, is used instead of an
                    // explicit NULL.
                    if (value == null)
                    {
                        DbColumnConfigurationAttribute configAttr = SqlUtils.GetAttribute<DbColumnConfigurationAttribute>(prop);
                        if(configAttr != null && !configAttr.Nullable)  // Pokud sloupec nemůže být null, neškrtne se
                            continue;
                    }

                    // cDel is empty only for the first column, giving for example "[Name], [Age]"
                    // and "@Name_ins0, @Age_ins0".
                    columnNames.Append(cDel + "[" + columnName + "]");
                    paramNames.Append(cDel + "@" + columnName + paramAppend);
                    cDel = ", ";

                    // A remaining null is sent as DBNull, because ADO.NET treats a null parameter
                    // Value as a parameter that was not supplied.
                    if (value == null)
                        value = DBNull.Value;
                    parameters.Add(new SqlParameter(columnName + paramAppend, value));
                }
                if (prop.GetCustomAttributes(typeof(DbPrimaryPropertyAttribute), false).Any())
                {
                    primaryPropertyInfo = prop;

                    // The key is inserted for string keys, which cannot be identity columns, and
                    // whenever insertPrimaryProperty is true (the seeding path that runs under
                    // IDENTITY_INSERT). Otherwise int keys are left to the identity column.
                    if (primaryPropertyInfo.PropertyType == typeof(string) | insertPrimaryProperty)
                    {
                        object value = prop.GetValue(entity, null);

                        if (value == null)
                        {
                            DbColumnConfigurationAttribute configAttr = SqlUtils.GetAttribute<DbColumnConfigurationAttribute>(prop);
                            if (configAttr != null && !configAttr.Nullable)  // Pokud sloupec nemůže být null, neškrtne se
                                continue;
                        }

                        if (value == null)
                            value = DBNull.Value;

                        var attrPrim = prop.GetCustomAttributes(typeof(DbPrimaryPropertyAttribute), false).First();
                        var primAttribute = attrPrim as DbPrimaryPropertyAttribute;
                        var columnName = primAttribute.ColumnName;

                        columnNames.Append(cDel + "[" + columnName + "]");
                        paramNames.Append(cDel + "@" + columnName + paramAppend);
                        cDel = ", ";

                        parameters.Add(new SqlParameter(columnName + paramAppend, value));
                    }
                }
            }

            // For example, table Users with Name and Age and paramAppend "_ins0" gives "INSERT
            // INTO [Users] ([Name], [Age]) VALUES (@Name_ins0, @Age_ins0)  ; Select
            // Scope_identity() as [identity]". The trailing SELECT makes ExecuteScalar return the
            // new identity value, or NULL when no identity was generated.
            return new ExecutionResult()
            {
                Success = true,
                Data = "INSERT INTO [" + attrTableName.TableName + "] (" + columnNames + ") VALUES (" + paramNames + ") "
                + " ; Select Scope_identity() as [identity]  "
            };
        }

        /// <summary>
        /// Inserts one entity with parameters named after the columns and no key column, then
        /// writes the new identity into an int key property. On a database error it returns a
        /// failed result after DelegateException; when T has no table attribute it returns
        /// GetInsertSql's own failure.
        /// </summary>
        public virtual ExecutionResult InsertEntity<T>(T entity)
        {
            string sql = "";
            try
            {
                PropertyInfo primaryPropertyInfo;
                List<SqlParameter> parameters;
                // The default paramAppend "" gives parameters such as @Name, and
                // insertPrimaryProperty false leaves identity keys to the database.
                var result = GetInsertSql(entity, out primaryPropertyInfo, out parameters);

                if (!result.Success) return result;
                sql = result.Data.ToString();

                LastSql = sql;

                using (SqlConnection cn = CreateSqlConnection(_connectionString))
                {
                    cn.Open();

                    using (SqlCommand cmd = new SqlCommand(result.Data.ToString(), cn))
                    {
                        if (Timeout.HasValue)
                            cmd.CommandTimeout = Timeout.Value;

                        parameters.ForEach(p => cmd.Parameters.Add(p));

                        object id = cmd.ExecuteScalar();

                        // SCOPE_IDENTITY comes back as a numeric boxed as decimal, so
                        // Convert.ToInt32 narrows it; for example, 42m becomes 42. String keys
                        // were already sent in the INSERT and are left as they are.
                        if (primaryPropertyInfo != null && id != null && primaryPropertyInfo.PropertyType == typeof(int))
                        {
                            primaryPropertyInfo.SetValue(entity, Convert.ToInt32(id));
                        }
                    }
                }

                
            }
            catch (Exception ex)
            {
                LastException = ex;
                LastSql = sql;
                // The parameters here are SqlParameters rather than DbParams, so none are
                // recorded.
                LastParams = null;
                DelegateException(ex);
                return new ExecutionResult() { Success = false, Exception = ex };
            }

            return new ExecutionResult() { Success = true };
        }

        /// <summary>
        /// Builds an UPDATE TOP (1) for the entity's table that sets every non-key DbProperty
        /// column from the entity. With useWhereQuery the row is picked by the first key property;
        /// with it false, no WHERE is produced and the caller appends its own.
        /// </summary>
        private ExecutionResult GetUpdateSql<T>(T entity, out List<SqlParameter> parameters, string paramAppend = "", bool useWhereQuery = true)
        {
            parameters = new List<SqlParameter>();
            var attrTableName = typeof(T).GetCustomAttributes(typeof(DbTableNameAttribute), true).FirstOrDefault() as DbTableNameAttribute;
            if (attrTableName == null)
                return new ExecutionResult()
                {
                    Success = false,
                    ShortMessage = "Entita neobsahuje DbTableNameAttribute, tedy nelze namapovat na konkrétní tabulku."
                };

            var properties = SqlUtils.GetProperties(typeof(T));

            StringBuilder queryNames = new StringBuilder();
            
            string cDel = "";
            string where = "";
            foreach (var prop in properties)
            {
                // Count() == 1 selects properties carrying the attribute once. Key properties are
                // excluded, so the key column is never in the SET list and updates do not change
                // keys.
                if (prop.GetCustomAttributes(typeof(DbPropertyAttribute), false).Count() == 1 && !prop.GetCustomAttributes(typeof(DbPrimaryPropertyAttribute), false).Any())
                {
                    var attr = prop.GetCustomAttributes(typeof (DbPropertyAttribute), false).FirstOrDefault() as DbPropertyAttribute;
                    string columnName = attr.ColumnName;

                    object value = prop.GetValue(entity, null);


                    // As in GetInsertSql, a null on a non-nullable column is left out of the SET
                    // list, keeping the stored value.
                    if (value == null)
                    {
                        DbColumnConfigurationAttribute configAttr = SqlUtils.GetAttribute<DbColumnConfigurationAttribute>(prop);
                        if (configAttr != null && !configAttr.Nullable)  // Pokud sloupec nemůže být null, neškrtne se
                            continue;
                    }

                    queryNames.Append(cDel + "[" + columnName + "]=@" + columnName + paramAppend);
                    cDel = ", ";

                    if (value == null)
                        value = DBNull.Value;
                    parameters.Add(new SqlParameter(columnName + paramAppend, value));
                }
                // where == "" keeps only the first key property, so a type with several key
                // attributes is matched on one column.
                if (useWhereQuery && where == "" && prop.GetCustomAttributes(typeof (DbPrimaryPropertyAttribute), false).Count() == 1)
                {                  
                    var attrPrim = prop.GetCustomAttributes(typeof(DbPrimaryPropertyAttribute), false).FirstOrDefault();
                    var primAttribute = attrPrim as DbPrimaryPropertyAttribute;
                    var columnName = primAttribute.ColumnName;

                    object value = prop.GetValue(entity, null);
                    where = " WHERE [" + columnName + "]=@" + columnName + paramAppend;

                    if (value == null)
                        value = DBNull.Value;
                    parameters.Add(new SqlParameter(columnName + paramAppend, value));
                }
            }

            // For example, with paramAppend "" this gives "UPDATE TOP (1) [Users] SET
            // [Name]=@Name, [Age]=@Age WHERE [Id]=@Id". TOP (1) limits the change to one row even
            // if the WHERE matches more.
            return new ExecutionResult()
            {
                Success = true,
                Data = "UPDATE TOP (1) [" + attrTableName.TableName + "] SET " + queryNames + where
            };
        }

        /// <summary>
        /// Saves all mapped non-key columns of the entity to the row with its key, using
        /// GetUpdateSql with plain column names as parameter names. The affected-row count is not
        /// checked, so a key with no matching row still reports success.
        /// </summary>
        public virtual ExecutionResult UpdateEntity<T>(T entity)
        {
            string sql = "";
            try
            {                
                List<SqlParameter> parameters;
                var result = GetUpdateSql(entity, out parameters);

                if (!result.Success) return result;
                sql = result.Data.ToString();

                LastSql = sql;

                using (SqlConnection cn = CreateSqlConnection(_connectionString))
                {
                    cn.Open();

                    using (SqlCommand cmd = new SqlCommand(result.Data.ToString(), cn))
                    {
                        if (Timeout.HasValue)
                            cmd.CommandTimeout = Timeout.Value;

                        parameters.ForEach(p => cmd.Parameters.Add(p));

                        cmd.ExecuteNonQuery();                       
                    }
                }
            }
            catch (Exception ex)
            {
                LastException = ex;
                LastSql = sql;
                LastParams = null;
                DelegateException(ex);
                return new ExecutionResult() { Success = false, Exception = ex };
            }

            return new ExecutionResult() { Success = true };
        }

        /// <summary>
        /// Deletes the row matching the entity's first key property and then sets the key to -1.
        /// Returns a failed result when T has no table attribute, or after DelegateException on a
        /// database error.
        /// </summary>
        public virtual ExecutionResult DeleteEntity<T>(T entity)
        {
            string sql = "";
            try
            {
                var attrTableName = typeof(T).GetCustomAttributes(typeof(DbTableNameAttribute), true).FirstOrDefault() as DbTableNameAttribute;
                if (attrTableName == null)
                    return new ExecutionResult()
                    {
                        Success = false,
                        ShortMessage = "Entita neobsahuje DbTableNameAttribute, tedy nelze namapovat na konkrétní tabulku."
                    };

                var properties = SqlUtils.GetProperties(typeof(T));

                StringBuilder queryNames = new StringBuilder();

                string wheres = "";
                List<SqlParameter> parameters = new List<SqlParameter>();
                PropertyInfo primInfo = null;
                foreach (var prop in properties)
                {
                    // The loop stops at the first key property. The parameter is named after the
                    // bare column, for example "Id=@Id".
                    if (wheres == "" && prop.GetCustomAttributes(typeof(DbPrimaryPropertyAttribute), false).Count() == 1)
                    {
                        var attrPrim = prop.GetCustomAttributes(typeof(DbPrimaryPropertyAttribute), false).FirstOrDefault();
                        var primAttribute = attrPrim as DbPrimaryPropertyAttribute;
                        var columnName = primAttribute.ColumnName;

                        object value = prop.GetValue(entity, null);
                        wheres = columnName + "=@" + columnName;

                        parameters.Add(new SqlParameter(columnName, value));
                        primInfo = prop;
                        break;
                    }
                }

                // For example, "DELETE FROM [Users] WHERE Id=@Id"; here the column name is not
                // bracketed, unlike the other generated statements.
                sql = "DELETE FROM [" + attrTableName.TableName + "] WHERE " + wheres;

                LastSql = sql;

                using (SqlConnection cn = CreateSqlConnection(_connectionString))
                {
                    cn.Open();

                    using (SqlCommand cmd = new SqlCommand(sql, cn))
                    {
                        if (Timeout.HasValue)
                            cmd.CommandTimeout = Timeout.Value;

                        parameters.ForEach(p => cmd.Parameters.Add(p));

                        cmd.ExecuteNonQuery();
                    }
                }

                // After the delete, the key is set to -1, in the key's own type, to mark the entity
                // as gone.
                primInfo.SetValue(entity, Convert.ChangeType(-1, primInfo.PropertyType));
            }
            catch (Exception ex)
            {
                LastException = ex;
                LastSql = sql;
                LastParams = null;
                DelegateException(ex);
                return new ExecutionResult() { Success = false, Exception = ex };
            }

            return new ExecutionResult() { Success = true };
        }
        #endregion

        #region PagingStore

        /// <summary>
        /// Builds a filtered, sorted, paged query for T from a grid request and runs it through the
        /// SQL paging overload. Filter members are checked against T's mapped column names first,
        /// so an unknown or null member throws ArgumentException before any SQL is built or run.
        /// That exception is not caught here.
        /// </summary>
        public virtual PagedList<T> GetEntityListPaged<T>(DataSourceRequest request) where T : class
        {
            List<DbParam> sqlParams = new List<DbParam>();
            string tableName = SqlUtils.GetTablePropertyName<T>();

            string sql = "";
            StringBuilder sb = new StringBuilder();

            EnsureFilterColumns<T>(request.Filters);

            var tableNameAttr = typeof(T).GetCustomAttributes(typeof(DbTableNameAttribute), true).FirstOrDefault() as DbTableNameAttribute;
            string append = "";
            if (tableNameAttr != null)
            {
                append = GetSelectAppend(typeof(T), tableNameAttr.TableName);
            }

            // The SELECT list comes from SqlUtils plus the loaded-property fragments, followed by
            // FROM the mapped table.
            sb.Append("SELECT " + SqlUtils.GetPropertiesToSelect(typeof(T)) + " "
                    + append 
                    + " FROM [" + tableName + "] ");
            string filterDel = "";
            // WHERE is written only when there are filters. Each top-level filter is wrapped in
            // parentheses and joined with AND, for example " (A)  AND (B)".
            if (request.Filters.Count != 0)
                sb.Append(" WHERE ");
            foreach (FilterDescriptorBase filter in request.Filters)
            {
                if (filter is CompositeFilterDescriptor)
                {
                    sb.Append(" " + filterDel + "(" + GetFilterSqlCompositeFilterDescriptor((CompositeFilterDescriptor)filter, sqlParams) + ")");
                }
                else if (filter is FilterDescriptor)
                {
                    sb.Append(" " + filterDel + "(" + GetFilterSqlFilterDescriptor((FilterDescriptor)filter, sqlParams) + ")");
                }
                else
                {
                    // Filter types other than the two descriptor kinds are rejected.
                    throw new NotImplementedException();
                }
                filterDel = " AND ";
            }

            // An ORDER BY is always added, from the request's sorts or else the key, which the
            // OFFSET paging and GetPageSql both require.
            sb.Append(GetOrderString<T>(request));

            sql = sb.ToString();

            // The page number is passed as given; the overload treats it as 1-based.
            return GetEntityListPaged<T>(sql, request.Page, request.PageSize, sqlParams.ToArray());
        }

        /// <summary>
        /// List overload; null becomes an empty parameter array.
        /// </summary>
        public virtual PagedList<T> GetEntityListPaged<T>(string sql, int currentPage, int itemsPerPage, List<DbParam> parameters = null) where T : class
        {
            return GetEntityListPaged<T>(sql, currentPage, itemsPerPage, parameters == null ? new DbParam[0] : parameters.ToArray());
        }

        /// <summary>
        /// Appends paging and a count query to sql, then reads both results: entities from the
        /// first and TotalItems from the second. currentPage is 1-based; for example, page 3 with
        /// 20 per page skips 40 rows. The SQL must end in an ORDER BY clause. On failure it returns
        /// what was read, with the total set to that count.
        /// </summary>
        public virtual PagedList<T> GetEntityListPaged<T>(string sql, int currentPage, int itemsPerPage, params DbParam[] parameters) where T : class
        {
            List<T> items = new List<T>();
            try
            {
                // GetPageSql takes a 0-based page, so currentPage 1 gives OFFSET 0.
                sql += GetPageSql(sql, currentPage - 1, itemsPerPage);
                int totalItems = 0;

                LastSql = sql;

                using (SqlConnection cn = CreateSqlConnection(_connectionString))
                {
                    cn.Open();

                    using (SqlCommand cmd = new SqlCommand(sql, cn))
                    {
                        if (Timeout.HasValue)
                            cmd.CommandTimeout = Timeout.Value;
                        parameters.ToList().ForEach(p => cmd.Parameters.Add(new SqlParameter(p.Key, p.Value)));
                        using (SqlDataReader dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                T entity = (T)Activator.CreateInstance(typeof(T));
                                FillProperties(entity, dr);
                                items.Add(entity);
                            }

                            // NextResult moves to the COUNT(*) result; if that result is missing,
                            // the total stays 0.
                            if (dr.NextResult())
                            {
                                if (dr.Read())
                                {
                                    // Read by the column name TotalItems, which matches the alias
                                    // GetPageSql writes.
                                    totalItems = dr.GetInt32(dr.GetOrdinal("TotalItems"));
                                }
                            }
                        }
                    }
                }

                return new PagedList<T>(items, currentPage, itemsPerPage, totalItems);
            }
            catch (Exception ex)
            {
                LastException = ex;
                LastSql = sql;
                LastParams = parameters.ToList();
                DelegateException(ex);
                // The total is set to the number of items read before the error.
                return new PagedList<T>(items, currentPage, itemsPerPage, items.Count);
            }
        }

        #endregion

        #region EntityListManagers

        /// <summary> pro získaní řetězce entit </summary>
        /// <param name="sql">
        /// Nepovinný argument, pokud neni nastaven tak metoda vygeneruje sql ručezení z tabulky definované na entitě, která je parametrem.
        /// Cílem je získat všechny řádky.
        /// </param>
        public virtual List<T> GetEntityList<T>(string sql = null, List<DbParam> parameters = null) where T : class
        {
            // List overload; null becomes an empty parameter array.
            return GetEntityList<T>(sql, parameters == null ? new DbParam[0] : parameters.ToArray());
        }

        /// <summary> pro získaní řetězce entit </summary>
        /// <param name="sql">
        /// Nepovinný argument
        /// </param>
        public virtual List<T> GetEntityList<T>(string sql = null, params DbParam[] parameters) where T : class
        {
            List<T> items = new List<T>();
            try
            {                

                // The table attribute is read even when sql is given, because the select append is
                // built from it; in that case the append goes unused.
                var tableName = typeof(T).GetCustomAttributes(typeof(DbTableNameAttribute), true).FirstOrDefault() as DbTableNameAttribute;

                string append = "";
                if (tableName != null)
                    append = GetSelectAppend(typeof(T), tableName.TableName);
                // With no sql, the default query has no WHERE, so every row is loaded, for example
                // "SELECT <columns> FROM [Users]".
                if (sql == null)
                    sql = "SELECT " + SqlUtils.GetPropertiesToSelect(typeof(T)) + " "
                        + append + " FROM [" + tableName.TableName + "]";

                LastSql = sql;
                using (SqlConnection cn = CreateSqlConnection(_connectionString))
                {
                    cn.Open();

                    using (SqlCommand cmd = new SqlCommand(sql, cn))
                    {
                        if (Timeout.HasValue)
                            cmd.CommandTimeout = Timeout.Value;
                        parameters.ToList().ForEach(p => cmd.Parameters.Add(new SqlParameter(p.Key, p.Value)));
                        using (SqlDataReader dr = cmd.ExecuteReader())
                        {
                            // The column-to-property map is built once per call and reused for
                            // every row, instead of the per-column attribute search that
                            // FillProperties does.
                            ObjectPropertyContainer container = ObjectPropertyContainer.Build(SqlUtils.GetProperties(typeof(T)));

                            while (dr.Read())
                            {
                                T entity = (T)Activator.CreateInstance(typeof(T));
                                FillPropertiesByContainer(entity, dr, container);
                                items.Add(entity);
                            }
                        }
                    }                    
                }
            }
            catch (Exception ex)
            {
                LastException = ex;
                LastSql = sql;
                LastParams = parameters.ToList();
                DelegateException(ex);
                // On failure, the entities mapped before the error are returned.
                return items;
            }
            return items;
        }
        #endregion

        #endregion

        #region Helpers

        #region Paging
        /// <summary>
        /// Turns a query ending in ORDER BY into a paging tail: an OFFSET/FETCH clause plus a
        /// COUNT(*) query over the same FROM and WHERE. currentPage is 0-based here. For example,
        /// "SELECT a FROM [T] WHERE x=1 ORDER BY a" with page 2 and 10 per page returns " OFFSET 20
        /// ROWS FETCH NEXT 10 ROWS ONLY;  ;SELECT COUNT(*) as TotalItems FROM [T] WHERE x=1 ".
        /// </summary>
        public virtual string GetPageSql(string sql, int currentPage, int itemsPerPage)
        {            
            // A caller can place this marker directly before a FROM to choose where the count
            // query starts; the search ignores case.
            string fromStr = "/*PAGEDTOTAL*/FROM";
            int fromIndex = sql.LastIndexOf(fromStr, StringComparison.OrdinalIgnoreCase);
            // Without the marker, the last FROM keyword is taken, case-insensitively; a FROM inside
            // a name such as [ValidFrom] or @ValidFrom is passed over. A nested FROM that comes
            // after the main one therefore cuts the count query short unless the marker is used.
            if (fromIndex == -1)
                fromIndex = Regex.Match(sql, @"(?<![\w@\[])FROM(?![\w\]])", RegexOptions.IgnoreCase | RegexOptions.RightToLeft).Index;
            // With the marker, the substring starts at the marker comment itself, which SQL
            // ignores.
            string totalSql = sql.Substring(fromIndex);
            // Cutting at the last ORDER BY removes the sort, which a COUNT query cannot carry. An
            // ORDER BY must follow the FROM, because a LastIndexOf result of -1 makes Substring
            // throw.
            totalSql = totalSql.Substring(0, totalSql.ToUpper().LastIndexOf("ORDER BY", StringComparison.OrdinalIgnoreCase));

            var totalQuery = " ;SELECT COUNT(*) as TotalItems " + totalSql;
            // OFFSET is page times page size, so page 0 starts at row 0.
            return string.Format(" OFFSET {0} ROWS FETCH NEXT {1} ROWS ONLY; ", currentPage * itemsPerPage, itemsPerPage) +
                totalQuery;
        }
        #endregion Paging

        #region DataSource filtering and sorting
        /// <summary>
        /// Collects T's mapped column names (DbProperty and key) into a case-insensitive set, then
        /// checks every filter member against it, so filter members can only name mapped columns.
        /// </summary>
        private static void EnsureFilterColumns<T>(System.Collections.IEnumerable filters)
        {
            var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (PropertyInfo p in SqlUtils.GetProperties(typeof(T)))
            {
                var attr = SqlUtils.GetAttribute<DbPropertyAttribute>(p);
                if (attr != null) columns.Add(attr.ColumnName);
                var prim = SqlUtils.GetAttribute<DbPrimaryPropertyAttribute>(p);
                if (prim != null) columns.Add(prim.ColumnName);
            }
            EnsureFilterColumns(filters, columns);
        }

        /// <summary>
        /// Walks composite filters recursively. A plain descriptor whose Member is null or not in
        /// the set throws ArgumentException; objects of other types are ignored here.
        /// </summary>
        private static void EnsureFilterColumns(System.Collections.IEnumerable filters, HashSet<string> columns)
        {
            foreach (object filter in filters)
            {
                var composite = filter as CompositeFilterDescriptor;
                if (composite != null)
                {
                    EnsureFilterColumns(composite.FilterDescriptors, columns);
                    continue;
                }
                var descriptor = filter as FilterDescriptor;
                if (descriptor != null && (descriptor.Member == null || !columns.Contains(descriptor.Member)))
                    throw new ArgumentException("Neznámý sloupec ve filtru: " + descriptor.Member);
            }
        }

        /// <summary>
        /// Renders one filter condition and its parameter. The parameter name starts as the member
        /// name and takes the first free numeric suffix among the parameters already in sqlParams,
        /// so two filters on Price use Price and Price1 within one request.
        /// </summary>
        public virtual string GetFilterSqlFilterDescriptor(FilterDescriptor descriptor, List<DbParam> sqlParams)
        {
            string actualMemberName = descriptor.Member;
            int iActual = 0;
            while (sqlParams.FirstOrDefault(q => q.Key == actualMemberName) != null)
            {
                iActual++;
                actualMemberName = descriptor.Member + iActual;
            }
            string sqlPrePend = "";
            string sqlAppend = "";
            bool addParam;
            // The operator extension returns the SQL fragment and reports whether a parameter is
            // needed and which text goes before and after the value. The fragment is built from
            // both the column name and the chosen parameter name.
            var response = descriptor.Operator.GetSql(descriptor.Member, actualMemberName, out sqlPrePend, out sqlAppend, out addParam);

            object paramvalue = descriptor.Value;
            // When text is prepended or appended, the value becomes a string joined with it; for
            // example, prefix "x" and value 5 give "x5". A null value leaves only the prefix or
            // suffix text.
            if (!string.IsNullOrWhiteSpace(sqlPrePend))
                paramvalue = sqlPrePend + (paramvalue == null ? null : paramvalue.ToString());
            if(!string.IsNullOrWhiteSpace(sqlAppend))
                paramvalue = (paramvalue == null ? null : paramvalue.ToString()) + sqlAppend;
                
            // Operators that need no value add no parameter, which leaves the name free for the
            // next filter.
            if(addParam)
                sqlParams.Add(new DbParam(actualMemberName, paramvalue));
            return response;
        }

        /// <summary>
        /// Renders a composite filter with each child in parentheses, joined by the composite's
        /// logical operator; nested composites recurse. All children share sqlParams, so parameter
        /// names stay unique across the tree.
        /// </summary>
        public virtual string GetFilterSqlCompositeFilterDescriptor(CompositeFilterDescriptor descriptor, List<DbParam> sqlParams)
        {
            string filterDel = "";
            StringBuilder sb = new StringBuilder();
            foreach (IFilterDescriptor item in descriptor.FilterDescriptors)
            {
                if (item is CompositeFilterDescriptor)
                {
                    sb.Append(" " + filterDel + "(" + GetFilterSqlCompositeFilterDescriptor((CompositeFilterDescriptor)item, sqlParams) + ")");
                }
                else if (item is FilterDescriptor)
                {
                    sb.Append(" " + filterDel + "(" + GetFilterSqlFilterDescriptor((FilterDescriptor)item, sqlParams) + ")");
                }
                else
                {
                    throw new NotImplementedException();
                }
                // The delimiter is set after the first child, so nothing precedes the first one.
                filterDel = descriptor.LogicalOperator.GetSql();
            }

            return sb.ToString();
        }

        /// <summary>
        /// Renders the request's top-level filters joined by AND, without the WHERE keyword; no
        /// filters give an empty string. Unlike GetEntityListPaged, it does not check members
        /// against columns.
        /// </summary>
        public virtual string GetFilterSql(DataSourceRequest request, List<DbParam> sqlParams)
        {
            StringBuilder sb = new StringBuilder();
            string filterDel = "";
            foreach (FilterDescriptorBase filter in request.Filters)
            {
                if(filter is CompositeFilterDescriptor)
                {
                    sb.Append(" " + filterDel + "(" + GetFilterSqlCompositeFilterDescriptor((CompositeFilterDescriptor)filter , sqlParams) + ")");
                }
                else if(filter is FilterDescriptor)
                {
                    sb.Append(" " + filterDel + "(" + GetFilterSqlFilterDescriptor((FilterDescriptor)filter, sqlParams) + ")");
                }
                else
                {
                    throw new NotImplementedException();
                }
                filterDel = " AND ";
            }
            return sb.ToString();
        }

        /// <summary>
        /// Builds the ORDER BY clause from the request's sorts in order, each member bracket-quoted
        /// and followed by its direction's SQL. With no sorts it orders by T's key, ascending.
        /// </summary>
        public virtual string GetOrderString<T>(DataSourceRequest request)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(" ORDER BY ");
            if (request.Sorts.Count != 0)
            {
                string sortDel = "";
                foreach (SortDescriptor sort in request.Sorts)
                {
                    // Doubling ] keeps a member such as a]b inside one quoted name, [a]]b], and a
                    // null member becomes [].
                    sb.Append(sortDel + "[" + (sort.Member ?? "").Replace("]", "]]") + "] " + sort.SortDirection.GetSql());
                    sortDel = ", ";
                }
            }
            else
            {
                //default sort by primary property
                sb.Append(SqlUtils.GetPrimaryPropertyName<T>() + " " + ListSortDirection.Ascending.GetSql());
            }
            return sb.ToString();
        }
        #endregion


        #region Properties
        /// <summary>
        /// Builds the extra select items for a type's loaded properties: every
        /// DbLoadedPropertyByForeignKey fragment first, then every DbLoadedPropertyBySql fragment,
        /// each on its own line starting with ", ". Returns an empty string when the type has none.
        /// </summary>
        private static string GetSelectAppend(Type t, string mainTableName)
        {
            StringBuilder append = new StringBuilder();

            foreach (PropertyInfo property in SqlUtils.GetProperties(t).Where(p => p.GetCustomAttributes(typeof(DbLoadedPropertyByForeignKey), false).FirstOrDefault() != null))
            {
                var attrForeign = property.GetCustomAttributes(typeof(DbLoadedPropertyByForeignKey), false).FirstOrDefault();
                var foreignAttribute = attrForeign as DbLoadedPropertyByForeignKey;

                // The foreign-key fragment is given the main table name so it can refer to that
                // table's columns.
                append.AppendLine(", " + foreignAttribute.GetSelectSql(mainTableName));                
            }

            foreach (PropertyInfo property in SqlUtils.GetProperties(t).Where(p => p.GetCustomAttributes(typeof(DbLoadedPropertyBySql), false).FirstOrDefault() != null))
            {
                var attrSql = property.GetCustomAttributes(typeof(DbLoadedPropertyBySql), false).FirstOrDefault();
                var sqlAttribute = attrSql as DbLoadedPropertyBySql;
                append.AppendLine(", " + sqlAttribute.GetSelectSql());
            }
            return append.ToString();
        }

        /// <summary>
        /// Copies one reader row into the entity by matching each result column to a property,
        /// ignoring case. The order is DbProperty column names, then key column names, then
        /// foreign-key-loaded property names, then SQL-loaded column names. Columns with no match
        /// are skipped, and properties with no column keep their values.
        /// </summary>
        private void FillProperties<T>(T entity, SqlDataReader reader)
        {
            PropertyInfo[] properties = SqlUtils.GetProperties(typeof(T));
            for (int i = 0; i < reader.FieldCount; i++)
            {
                string columnName = reader.GetName(i);
                PropertyInfo prop =
                    properties.FirstOrDefault(
                        p =>
                            p.GetCustomAttributes(typeof(DbPropertyAttribute), false).FirstOrDefault() != null &&
                            ((DbPropertyAttribute)
                                p.GetCustomAttributes(typeof(DbPropertyAttribute), false)
                                    .FirstOrDefault()).ColumnName.Equals(columnName, StringComparison.OrdinalIgnoreCase)
                        );

                if (prop == null)
                {
                    prop =
                        properties.FirstOrDefault(
                            p =>
                                p.GetCustomAttributes(typeof(DbPrimaryPropertyAttribute), false)
                                    .FirstOrDefault() != null && ((DbPrimaryPropertyAttribute)
                                        p.GetCustomAttributes(typeof(DbPrimaryPropertyAttribute), false).FirstOrDefault())
                                        .ColumnName.Equals(columnName, StringComparison.OrdinalIgnoreCase));
                }

                if (prop == null)
                {
                    prop =
                        properties.FirstOrDefault(
                            p =>
                                p.GetCustomAttributes(typeof(DbLoadedPropertyByForeignKey), false)
                                    .FirstOrDefault() != null && ((DbLoadedPropertyByForeignKey)
                                        p.GetCustomAttributes(typeof(DbLoadedPropertyByForeignKey), false).FirstOrDefault())
                                        .PropertyName.Equals(columnName, StringComparison.OrdinalIgnoreCase));
                }

                if (prop == null)
                {
                    prop =
                        properties.FirstOrDefault(
                            p =>
                                p.GetCustomAttributes(typeof(DbLoadedPropertyBySql), false)
                                    .FirstOrDefault() != null && ((DbLoadedPropertyBySql)
                                        p.GetCustomAttributes(typeof(DbLoadedPropertyBySql), false)
                                            .FirstOrDefault()).ColumnName.Equals(columnName, StringComparison.OrdinalIgnoreCase));
                }

                if (prop != null)
                {
                    // DBNull becomes null, so nullable properties receive null.
                    object val = reader.GetValue(i);
                    if (val == DBNull.Value)
                        val = null;

                    // char properties need Convert.ToChar because a SQL char(1) value comes back
                    // as a string; for example, "A" becomes 'A'.
                    if (prop.PropertyType == typeof(char) || prop.PropertyType == typeof(char?))
                    {
                        if (val == null)
                            prop.SetValue(entity, null);
                        else
                            prop.SetValue(entity, Convert.ToChar(val));
                    }
                    else
                        prop.SetValue(entity, val);
                }
            }

            //SPECIFIC PROPERTIES:
            var sManagerProp = properties.FirstOrDefault(p => p.PropertyType == typeof(SqlServerManager));
            // The manager is injected after the columns, so an entity loaded by this class can run
            // its own queries.
            if (sManagerProp != null) sManagerProp.SetValue(entity, this);
        }

        /// <summary>
        /// Same mapping as FillProperties, but each column is resolved through the prebuilt
        /// container, and the manager is injected the same way.
        /// </summary>
        private void FillPropertiesByContainer<T>(T entity, SqlDataReader reader, ObjectPropertyContainer container)
        {
            PropertyInfo[] properties = SqlUtils.GetProperties(typeof(T));
            for (int i = 0; i < reader.FieldCount; i++)
            {
                string columnName = reader.GetName(i);
                PropertyInfo prop = container.GetPropertyByColumnName(columnName);

                if (prop != null)
                {
                    object val = reader.GetValue(i);
                    if (val == DBNull.Value)
                        val = null;

                    if (prop.PropertyType == typeof(char) || prop.PropertyType == typeof(char?))
                    {
                        if (val == null)
                            prop.SetValue(entity, null);
                        else
                            prop.SetValue(entity, Convert.ToChar(val));
                    }
                    else
                        prop.SetValue(entity, val);
                }
            }

            //SPECIFIC PROPERTIES:
            var sManagerProp = properties.FirstOrDefault(p => p.PropertyType == typeof(SqlServerManager));
            if (sManagerProp != null) sManagerProp.SetValue(entity, this);
        }
        #endregion

        #region DbCreateHelper
        
        /// <summary>
        /// Builds a script that brings the database in line with the model. Types in the namespace
        /// that have a table attribute and a key property get an ALTER adding missing columns when
        /// their table exists, or a CREATE TABLE otherwise. Foreign keys of created tables come
        /// after all table statements, so referenced tables exist first.
        /// </summary>
        public virtual string GetUpdateScript(Assembly assembly, string nameSpace)
        {
            var types = GetTypesInNamespace(assembly, nameSpace);
            List<Type> creatableTypes = new List<Type>();
            foreach (Type type in types)
            {
                // Writes each scanned type's name to the console.
                Console.WriteLine(type.Name);
                if (SqlUtils.GetAttribute<DbTableNameAttribute>(type) != null
                    && SqlUtils.GetProperties(type).FirstOrDefault(p => SqlUtils.GetAttribute<DbPrimaryPropertyAttribute>(p) != null) != null)
                {
                    creatableTypes.Add(type);
                }
            }

            StringBuilder sb = new StringBuilder();

            sb.AppendLine("/****** DbManager Script Generator 1.0.1 ******/");
            StringBuilder sbCreateFks = new StringBuilder();

            // Both schema views are read through GetEntityList with the nested mapping classes. If
            // a read fails, its list comes back empty; when the table list is empty, every table
            // is scripted as new.
            List<TableSchema> tableSchemas = GetEntityList<TableSchema>("SELECT * FROM INFORMATION_SCHEMA.TABLES");
            List<InformationSchemaColumn> columnSchemas = GetEntityList<InformationSchemaColumn>("SELECT * FROM INFORMATION_SCHEMA.COLUMNS");

            foreach (Type type in creatableTypes)
            {
                string tableName = SqlUtils.GetTablePropertyName(type);
                // Tables are matched by name alone, case-sensitively, across all schemas.
                if (tableSchemas.FirstOrDefault(s => s.Name == tableName) != null)                {
                    sb.AppendLine(GetAlterTable(type, columnSchemas));
                } else {
                    sb.AppendLine(GetCreationTable(type, sbCreateFks));
                }
            }

            return sb.ToString() + sbCreateFks.ToString();
        }

        /// <summary>
        /// Scripts CREATE TABLE for every mappable type in the namespace, ignoring what already
        /// exists, followed by all foreign key statements.
        /// </summary>
        public virtual string GetCreationScript(Assembly assembly, string nameSpace)
        {
            var types = GetTypesInNamespace(assembly, nameSpace);
            List<Type> creatableTypes = new List<Type>();
            foreach (Type type in types)
            {
                Console.WriteLine(type.Name);
                if(SqlUtils.GetAttribute<DbTableNameAttribute>(type) != null
                    && SqlUtils.GetProperties(type).FirstOrDefault(p => SqlUtils.GetAttribute<DbPrimaryPropertyAttribute>(p) != null) != null)
                {
                    creatableTypes.Add(type);
                }
            }

            StringBuilder sb = new StringBuilder();
            StringBuilder sbCreateFks = new StringBuilder();

            foreach (Type type in creatableTypes)
            {
                sb.AppendLine(GetCreationTable(type, sbCreateFks));
            }

            return sb.ToString() + sbCreateFks.ToString();
        }

        /// <summary>
        /// Maps rows of INFORMATION_SCHEMA.TABLES; only Name is used, to tell existing tables from
        /// new ones.
        /// </summary>
        class TableSchema
        {
            [DbProperty("TABLE_CATALOG")]
            public string Catalog { get; set; }
            [DbProperty("TABLE_SCHEMA")]
            public string Schema { get; set; }
            [DbProperty("TABLE_NAME")]
            public string Name { get; set; }
            [DbProperty("TABLE_TYPE")]
            public string Type { get; set; }
        }

        /// <summary>
        /// Maps rows of INFORMATION_SCHEMA.COLUMNS; the table and column names identify columns
        /// that already exist.
        /// </summary>
        class InformationSchemaColumn
        {
            [DbProperty("TABLE_NAME")]
            public string TableName { get; set; }

            [DbProperty("COLUMN_NAME")]
            public string ColumnName { get; set; }

            [DbProperty("DATA_TYPE")]
            public string DataType { get; set; }
        }

        /// <summary>
        /// Returns "ALTER TABLE [T] ADD" followed by comma-separated definitions of the DbProperty
        /// columns missing from the table, or an empty string when none are missing. Key columns
        /// and foreign keys are not added here.
        /// </summary>
        private string GetAlterTable(Type type, List<InformationSchemaColumn> tableSchema)
        {
            StringBuilder sb = new StringBuilder();

            string tableName = SqlUtils.GetTablePropertyName(type);

            sb.AppendLine(String.Format("ALTER TABLE [{0}] ADD", tableName));

            PropertyInfo[] properties = SqlUtils.GetProperties(type);
            bool exists = false;
            string del = "";
            foreach (PropertyInfo prop in properties)
            {
                DbPropertyAttribute attribute = SqlUtils.GetAttribute<DbPropertyAttribute>(prop);
                
                if (attribute != null && tableSchema.FirstOrDefault(t => t.TableName == tableName && t.ColumnName == attribute.ColumnName) == null)
                {
                    sb.AppendLine(del + GetPropertyCreationColumn(prop));
                    exists = true;
                    // A comma is placed before every definition after the first, giving one ADD
                    // with a list.
                    del = ",";
                }
            }

            if (!exists)
                return "";

            return sb.ToString();
        }

        /// <summary>
        /// Writes CREATE TABLE with the key column first, then each DbProperty column followed by a
        /// comma, then the primary key constraint, and adds each foreign key statement to
        /// sbCreateFks for the caller to append later. For example, Users with int key Id and Name
        /// gives "CREATE TABLE [Users] ([Id] [int] IDENTITY(1,1) NOT NULL,", "[Name]
        /// [nvarchar](max) NOT NULL ,", the PK_Users constraint and ")".
        /// </summary>
        private string GetCreationTable(Type type, StringBuilder sbCreateFks)
        {
            StringBuilder sb = new StringBuilder();
            PropertyInfo[] properties = SqlUtils.GetProperties(type);

            string tableName = SqlUtils.GetTablePropertyName(type);
            sb.AppendFormat("CREATE TABLE [{0}] (", tableName);
            PropertyInfo primaryKeyProperty = properties.FirstOrDefault(p => SqlUtils.GetAttribute<DbPrimaryPropertyAttribute>(p) != null);
            if (primaryKeyProperty != null)
            {
                sb.AppendLine(GetIdentityCreationColumn(primaryKeyProperty));
            }

            foreach (PropertyInfo prop in properties)
            {
                DbPropertyAttribute propColAttribute = SqlUtils.GetAttribute<DbPropertyAttribute>(prop);
                if (propColAttribute != null)
                {
                    // The trailing comma on each column lets the constraint follow; the key column
                    // line carries its own comma.
                    sb.AppendLine(GetPropertyCreationColumn(prop) + ",");
                }
                DbForeignKeyPropertyAttribute fkAttribute = SqlUtils.GetAttribute<DbForeignKeyPropertyAttribute>(prop);
                if (fkAttribute != null)
                {
                    // FK constraints are kept apart because the referenced table may only be
                    // created later in the script.
                    sbCreateFks.AppendLine(GetFkCreationColumn(prop, tableName));
                }
            }
            

            if (primaryKeyProperty != null)
            {
                sb.AppendLine(this.GetIdentityConstraint(primaryKeyProperty, tableName));
            }
            sb.AppendLine(")");
            return sb.ToString();
        }

        /// <summary>
        /// Holds the FK constraint names already issued by this instance and is created on first
        /// use. It is never cleared, so a later script from the same manager numbers repeated names
        /// further.
        /// </summary>
        public List<string> UsedReferenceAttributes
        {
            get
            {
                if(_usedReferenceAttributes == null)
                {
                    _usedReferenceAttributes = new List<string>();
                }
                return _usedReferenceAttributes;
            }
        }
        private List<string> _usedReferenceAttributes;

        /// <summary>
        /// Builds ALTER TABLE statements that add a checked foreign key from the property's column
        /// to the referenced table and column, with optional ON DELETE and ON UPDATE CASCADE. The
        /// name is FK_&lt;table&gt;__&lt;referenced table&gt;, with 1, 2 and so on appended when
        /// already used; for example, two keys from Orders to Users give FK_Orders__Users and
        /// FK_Orders__Users1. The GO separators are understood by tools such as sqlcmd and SSMS,
        /// not by SqlCommand.
        /// </summary>
        private string GetFkCreationColumn(PropertyInfo prop, string tableName)
        {
            DbForeignKeyPropertyAttribute attr = SqlUtils.GetAttribute<DbForeignKeyPropertyAttribute>(prop);
            string fk = "FK_" + tableName + "__" + attr.ReferenceTable;
            string newFk = fk;
            var list = UsedReferenceAttributes;
            int i = 1;
            while(list.Contains(newFk))
            {
                newFk = fk + i;
                i++;
            }
            list.Add(newFk);

            // The property must also carry DbPropertyAttribute, whose column becomes the FOREIGN
            // KEY column.
            DbPropertyAttribute propCol = SqlUtils.GetAttribute<DbPropertyAttribute>(prop);
            string cascadeDel = "";
            string cascadeUpd = "";
            if (attr.CascadeDelete)
            {
                cascadeDel = "ON DELETE CASCADE";
            }
            if (attr.CascadeUpdate)
            {
                cascadeUpd = "ON UPDATE CASCADE";
            }

            return String.Format(@"
ALTER TABLE [dbo].[{0}]  WITH CHECK ADD  CONSTRAINT [{1}] FOREIGN KEY([{2}])
REFERENCES [dbo].[{3}] ([{4}])
{5}
{6}
GO

ALTER TABLE [dbo].[{0}] CHECK CONSTRAINT [{1}]
GO
",
                    tableName, newFk, propCol.ColumnName, attr.ReferenceTable, attr.ReferenceColumn,
                    cascadeDel, cascadeUpd);
        }

        /// <summary>
        /// Defines the key column. An int key becomes IDENTITY(1,1) NOT NULL, and a string key
        /// becomes a NOT NULL nvarchar with the configured length or (max). Any other key type
        /// gives an empty string, leaving no key column definition.
        /// </summary>
        private string GetIdentityCreationColumn(PropertyInfo prop)
        {
            var attr = SqlUtils.GetAttribute<DbPrimaryPropertyAttribute>(prop);
            string columnName = attr.ColumnName;
            if (prop.PropertyType == typeof(int))
            {
                return String.Format("[{0}] [int] IDENTITY(1,1) NOT NULL,", columnName);
            }
            else if (prop.PropertyType == typeof(string))
            {
                var conAttr = SqlUtils.GetAttribute<DbColumnConfigurationAttribute>(prop);

                // For example, NvarcharLenght 50 gives "[Code] [nvarchar](50) NOT NULL,".
                int nvarchar = (int) (conAttr == null ? NvarcharMaxLength.Max : conAttr.NvarcharLenght);
                string len = "";
                if (nvarchar == (int)NvarcharMaxLength.Max)
                    len += "(max)";
                else
                    len += "(" + nvarchar + ")";

                return String.Format("[{0}] [nvarchar]" + len + " NOT NULL,", columnName);
            }
            return ""; 
        }

        /// <summary>
        /// Names the primary key PK_&lt;table&gt;, clustered on the key column in ascending order.
        /// </summary>
        private string GetIdentityConstraint(PropertyInfo prop, string tableName)
        {
            var attr = SqlUtils.GetAttribute<DbPrimaryPropertyAttribute>(prop);
            string columnName = attr.ColumnName; 
            return @" CONSTRAINT [PK_" + tableName + @"] PRIMARY KEY CLUSTERED 
                (
                [" + columnName + @"] ASC
                )";
        }

        /// <summary>
        /// Builds one column definition from its name, SQL type, NULL or NOT NULL, and an optional
        /// DEFAULT. Strings take length and nullability from the configuration attribute and are
        /// NOT NULL without one. Other types take nullability from whether the CLR type is
        /// Nullable&lt;T&gt;, and unlisted types get no SQL type text.
        /// </summary>
        private string GetPropertyCreationColumn(PropertyInfo prop)
        {            
            var conAttr = SqlUtils.GetAttribute<DbColumnConfigurationAttribute>(prop);
            var propCol = SqlUtils.GetAttribute<DbPropertyAttribute>(prop);

            //name
            string colName = "[" + propCol.ColumnName + "]";

            string dataTypeVal = "";
            string nullableVal = "";
            string defaultValue = "";

            //Data type
            if (prop.PropertyType == typeof(string))
            {
                dataTypeVal = String.Format("[{0}]", "nvarchar");

                // The length comes from the attribute, or max without one; for example, 100 gives
                // [nvarchar](100).
                int nvarchar = (int)(conAttr == null ? NvarcharMaxLength.Max : conAttr.NvarcharLenght);
                if (nvarchar == (int)NvarcharMaxLength.Max)
                    dataTypeVal += "(max)";
                else
                    dataTypeVal += "(" + nvarchar + ")";

                //nullable
                if (conAttr != null && conAttr.Nullable)
                {
                    nullableVal = "NULL";
                }
                else
                {
                    nullableVal = "NOT NULL";
                }
            }
            // char and char? both map to char(1); only char? allows NULL.
            if (prop.PropertyType == typeof(char))
            {
                dataTypeVal = String.Format("[{0}](1)", "char");

                nullableVal = "NOT NULL";
            }
            if(prop.PropertyType == typeof(char?))
            {
                dataTypeVal = String.Format("[{0}](1)", "char");

                nullableVal = "NULL";
            }
            else if (prop.PropertyType == typeof(int))
            {
                dataTypeVal = String.Format("[{0}]", "int");

                nullableVal = "NOT NULL";
            }
            else if (prop.PropertyType == typeof(long))
            {
                dataTypeVal = String.Format("[{0}]", "bigint");

                nullableVal = "NOT NULL";
            }
            else if (prop.PropertyType == typeof(long?))
            {
                dataTypeVal = String.Format("[{0}]", "bigint");

                nullableVal = "NULL";
            }
            else if (prop.PropertyType == typeof(int?))
            {
                dataTypeVal = String.Format("[{0}]", "int");

                nullableVal = "NULL";
            }
            else if (prop.PropertyType == typeof(DateTime))
            {
                dataTypeVal = String.Format("[{0}]", "datetime");
                nullableVal = "NOT NULL";
            }
            else if (prop.PropertyType == typeof(DateTime?))
            {
                dataTypeVal = String.Format("[{0}]", "datetime");
                nullableVal = "NULL";
            }
            else if (prop.PropertyType == typeof(bool))
            {
                dataTypeVal = String.Format("[{0}]", "bit");

                nullableVal = "NOT NULL";
            }
            else if (prop.PropertyType == typeof(bool?))
            {
                dataTypeVal = String.Format("[{0}]", "bit");

                nullableVal = "NULL";
            }
            else if (prop.PropertyType == typeof (double))
            {
                // double maps to SQL float and float maps to SQL real, the types SQL Server reads
                // back as Double and Single.
                dataTypeVal = String.Format("[{0}]", "float");
                nullableVal = "NOT NULL";
            }
            else if (prop.PropertyType == typeof (double?))
            {
                dataTypeVal = String.Format("[{0}]", "float");
                nullableVal = "NULL";
            }
            else if (prop.PropertyType == typeof(decimal))
            {
                // Without a configuration attribute, decimal gets the attribute's defaults, (18, 2).
                int precision = (conAttr == null ? 18 : conAttr.DecimalPrecision);
                int scale = (conAttr == null ? 2 : conAttr.DecimalScale);
                dataTypeVal = String.Format("[{0}]({1}, {2})", "decimal", precision, scale);
                nullableVal = "NOT NULL";
            }
            else if (prop.PropertyType == typeof(decimal?))
            {
                int precision = (conAttr == null ? 18 : conAttr.DecimalPrecision);
                int scale = (conAttr == null ? 2 : conAttr.DecimalScale);
                dataTypeVal = String.Format("[{0}]({1}, {2})", "decimal", precision, scale);
                nullableVal = "NULL";
            }
            else if (prop.PropertyType == typeof(float))
            {
                dataTypeVal = String.Format("[{0}]", "real");
                nullableVal = "NOT NULL";
            }
            else if (prop.PropertyType == typeof(float?))
            {
                dataTypeVal = String.Format("[{0}]", "real");
                nullableVal = "NULL";
            }

            //Default value
            if (conAttr != null && conAttr.DefaultValue != null)
            {
                // The default text is inserted as written, so a string default must include its
                // own quotes. For example, a bool with DefaultValue "1" gives "[Active] [bit] NOT
                // NULL DEFAULT (1)".
                defaultValue = String.Format("DEFAULT ({0})", conAttr.DefaultValue);
            }

            // For example, a bool? without configuration gives "[Active] [bit] NULL " with a
            // trailing space.
            return colName + " " + dataTypeVal + " " + nullableVal + " " + defaultValue;
        }
        #endregion

        /// <summary>
        /// Raises OnSqlError with the exception and the SQL and parameters the caller just
        /// recorded, and ignores any exception from handlers. It then rethrows when the
        /// ThrowExceptions app setting is "true" in any letter case. Callers set LastException,
        /// LastSql and LastParams before calling it, and their fallback returns run only when it
        /// does not throw.
        /// </summary>
        private void DelegateException(Exception ex)
        {
            if (OnSqlError != null)
            {
                try
                {
                    OnSqlError(this, new ExecutionError()
                    {
                        Exception = ex,
                        LastSql = LastSql,
                        LastParams = LastParams,
                        ShortMessage = ex.Message
                    });
                }
                catch (Exception)
                {
                    // nelze nic činit, nlze najít opodstatněný důvod, proč se chyba vyskytla
                }
            }

            var shouldThrow = WebConfigurationManager.AppSettings["ThrowExceptions"];
            // Both sides are lowercased, so "True" and "TRUE" both enable rethrowing; a missing
            // setting keeps it off.
            if (shouldThrow != null && shouldThrow.ToLower() == "True".ToLower())
            {
                throw ex;
            }
        }
        
        

        /// <summary>
        /// Returns the assembly's types whose namespace equals nameSpace exactly, so types in
        /// sub-namespaces are not included.
        /// </summary>
        private Type[] GetTypesInNamespace(Assembly assembly, string nameSpace)
        {
            try
            {
                return
                assembly.GetTypes()
                        .Where(t => String.Equals(t.Namespace, nameSpace, StringComparison.Ordinal))
                        .ToArray();
            }
            catch(Exception ex)
            {
                StringBuilder sb = new StringBuilder();
                // The loader messages of a ReflectionTypeLoadException are gathered, one per line,
                // into the new exception's message, since the outer message alone does not name
                // the failing types.
                if(ex is ReflectionTypeLoadException)
                {
                    foreach (Exception e in (ex as ReflectionTypeLoadException).LoaderExceptions)
                    {
                        sb.AppendLine(e.Message);
                    }
                }

                throw new Exception("Nelze načíst některou z referencí: "+ sb.ToString());
            }
        }
        #endregion
    }
}
