/*
 * Caches search hits in one SQLite table keyed on (Query, URL). The constructor creates the table
 * when it is missing, and every method opens its own connection. A batch is written in one
 * transaction with INSERT OR REPLACE, and reads return a query's rows in rowid order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace SolbeTia.Core.Services
{
    /// <summary>
    /// Keeps search results per query in an SQLite file; a URL saved again for the same query
    /// replaces the stored row.
    /// </summary>
    public class SearchCacheRepository
    {
        /// <summary>
        /// These are the fifteen stored fields in one order that both methods rely on. Saving fills
        /// them after Query as $p1 to $p15, and reading takes them by index 0 to 14. Reordering the
        /// names without updating both places puts values in the wrong properties.
        /// </summary>
        private const string Columns = "URL, Title, Uploader, Views, Duration, Tags, UploadDate, Category, Artist, Album, "
            + "Track, LikeCount, DislikeCount, ThumbnailUrl, Channel";

        private readonly string _connectionString;

        public SearchCacheRepository(string dbPath)
        {
            // The builder quotes the path, so a path containing ';' or '=' cannot break the
            // connection string.
            _connectionString = new SqliteConnectionStringBuilder { DataSource = dbPath }.ToString();

            using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            // The composite key lets the same URL be cached under several queries, but only once
            // per query.
            command.CommandText = @"CREATE TABLE IF NOT EXISTS SearchResults (
                Query TEXT NOT NULL, URL TEXT NOT NULL, Title TEXT, Uploader TEXT, Views INTEGER, Duration TEXT,
                Tags TEXT, UploadDate TEXT, Category TEXT, Artist TEXT, Album TEXT, Track TEXT, LikeCount INTEGER,
                DislikeCount INTEGER, ThumbnailUrl TEXT, Channel TEXT, PRIMARY KEY (Query, URL))";
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Wraps the single result in a one-item list, so it takes the same transactional path as a
        /// batch.
        /// </summary>
        public Task SaveSearchResultAsync(string query, YtSearchResult result) =>
            SaveSearchResultsBatchAsync(query, new List<YtSearchResult> { result });

        public async Task SaveSearchResultsBatchAsync(string query, List<YtSearchResult> results)
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();
            // All rows of a batch commit together. If any insert throws, Commit is never reached,
            // and disposing the transaction rolls the whole batch back. An empty list commits an
            // empty transaction.
            using var transaction = connection.BeginTransaction();
            foreach (var result in results)
            {
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                // $p0 is the query. Tags is stored as JSON, and a null list becomes "[]", so
                // column 5 always holds a parsable array when read back.
                var values = new object[]
                {
                    query, result.URL, result.Title, result.Uploader, result.Views, result.Duration,
                    JsonSerializer.Serialize(result.Tags ?? new List<string?>()), result.UploadDate, result.Category,
                    result.Artist, result.Album, result.Track, result.LikeCount, result.DislikeCount, result.ThumbnailUrl,
                    result.Channel
                };
                // A REPLACE deletes the old row and inserts a new one with a new rowid. A re-saved
                // hit therefore moves to the end of the ORDER BY rowid listing.
                command.CommandText = $"INSERT OR REPLACE INTO SearchResults (Query, {Columns}) VALUES "
                    + $"({string.Join(", ", values.Select((_, i) => "$p" + i))})";
                // A null value is bound as DBNull.Value, which is stored as SQL NULL.
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("$p" + i, values[i] ?? DBNull.Value);
                await command.ExecuteNonQueryAsync();
            }
            transaction.Commit();
        }

        public async Task<List<YtSearchResult>> GetCachedResultsAsync(string query)
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();
            using var command = connection.CreateCommand();
            // rowid follows insertion order, so results come back in the order they were saved,
            // apart from replaced rows.
            command.CommandText = $"SELECT {Columns} FROM SearchResults WHERE Query = $query ORDER BY rowid";
            command.Parameters.AddWithValue("$query", query);

            var results = new List<YtSearchResult>();
            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // URL, Views, Tags, LikeCount and DislikeCount are read without a null check. The
                // save path writes them from a non-null key, value types and serialized JSON.
                results.Add(new YtSearchResult
                {
                    URL = reader.GetString(0),
                    Title = Text(reader, 1),
                    Uploader = Text(reader, 2),
                    Views = reader.GetInt64(3),
                    Duration = Text(reader, 4),
                    Tags = JsonSerializer.Deserialize<List<string?>>(reader.GetString(5)),
                    UploadDate = Text(reader, 6),
                    Category = Text(reader, 7),
                    Artist = Text(reader, 8),
                    Album = Text(reader, 9),
                    Track = Text(reader, 10),
                    LikeCount = reader.GetInt32(11),
                    DislikeCount = reader.GetInt32(12),
                    ThumbnailUrl = Text(reader, 13),
                    Channel = Text(reader, 14)
                });
            }
            return results;
        }

        /// <summary>
        /// Maps SQL NULL to a null string for the nullable text columns.
        /// </summary>
        private static string Text(SqliteDataReader reader, int column) => reader.IsDBNull(column) ? null : reader.GetString(column);
    }
}
