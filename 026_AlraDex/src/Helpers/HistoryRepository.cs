/*
 * Reads and writes the model history table in MySQL through MySqlConnector, opening a connection
 * from SqlHelper.Connection on each call. InitializeSchema makes sure the table exists and then
 * adds two indexes on a best-effort basis. SaveEntries inserts a list of entries as one multi-row
 * insert inside a transaction. QueryEntries, QueryColumnValues and QueryElementsById build
 * where-clauses from HistorySql fragments and bind the filter values as parameters.
 * TryProcessWithRetry gives one open connection, wrapped in MySqlRetryStore, to
 * HistoryRetention.Run to remove old rows. SaveEntries and QueryEntries pass database errors on to
 * the caller, while the index, lookup and element queries swallow them.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Threading;
using MySqlConnector;
using AlraDex.Core.Db;

namespace Helpers
{
    /// <summary>
    /// MySQL access for the model history table.
    /// </summary>
    public static class HistoryRepository
    {
        public const string SettingsFile = "model-history.xml";
        public const string ModelCategoryIndex = "ix_model_category";

        /// <summary>
        /// Makes sure the history table exists, then adds the indexes the add-in needs when
        /// they are missing.
        /// </summary>
        public static SchemaInitResult InitializeSchema( DbSettings settings )
        {
            // SqlHelper.Ensure creates or checks the table from SchemaDefinitions.History(). The
            // indexes are attempted only when it reports Ok, because an index needs its table.
            SchemaInitResult result = SqlHelper.Ensure( settings, SchemaDefinitions.History() );
            if ( result.Ok )
            {
                CreateMissingIndexes( settings, result );
            }
            return result;
        }

        /// <summary>
        /// Adds each of the add-in's indexes that does not exist yet under its name.
        /// </summary>
        private static void CreateMissingIndexes( DbSettings settings, SchemaInitResult result )
        {
            // Each index is checked and created separately, so a failure on the first does not
            // stop the second.
            CreateIndexIfAbsent( settings, result, HistorySql.ModelTimeIndex(), HistorySql.ModelTimeIndexColumns() );
            CreateIndexIfAbsent( settings, result, HistorySql.UserTimeIndex(), HistorySql.UserTimeIndexColumns() );
        }

        private static void CreateIndexIfAbsent(
            DbSettings settings, SchemaInitResult result, string indexName, string firstColumn )
        {
            // Best effort: if the check or the creation fails, storage simply works a little
            // more slowly - that must not turn into a failed save.
            try
            {
                // Each index attempt opens its own connection, so a broken connection during one
                // attempt does not carry over into the next.
                using ( MySqlConnection connection = new MySqlConnection( SqlHelper.Connection( settings, true ) ) )
                {
                    connection.Open();

                    using ( MySqlCommand check = new MySqlCommand( HistorySql.IndexExistsSql(), connection ) )
                    {
                        // The existence check binds the database name, the table name and the
                        // index name, using parameter names that HistorySql also uses elsewhere
                        // for other values.
                        check.Parameters.AddWithValue( HistorySql.ModelParameter(), settings.Database );
                        check.Parameters.AddWithValue( HistorySql.TypeParameter(), HistorySql.TableName() );
                        check.Parameters.AddWithValue( HistorySql.IndexParameter(), indexName );
                        // A count above zero means an index with this name already exists. Nothing
                        // is created and nothing is recorded in the result.
                        if ( Convert.ToInt64( check.ExecuteScalar() ) > 0 )
                        {
                            return;
                        }
                    }

                    // Index and column names are joined into the statement text because
                    // identifiers cannot be SQL parameters. In this method they come only from
                    // HistorySql.
                    using ( MySqlCommand command = new MySqlCommand(
                        HistorySql.AddIndexStart() + indexName + HistorySql.AddIndexColumns() + firstColumn, connection ) )
                    {
                        command.ExecuteNonQuery();
                    }

                    // Only an index that was actually created here is listed in the result's
                    // IndexesAdded.
                    result.IndexesAdded.Add( HistorySql.IndexAddedPrefix() + indexName );
                }
            }
            catch
            {
                // Read-only account or similar: the index is an optimization, not a requirement.
            }
        }

        /// <summary>Inserts a batch of rows in a single command. No-op for an empty list.</summary>
        public static void SaveEntries( DbSettings settings, IList<HistoryEntry> entries )
        {
            // Missing or incomplete settings, and a null or empty list, return before any
            // connection is opened.
            if ( settings == null || !settings.IsFilled || entries == null || entries.Count == 0 )
            {
                return;
            }

            using ( MySqlConnection connection = new MySqlConnection( SqlHelper.Connection( settings, true ) ) )
            {
                connection.Open();
                // The whole list goes through one statement in one transaction. If ExecuteNonQuery
                // throws, Commit is never reached and disposing the uncommitted transaction rolls
                // it back, so a list is stored completely or not at all, and the exception reaches
                // the caller.
                using ( MySqlTransaction tx = connection.BeginTransaction() )
                {
                    StringBuilder sql = new StringBuilder( HistorySql.InsertStart() );
                    MySqlCommand cmd = new MySqlCommand { Connection = connection, Transaction = tx };

                    for ( int i = 0; i < entries.Count; i++ )
                    {
                        // The row index is appended to every parameter name, so row 0 uses names
                        // ending in 0 and row 1 names ending in 1. A comma goes before every row
                        // except the first, giving one VALUES list for all rows.
                        if ( i > 0 ) sql.Append( ',' );
                        sql.Append( HistorySql.ValuesMoment() ).Append( i )
                           .Append( HistorySql.ValuesUser() ).Append( i )
                           .Append( HistorySql.ValuesModel() ).Append( i )
                           .Append( HistorySql.ValuesAction() ).Append( i )
                           .Append( HistorySql.ValuesElementId() ).Append( i )
                           .Append( HistorySql.ValuesCategory() ).Append( i )
                           .Append( HistorySql.ValuesType() ).Append( i )
                           .Append( HistorySql.ValuesElementName() ).Append( i )
                           .Append( HistorySql.ValuesLevel() ).Append( i )
                           .Append( HistorySql.ValuesWorkset() ).Append( i )
                           .Append( HistorySql.ValuesOperation() ).Append( i ).Append( ')' );

                        HistoryEntry entry = entries[i];
                        // Texts are cut to 190 or 255 characters by Truncate, and null texts are
                        // stored as empty strings. The moment is bound as it is, with no UTC
                        // conversion in this method.
                        cmd.Parameters.AddWithValue( HistorySql.MomentParameter() + i, entry.MomentUtc );
                        cmd.Parameters.AddWithValue( HistorySql.UserParameter() + i, Truncate( entry.UserName, 190 ) );
                        cmd.Parameters.AddWithValue( HistorySql.ModelParameter() + i, Truncate( entry.ModelName, 255 ) );
                        cmd.Parameters.AddWithValue( HistorySql.ActionParameter() + i, (int)entry.Action );
                        cmd.Parameters.AddWithValue( HistorySql.ElementIdParameter() + i, entry.ElementId );
                        cmd.Parameters.AddWithValue( HistorySql.CategoryParameter() + i, Truncate( entry.Category, 190 ) );
                        cmd.Parameters.AddWithValue( HistorySql.TypeParameter() + i, Truncate( entry.TypeName, 255 ) );
                        cmd.Parameters.AddWithValue( HistorySql.ElementNameParameter() + i, Truncate( entry.ElementName, 255 ) );
                        cmd.Parameters.AddWithValue( HistorySql.LevelParameter() + i, Truncate( entry.LevelName, 190 ) );
                        cmd.Parameters.AddWithValue( HistorySql.WorksetParameter() + i, Truncate( entry.WorksetName, 190 ) );
                        cmd.Parameters.AddWithValue( HistorySql.OperationParameter() + i, Truncate( entry.Operation, 255 ) );
                    }

                    // Each entry adds eleven parameters, so a list of 500 entries sends 5,500
                    // parameters in one command.
                    cmd.CommandText = sql.ToString();
                    cmd.ExecuteNonQuery();
                    tx.Commit();
                }
            }
        }

        /// <summary>
        /// Entries that match the filter, at most the filter's limit (at least one).
        /// </summary>
        public static List<HistoryEntry> QueryEntries( DbSettings settings, HistoryFilter query )
        {
            List<HistoryEntry> entries = new List<HistoryEntry>();
            // Missing settings give an empty list. This method has no try/catch, however, so a
            // connection or SQL failure is thrown to the caller.
            if ( settings == null || !settings.IsFilled )
            {
                return entries;
            }

            // A null filter is replaced by a default HistoryFilter, and its limit is then clamped
            // like any other.
            query = query ?? new HistoryFilter();

            List<string> where = new List<string>();
            MySqlCommand cmd = new MySqlCommand();
            // Conditions and their parameters are collected side by side. The model condition
            // comes first, followed by the time, user, category, type, action and element
            // conditions, each added only when its value is present and, for text, not blank.
            AppendCommonFilters( where, cmd, query );

            if ( query.FromUtc.HasValue )
            {
                AddFilter( where, cmd, HistorySql.FromMomentFilter(), HistorySql.FromMomentParameter(), query.FromUtc.Value );
            }
            if ( query.ToUtc.HasValue )
            {
                AddFilter( where, cmd, HistorySql.ToMomentFilter(), HistorySql.ToMomentParameter(), query.ToUtc.Value );
            }
            if ( !string.IsNullOrWhiteSpace( query.UserName ) )
            {
                AddFilter( where, cmd, HistorySql.UserFilter(), HistorySql.UserFilterParameter(), query.UserName );
            }
            if ( !string.IsNullOrWhiteSpace( query.Category ) )
            {
                AddFilter( where, cmd, HistorySql.CategoryFilter(), HistorySql.CategoryFilterParameter(), query.Category );
            }
            if ( !string.IsNullOrWhiteSpace( query.TypeName ) )
            {
                AddFilter( where, cmd, HistorySql.TypeFilter(), HistorySql.TypeFilterParameter(), query.TypeName );
            }
            if ( query.Action.HasValue )
            {
                AddFilter( where, cmd, HistorySql.ActionFilter(), HistorySql.ActionFilterParameter(), (int)query.Action.Value );
            }
            if ( query.ElementId.HasValue )
            {
                AddFilter( where, cmd, HistorySql.ElementFilter(), HistorySql.ElementFilterParameter(), query.ElementId.Value );
            }

            string sql = HistorySql.SelectWherePrefix();
            if ( where.Count > 0 )
            {
                sql += HistorySql.WhereJoin() + string.Join( HistorySql.WhereSeparator(), where );
            }
            // The limit is appended as a number rather than bound as a parameter. Math.Max turns a
            // zero or negative limit into 1.
            sql += HistorySql.SelectOrderPrefix() + Math.Max( 1, query.Limit );

            using ( MySqlConnection connection = new MySqlConnection( SqlHelper.Connection( settings, true ) ) )
            {
                connection.Open();
                cmd.Connection = connection;
                cmd.CommandText = sql;

                using ( MySqlDataReader reader = cmd.ExecuteReader() )
                {
                    while ( reader.Read() )
                    {
                        // Columns are read by position, so the select list from SelectWherePrefix
                        // must keep this order: id, moment, user, model, action, element id,
                        // category, type, element name, level, workset, operation. The moment is
                        // marked Utc because the value read back carries no kind.
                        entries.Add( new HistoryEntry
                        {
                            Id = reader.GetInt64( 0 ),
                            MomentUtc = DateTime.SpecifyKind( reader.GetDateTime( 1 ), DateTimeKind.Utc ),
                            UserName = reader.GetString( 2 ),
                            ModelName = reader.GetString( 3 ),
                            Action = (ChangeKind)reader.GetInt32( 4 ),
                            ElementId = reader.GetInt64( 5 ),
                            Category = reader.GetString( 6 ),
                            TypeName = reader.GetString( 7 ),
                            ElementName = reader.GetString( 8 ),
                            LevelName = reader.GetString( 9 ),
                            WorksetName = reader.GetString( 10 ),
                            Operation = reader.GetString( 11 )
                        } );
                    }
                }
            }

            return entries;
        }

        /// <summary>
        /// Adds the model filter to a query's where-clause. When a local model name is also
        /// given and differs from the model name, rows under either name match; otherwise the
        /// single exact filter is used.
        /// </summary>
        private static void AppendCommonFilters(
            List<string> where, MySqlCommand cmd, HistoryFilter query )
        {
            // A blank model name adds no model condition, so the query covers every model.
            if ( string.IsNullOrWhiteSpace( query.ModelName ) )
            {
                return;
            }

            // The model parameter is added before the branch because both forms of the condition
            // use it.
            cmd.Parameters.AddWithValue( HistorySql.ModelFilterParameter(), query.ModelName );

            // When no local name is given, or ModelNames.NamesMatch reports the two names as
            // matching, only the exact model condition is used. Otherwise a second parameter is
            // bound and the combined condition matches rows stored under either name.
            if ( string.IsNullOrWhiteSpace( query.LocalModelName )
                || ModelNames.NamesMatch( query.ModelName, query.LocalModelName ) )
            {
                where.Add( HistorySql.ModelFilter() );
                return;
            }

            cmd.Parameters.AddWithValue( HistorySql.LocalModelFilterParameter(), query.LocalModelName );
            where.Add( HistorySql.ModelOrLocalModelFilter() );
        }

        /// <summary>
        /// Distinct values of one of the allowed columns, for a lookup control. Returns an
        /// empty list when the column is not allowed or the server is unreachable - the lookup
        /// control is optional decoration.
        /// </summary>
        public static List<string> QueryColumnValues( DbSettings settings, string distinctColumn, HistoryFilter scope )
        {
            List<string> names = new List<string>();

            if ( settings == null || !settings.IsFilled )
            {
                return names;
            }

            scope = scope ?? new HistoryFilter();

            // The column name is joined into the SQL text, so it is first checked against these
            // four HistorySql column names. Any other name gives an empty list without contacting
            // the server.
            if ( !new[] { HistorySql.UserColumn(), HistorySql.CategoryColumn(), HistorySql.TypeColumn(), HistorySql.ModelColumn() }
                .Contains( distinctColumn ) )
            {
                return names;
            }

            List<string> where = new List<string>();
            MySqlCommand cmd = new MySqlCommand();
            // When models themselves are listed, the model condition is skipped so that every
            // model name is offered. For the other columns the lookup is limited to the filter's
            // model.
            if ( distinctColumn != HistorySql.ModelColumn() )
            {
                AppendCommonFilters( where, cmd, scope );
            }

            // Only the model and the time range of the scope narrow the lookup. Its user,
            // category, type, action and element values are not used here.
            if ( scope.FromUtc.HasValue )
            {
                where.Add( HistorySql.FromMomentFilter() );
                cmd.Parameters.AddWithValue( HistorySql.FromMomentParameter(), scope.FromUtc.Value );
            }
            if ( scope.ToUtc.HasValue )
            {
                where.Add( HistorySql.ToMomentFilter() );
                cmd.Parameters.AddWithValue( HistorySql.ToMomentParameter(), scope.ToUtc.Value );
            }

            string sql = HistorySql.DistinctStart() + distinctColumn + HistorySql.DistinctFrom();
            if ( where.Count > 0 )
            {
                sql += HistorySql.WhereJoin() + string.Join( HistorySql.WhereSeparator(), where );
            }
            sql += HistorySql.DistinctSuffix();

            try
            {
                using ( MySqlConnection connection = new MySqlConnection( SqlHelper.Connection( settings, true ) ) )
                {
                    connection.Open();
                    // The command, whose parameters were attached before the connection existed,
                    // is disposed when this block ends.
                    using ( cmd )
                    {
                        cmd.Connection = connection;
                        cmd.CommandText = sql;

                        using ( MySqlDataReader reader = cmd.ExecuteReader() )
                        {
                            while ( reader.Read() )
                            {
                                // NULL and blank values are dropped, so the list holds only names
                                // that can be shown.
                                string name = reader.IsDBNull( 0 ) ? null : reader.GetString( 0 );
                                if ( !string.IsNullOrWhiteSpace( name ) )
                                {
                                    names.Add( name );
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                // Lookup values are a convenience - never block the window on them.
            }

            return names;
        }

        /// <summary>
        /// Current category, type, name, level and workset for the given elements, keyed by id.
        /// At most four distinct search terms and 500 positive ids are used. Any failure
        /// returns whatever was gathered so far.
        /// </summary>
        public static Dictionary<long, HistoryEntry> QueryElementsById(
            DbSettings settings, IList<string> searchTerms, ICollection<long> elementIds )
        {
            Dictionary<long, HistoryEntry> result = new Dictionary<long, HistoryEntry>();

            if ( settings == null || !settings.IsFilled || elementIds == null || elementIds.Count == 0 )
            {
                return result;
            }

            // A statement always needs at least one search term inside its IN ( ), so an
            // empty list must never produce "IN ()".
            List<string> terms = (searchTerms ?? new List<string>())
                .Select( t => t ?? string.Empty ).Distinct( StringComparer.OrdinalIgnoreCase ).Take( 4 )
                .ToList();
            // Example: the terms A, a and null become A and an empty string, because the
            // case-insensitive Distinct keeps the first spelling. A null or empty list of terms
            // ends up as a single empty term.
            if ( terms.Count == 0 )
            {
                terms.Add( string.Empty );
            }

            // Only positive ids are kept, duplicates are removed and the first 500 are taken, so
            // the ids 7, -1, 7 and 3 become 7 and 3. If none remain, the method returns before any
            // SQL is built.
            List<long> ids = elementIds.Where( id => id > 0 ).Distinct().Take( 500 ).ToList();
            if ( ids.Count == 0 )
            {
                return result;
            }

            // Ids are written into the statement as plain numbers. Each term gets a parameter
            // named with the moment prefix plus its index, so term 0 binds to MomentParameter()
            // followed by 0, and these names must match the ones added below.
            string sql = HistorySql.CurrentElementsStart()
                + string.Join( HistorySql.ListSeparator(), terms.Select( ( t, i ) => HistorySql.MomentParameter() + i ) )
                + HistorySql.CurrentElementsIdsStart()
                + string.Join( HistorySql.ListSeparator(), ids )
                + HistorySql.CurrentElementsEnd();

            try
            {
                using ( MySqlConnection connection = new MySqlConnection( SqlHelper.Connection( settings, true ) ) )
                {
                    connection.Open();
                    using ( MySqlCommand cmd = new MySqlCommand( sql, connection ) )
                    {
                        for ( int i = 0; i < terms.Count; i++ )
                        {
                            cmd.Parameters.AddWithValue( HistorySql.MomentParameter() + i, terms[i] );
                        }
                        using ( MySqlDataReader reader = cmd.ExecuteReader() )
                        {
                            while ( reader.Read() )
                            {
                                // A later row for the same id overwrites an earlier one. Only the
                                // five descriptive fields are filled, and the other fields of each
                                // entry keep their defaults.
                                result[reader.GetInt64( 0 )] = new HistoryEntry
                                {
                                    Category = reader.GetString( 1 ),
                                    TypeName = reader.GetString( 2 ),
                                    ElementName = reader.GetString( 3 ),
                                    LevelName = reader.GetString( 4 ),
                                    WorksetName = reader.GetString( 5 )
                                };
                            }
                        }
                    }
                }
            }
            catch
            {
                // Lookup values are a convenience.
            }

            return result;
        }

        /// <summary>
        /// Runs the retention pass over the history table for rows older than the cutoff
        /// derived from <paramref name="days"/>, retrying transient MySQL errors. A connection
        /// that cannot be opened is reported as an error.
        /// </summary>
        public static HistoryRetention.RunResult TryProcessWithRetry( DbSettings settings, int days )
        {
            // A cutoff of DateTime.MinValue from HistoryRetention.Cutoff is treated like missing
            // settings: the result reports a finished run in which nothing was done.
            DateTime cutoff = HistoryRetention.Cutoff( DateTime.UtcNow, days );
            if ( settings == null || !settings.IsFilled || cutoff == DateTime.MinValue )
            {
                return new HistoryRetention.RunResult { Finished = true };
            }

            using ( MySqlConnection connection = new MySqlConnection( SqlHelper.Connection( settings, true ) ) )
            {
                try
                {
                    // A failed open is returned as an error text made of the exception type name,
                    // a separator and the message, instead of being thrown.
                    connection.Open();
                }
                catch ( Exception ex )
                {
                    return new HistoryRetention.RunResult { Error = ex.GetType().Name + HistorySql.ErrorSeparator() + ex.Message };
                }

                // The one open connection serves the whole run and is disposed after Run returns.
                // Run receives the clock and the pause as delegates, and Thread.Sleep blocks the
                // calling thread during each pause. Only a MySqlException whose numeric error code
                // HistoryRetention.IsTransientError accepts counts as transient.
                return HistoryRetention.Run(
                    new MySqlRetryStore( connection ),
                    cutoff,
                    () => DateTime.UtcNow,
                    pause => Thread.Sleep( pause ),
                    ex => ex is MySqlException mySqlError && HistoryRetention.IsTransientError( (int)mySqlError.ErrorCode ) );
            }
        }

        /// <summary>
        /// AddWithValue takes the MySQL type from the .NET value, so moments bind as DateTime, the
        /// action as int and the element id as long.
        /// </summary>
        private static void AddFilter( List<string> where, MySqlCommand cmd, string condition, string parameter, object value )
        {
            where.Add( condition );
            cmd.Parameters.AddWithValue( parameter, value );
        }

        /// <summary>
        /// Null or empty text gives an empty string. Longer text keeps its first length characters,
        /// so a 300-character name with a limit of 255 keeps characters 0 to 254.
        /// </summary>
        private static string Truncate( string value, int length )
        {
            if ( string.IsNullOrEmpty( value ) ) return string.Empty;
            return value.Length <= length ? value : value.Substring( 0, length );
        }

        /// <summary>Retention store over an open connection to the history table.</summary>
        private sealed class MySqlRetryStore : HistoryRetention.IStore
        {
            /// <summary>
            /// The connection belongs to TryProcessWithRetry, which opens and disposes it. The
            /// store only runs commands on it, without a transaction of its own.
            /// </summary>
            private readonly MySqlConnection _conn;

            public MySqlRetryStore( MySqlConnection connection )
            {
                _conn = connection;
            }

            /// <summary>
            /// A null or DBNull scalar, returned when the query yields no value, becomes null. Any
            /// other value is converted to long.
            /// </summary>
            public long? FindLatestTicks( DateTime cutoff )
            {
                using ( MySqlCommand command = new MySqlCommand( HistoryRetention.LatestTicksSql( HistorySql.TableName() ), _conn ) )
                {
                    command.Parameters.AddWithValue( HistorySql.CutoffParameter(), cutoff );
                    object value = command.ExecuteScalar();
                    if ( value != null && !( value is DBNull ) )
                    {
                        return Convert.ToInt64( value );
                    }
                    return null;
                }
            }

            /// <summary>
            /// IdsInRangeSql builds the limit into the SQL text, while the id bounds and the cutoff
            /// are bound as parameters.
            /// </summary>
            public List<long> FindIdsInRange( long fromId, long toId, DateTime cutoff, int limit )
            {
                List<long> ids = new List<long>();
                using ( MySqlCommand command = new MySqlCommand( HistoryRetention.IdsInRangeSql( HistorySql.TableName(), limit ), _conn ) )
                {
                    command.Parameters.AddWithValue( HistorySql.FromIdParameter(), fromId );
                    command.Parameters.AddWithValue( HistorySql.ToIdParameter(), toId );
                    command.Parameters.AddWithValue( HistorySql.CutoffParameter(), cutoff );
                    using ( MySqlDataReader reader = command.ExecuteReader() )
                    {
                        while ( reader.Read() )
                        {
                            ids.Add( reader.GetInt64( 0 ) );
                        }
                    }
                }
                return ids;
            }

            /// <summary>
            /// DeleteSql places the id list into the statement. The return value is the number of
            /// rows the server reports as affected.
            /// </summary>
            public int DeleteByIds( IList<long> ids )
            {
                using ( MySqlCommand command = new MySqlCommand( HistoryRetention.DeleteSql( HistorySql.TableName(), ids ), _conn ) )
                {
                    return command.ExecuteNonQuery();
                }
            }
        }
    }
}
