/*
 * Creates or opens a per-user SQLite file in the application's base directory and makes sure its
 * two tables exist. InitializeDatabase overwrites the static path and connection string, so these
 * fields afterwards point at the last user it was called for. Errors are logged rather than
 * thrown, so callers cannot tell from the call alone whether the schema exists.
 */
using CommonAPI;
using System;
using System.Data.SQLite;
using System.IO;
using System.Security.Cryptography;

namespace Solrevo.Office365Backup.Models
{
    public class DatabaseHandler
    {

        /// <summary>
        /// These defaults are shared by all callers and are replaced by InitializeDatabase.
        /// </summary>
        static string dbpath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "backupMetadata.db");
        static string connectionString = $"Data Source={dbpath};";
        public static void InitializeDatabase(string UserName, LogGenerator logger)
        {
            try
            {
                // For example, UserName "user1" gives BackupMetadata_user1.db. The name is
                // inserted into the file name as given.
                dbpath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BackupMetadata_" + UserName + ".db");
                connectionString = $"Data Source={dbpath}";

                // CreateFile only makes an empty file. The CREATE TABLE IF NOT EXISTS statements
                // add the schema, so repeated calls leave existing data intact.
                if (!File.Exists(dbpath))
                {
                    SQLiteConnection.CreateFile(dbpath);
                    logger.WriteLog("New SQLite Database created successfully.", 32, "InitializeDatabase");
                }

                using (var connection = new SQLiteConnection(connectionString))
                {
                    connection.Open();
                    string query = @"
                -- 1. Folders Table
                CREATE TABLE IF NOT EXISTS Folders (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    UserId TEXT,
                    FolderName TEXT,
                    FolderId TEXT UNIQUE,
                    ChildFolderId TEXT
                );

                -- 2. Items/Emails Table (Foreign Key linked to FolderId)
                CREATE TABLE IF NOT EXISTS FolderItems (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    FolderId TEXT,
                    ItemId TEXT,
                    Subject TEXT,
                    FOREIGN KEY (FolderId) REFERENCES Folders(FolderId)
                );";

                    using (var cmd = new SQLiteCommand(query, connection))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged, and the exception does not reach the caller.
                logger.WriteLog("[Database Init Error]: " + ex.Message, 66, "InitializeDatabase");
            }
        }
    }
}
