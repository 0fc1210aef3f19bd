using Welsalor.DbManager.Attributes;
using Welsalor.DbManager.Extensions;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Dynamic;
using System.Linq;
using System.Reflection;

namespace Welsalor.DbManager
{
    /// <summary>
    /// Keeps one open SQLite connection for its lifetime; every method uses that shared connection.
    /// </summary>
    public class SQLiteManager
    {
        public Exception LastException { get; set; }

        private SQLiteConnection _connection;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="connectionString">Connection string to use</param>
        public SQLiteManager(string connectionString)
        {
            // The connection opens in the constructor, so a bad connection string throws here
            // rather than on first query.
            _connection = new SQLiteConnection(connectionString);
            _connection.Open();
        }

        /// <summary>
        /// Disposes of the underlying connection
        /// </summary>
        ~SQLiteManager()
        {
            // Runs only at finalization; call CloseConnection to release the file
            // deterministically.
            _connection?.Dispose();
        }

        /// <summary>
        /// Creates a blank database file with zero tables.
        /// </summary>
        /// <param name="fileName">path and database name</param>
        public static void CreateFile(string fileName)
        {
            SQLiteConnection.CreateFile(fileName);
        }

        /// <summary>
        /// Closes the underlying SQLiteConnection Object
        /// </summary>
        public void CloseConnection()
        {
            // Calling this twice is harmless; afterwards every query fails and its exception is
            // kept in LastException.
            if (_connection == null) return;
            _connection.Close();
            _connection.Dispose();
            _connection = null;
        }

        /// <summary>
        /// Executes the sql and returns the first line and first entity of the result set.
        /// </summary>
        /// <param name="sql">Query String</param>
        /// <param name="parameters">Parameters</param>
        /// <returns></returns>
        public object GetScalar(string sql, params DbParam[] parameters)
        {
            // Errors are not thrown; callers must check LastException after a call.
            try
            {
                using (var command = new SQLiteCommand(sql, _connection))
                {
                    parameters.ToList().ForEach(p => command.Parameters.Add(new SQLiteParameter(p.Key, p.Value)));
                    return command.ExecuteScalar();
                }
            }
            catch(Exception ex)
            {
                LastException = ex;
                // On error the result is the boxed value false, which callers cannot tell apart
                // from a query that returned false.
                return false;
            }
        }

        /// <summary>
        /// Executes the sql against the DB
        /// </summary>
        /// <param name="sql">Query String</param>
        /// <param name="parameters">Parameters</param>
        public bool ExecuteSql(string sql, params DbParam[] parameters)
        {
            try
            {
                using (var command = new SQLiteCommand(sql, _connection))
                {
                    parameters.ToList().ForEach(p => command.Parameters.Add(new SQLiteParameter(p.Key, p.Value)));
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                LastException = ex;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Retrieves an instance of an object based on its ID
        /// </summary>
        /// <typeparam name="T">Type</typeparam>
        /// <param name="id">ID</param>
        /// <returns>A single instance of the specified entity</returns>
        public T GetEntity<T>(long id) where T : class
        {
            // The primary key is the first public property with the primary attribute; a type with
            // none, or without a table attribute, throws NullReferenceException here, outside any
            // catch.
            var primaryProperty = typeof(T).GetProperties().FirstOrDefault(p => p.GetCustomAttributes(typeof(DbPrimaryPropertyAttribute), false).FirstOrDefault() != null)
                       .GetCustomAttributes(typeof(DbPrimaryPropertyAttribute), false)
                       .FirstOrDefault();
            var tableName = typeof(T).GetCustomAttributes(typeof(DbTableNameAttribute), true).FirstOrDefault() as DbTableNameAttribute;
            var columnName = ((DbPrimaryPropertyAttribute)primaryProperty).ColumnName;
            var table = tableName.TableName;
            // Table and column names are joined into the text in brackets; only the id value is
            // passed as a parameter.
            var sql = "SELECT * FROM [" + table + "] WHERE [" + columnName + "] = @Id LIMIT 1";
            return GetEntity<T>(sql, new DbParam("Id", id));
        }

        /// <summary>
        /// Gets the first object returned from the sql
        /// </summary>
        /// <typeparam name="T">Type of object to return. Must have a one to one correspondence with the result set.</typeparam>
        /// <param name="sql">Query String</param>
        /// <param name="parameters">Parameters</param>
        /// <returns>An object of specified type with the fields populated with the values in the result set</returns>
        public T GetEntity<T>(string sql, params DbParam[] parameters) where T : class
        {
            try
            {
                // The entity is created before the query runs, so T needs a public parameterless
                // constructor.
                T entity = (T)Activator.CreateInstance(typeof(T));

                using (var command = new SQLiteCommand(sql, _connection))
                {
                    parameters.ToList().ForEach(p => command.Parameters.Add(new SQLiteParameter(p.Key, p.Value)));
                    using (var reader = command.ExecuteReader())
                    {
                        // An empty result set gives null, not an empty entity.
                        if (!reader.HasRows) return null;
                        reader.Read();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            PropertyInfo[] properties = typeof(T).GetProperties();
                            string columnName = reader.GetName(i);
                            // Columns map by DbProperty column name first, then by primary-key
                            // column name; unmatched columns are skipped.
                            PropertyInfo prop = properties.FirstOrDefault(p => p.GetCustomAttributes(typeof(DbPropertyAttribute), false).FirstOrDefault() != null && ((DbPropertyAttribute)p.GetCustomAttributes(typeof(DbPropertyAttribute), false).FirstOrDefault()).ColumnName == columnName);
                            if (prop == null)
                            {
                                prop = properties.FirstOrDefault(p => p.GetCustomAttributes(typeof(DbPrimaryPropertyAttribute), false).FirstOrDefault() != null && ((DbPrimaryPropertyAttribute)p.GetCustomAttributes(typeof(DbPrimaryPropertyAttribute), false).FirstOrDefault()).ColumnName == columnName);
                            }

                            if (prop != null)
                            {
                                var value = reader.GetValue(i);
                                // SQL NULL becomes null, which fails for non-nullable value-type
                                // properties and ends in the catch.
                                if (value is DBNull) { prop.SetValue(entity, null); }
                                else { prop.SetValue(entity, value); }
                            }
                        }
                    }
                }
                // Only the first row is read; extra rows are ignored.
                return entity;
            }
            catch (Exception ex)
            {
                LastException = ex;
                return null;
            }
        }

        /// <summary>
        /// Builds the sql fragment that limits a query to the requested page.
        /// </summary>
        /// <param name="currentPage">int current page to grab where the first page is 0</param>
        /// <param name="itemsPerPage">int number of rows to return for the requested page</param>
        /// <returns>sql fragment with LIMIT and OFFSET clauses</returns>
        /// <remarks>
        /// Append the result of this function to your sql. For example
        /// GetPageSql(1, 10) returns the following string:
        ///  LIMIT 10 OFFSET 10; 
        /// </remarks>
        public virtual string GetPageSql(int currentPage, int itemsPerPage)
        {
            // currentPage is zero-based, for example page 2 at 10 per page gives LIMIT 10 OFFSET
            // 20.
            return string.Format(" LIMIT {1} OFFSET {0}; ",
                (currentPage * itemsPerPage), //Offset
                itemsPerPage); //Next
        }

        /// <summary>
        /// Retrieves a paged list of entities
        /// </summary>
        /// <typeparam name="T">The type of entity to retrieve</typeparam>
        /// <param name="sql">The query string to execute</param>
        /// <param name="currentPage">Zero based index of the current page</param>
        /// <param name="itemsPerPage">Numer of items to return</param>
        /// <param name="parameters">Query parameters</param>
        /// <returns>All rows returned, resulting in a single instance of the specified entity</returns>
        public PagedList<T> GetEntityListPaged<T>(string sql, int currentPage, int itemsPerPage, params DbParam[] parameters) where T : class
        {
            var pagedEntities = new List<T>();
            try
            {
                int totalRecords = 0;
                using (var command = new SQLiteCommand(sql, _connection))
                {
                    parameters.ToList().ForEach(p => command.Parameters.Add(new SQLiteParameter(p.Key, p.Value)));
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            T entity = (T)Activator.CreateInstance(typeof(T));
                            FillProperties(entity, reader);
                            pagedEntities.Add(entity);
                        }

                        // The total comes from a second result set whose first row must have a
                        // TotalItems column; without it the total stays 0.
                        if (reader.NextResult() && reader.Read())
                        {
                            totalRecords = reader.GetInt32(reader.GetOrdinal("TotalItems"));
                        }
                    }
                }
                return new PagedList<T>(pagedEntities, currentPage, itemsPerPage, totalRecords, null);
            }
            catch (Exception ex)
            {
                LastException = ex;
                // On error the list read so far is returned, with its count standing in for the
                // total.
                return new PagedList<T>(pagedEntities, currentPage, itemsPerPage, pagedEntities.Count, null);
            }

        }

        /// <summary>
        /// Retrieves all instances of an object based on a SQL Query
        /// </summary>
        /// <typeparam name="T">Type</typeparam>
        /// <param name="sql">SQL to execute</param>
        /// <param name="parameters">Parameters</param>
        /// <returns>All rows resulted, resulting in a single instance of the specified entity, each entity contained in a List</returns>
        public List<T> GetEntityList<T>(string sql, params DbParam[] parameters) where T : class
        {
            var entities = new List<T>();
            try
            {
                using (var command = new SQLiteCommand(sql, _connection))
                {
                    parameters.ToList().ForEach(p => command.Parameters.Add(new SQLiteParameter(p.Key, p.Value)));
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            T entity = (T)Activator.CreateInstance(typeof(T));
                            FillProperties(entity, reader);
                            entities.Add(entity);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LastException = ex;
                // A failure partway returns the rows already mapped rather than an empty list.
                return entities;
            }
            return entities;
        }

        /// <summary>
        /// Same column-to-property rules as the single-entity reader, applied to the current row.
        /// </summary>
        private static void FillProperties<T>(T entity, SQLiteDataReader reader)
        {
            for (int i = 0; i < reader.FieldCount; i++)
            {
                PropertyInfo[] properties = typeof(T).GetProperties();
                string columnName = reader.GetName(i);
                var prop = properties.FirstOrDefault(p => p.GetCustomAttributes(typeof(DbPropertyAttribute), false).FirstOrDefault() != null && ((DbPropertyAttribute)p.GetCustomAttributes(typeof(DbPropertyAttribute), false).FirstOrDefault()).ColumnName == columnName);
                if (prop == null)
                {
                    prop = properties.FirstOrDefault(p => p.GetCustomAttributes(typeof(DbPrimaryPropertyAttribute), false).FirstOrDefault() != null && ((DbPrimaryPropertyAttribute)p.GetCustomAttributes(typeof(DbPrimaryPropertyAttribute), false).FirstOrDefault()).ColumnName == columnName);
                }

                if (prop != null)
                {
                    var value = reader.GetValue(i);
                    if (value == DBNull.Value) { value = null; }
                    prop.SetValue(entity, value);
                }
            }
        }

        /// <summary>
        /// Inserts an object in its corresponding table
        /// </summary>
        /// <typeparam name="T">Type</typeparam>
        /// <param name="entity">Entity to save</param>
        /// <returns>Boolean</returns>
        public bool InsertEntity<T>(T entity)
        {
            try
            {
                var tableName = typeof(T).GetCustomAttributes(typeof(DbTableNameAttribute), true).FirstOrDefault() as DbTableNameAttribute;
                if (tableName == null) return false;

                PropertyInfo[] properties = typeof(T).GetProperties();
                var columnNames = new System.Text.StringBuilder();
                var @params = new System.Text.StringBuilder();
                var sqlParams = new List<SQLiteParameter>();
                string comma = "";
                PropertyInfo primaryProp = null;

                foreach (var prop in properties)
                {
                    var attribute = prop.GetCustomAttributes(typeof(DbPropertyAttribute), false).FirstOrDefault();
                    // The primary-key property is left out of the column list so the database
                    // assigns the key.
                    if (attribute != null && !prop.GetCustomAttributes(typeof(DbPrimaryPropertyAttribute), false).Any())
                    {
                        var val = prop.GetValue(entity, null);
                        var name = ((DbPropertyAttribute)attribute).ColumnName;
                        columnNames.Append(comma + "[" + name + "]");
                        @params.Append(comma + "@" + name);
                        comma = ", ";
                        sqlParams.Add(new SQLiteParameter(name, val));
                    }
                    if (prop.GetCustomAttributes(typeof(DbPrimaryPropertyAttribute), false).Any())
                    {
                        primaryProp = prop;
                    }
                }

                // Both statements run in one command; ExecuteScalar returns the new rowid from the
                // SELECT.
                var sql = "INSERT INTO [" + tableName.TableName + "] (" + columnNames + ") VALUES (" + @params + ") ; Select last_insert_rowid() as [identity] ";

                using (var command = new SQLiteCommand(sql, _connection))
                {
                    sqlParams.ForEach(p => command.Parameters.Add(p));
                    var rowId = command.ExecuteScalar();
                    if (primaryProp != null && rowId != null)
                    {
                        // rowId comes back as a long; it is converted to the key's own type.
                        primaryProp.SetValue(entity, Convert.ChangeType(rowId, primaryProp.PropertyType));
                    }
                }

            }
            catch (Exception ex)
            {
                LastException = ex;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Updates an object in its corresponding table
        /// </summary>
        /// <typeparam name="T">Type</typeparam>
        /// <param name="entity">Entity to save</param>
        /// <returns>Boolean</returns>
        public bool UpdateEntity<T>(T entity)
        {
            try
            {
                var tableName = typeof(T).GetCustomAttributes(typeof(DbTableNameAttribute), true).FirstOrDefault() as DbTableNameAttribute;
                if (tableName == null) return false;

                PropertyInfo[] properties = typeof(T).GetProperties();
                var columnNames = new System.Text.StringBuilder();
                var whereClause = "";
                string comma = "";
                var sqlParams = new List<SQLiteParameter>();

                foreach (var prop in properties)
                {
                    // Only properties with exactly one DbProperty attribute and no primary
                    // attribute go into SET.
                    if (prop.GetCustomAttributes(typeof(DbPropertyAttribute), false).Count() == 1 && !prop.GetCustomAttributes(typeof(DbPrimaryPropertyAttribute), false).Any())
                    {
                        var name = ((DbPropertyAttribute)prop.GetCustomAttributes(typeof(DbPropertyAttribute), false).FirstOrDefault()).ColumnName;
                        var val = prop.GetValue(entity, null);
                        columnNames.Append(comma + "[" + name + "]=@" + name);
                        comma = ", ";
                        sqlParams.Add(new SQLiteParameter(name, val));
                    }
                    // The first primary-key property found gives the WHERE clause; later ones are
                    // ignored.
                    if (whereClause == "" && prop.GetCustomAttributes(typeof(DbPrimaryPropertyAttribute), false).Count() == 1)
                    {
                        var name = ((DbPrimaryPropertyAttribute)prop.GetCustomAttributes(typeof(DbPrimaryPropertyAttribute), false).FirstOrDefault()).ColumnName;
                        var val = prop.GetValue(entity, null);
                        whereClause = "[" + name + "]=@" + name;
                        sqlParams.Add(new SQLiteParameter(name, val));
                    }
                }

                // With no primary-key property the SQL ends in an empty WHERE and fails to run,
                // returning false.
                var sql = "UPDATE [" + tableName.TableName + "] SET " + columnNames.ToString() + " WHERE " + whereClause;

                using (var command = new SQLiteCommand(sql, _connection))
                {
                    sqlParams.ForEach(p => command.Parameters.Add(p));
                    // Success does not mean a row changed; a key matching nothing still returns
                    // true.
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                LastException = ex;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Deletes an object in its corresponding table
        /// </summary>
        /// <typeparam name="T">Type</typeparam>
        /// <param name="entity">Entity to delete</param>
        /// <returns>Boolean</returns>
        public bool DeleteEntity<T>(T entity)
        {
            try
            {
                var tableName = typeof(T).GetCustomAttributes(typeof(DbTableNameAttribute), true).FirstOrDefault() as DbTableNameAttribute;
                if (tableName == null) return false;

                PropertyInfo[] properties = typeof(T).GetProperties();
                var whereClause = "";
                var sqlParams = new List<SQLiteParameter>();
                PropertyInfo primaryProp = null;

                foreach (var prop in properties)
                {
                    if (whereClause == "" && prop.GetCustomAttributes(typeof(DbPrimaryPropertyAttribute), false).Count() == 1)
                    {
                        var name = ((DbPrimaryPropertyAttribute)prop.GetCustomAttributes(typeof(DbPrimaryPropertyAttribute), false).FirstOrDefault()).ColumnName;
                        var val = prop.GetValue(entity, null);
                        whereClause = "[" + name + "]=@" + name;
                        sqlParams.Add(new SQLiteParameter(name, val));
                        primaryProp = prop;
                        break;
                    }
                }

                var sql = "DELETE FROM [" + tableName.TableName + "] WHERE " + whereClause;

                using (var command = new SQLiteCommand(sql, _connection))
                {
                    sqlParams.ForEach(p => command.Parameters.Add(p));
                    command.ExecuteNonQuery();
                }
                // The key is set to -1, in the key's own type, after the delete to mark the entity
                // as removed; with no primary-key property this line throws after the statement
                // has run.
                primaryProp.SetValue(entity, Convert.ChangeType(-1, primaryProp.PropertyType));
            }
            catch (Exception ex)
            {
                LastException = ex;
                return false;
            }
            return true;
        }
    }
}
