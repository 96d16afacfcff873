using Dashboard.Shared.DataHandler;
using Xunit;

// SqliteDataHandler keeps its database path in static fields, so tests must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dashboard.Tests
{
    /// <summary>
    /// Points SqliteDataHandler at a new, empty folder under the system's temporary folder.
    /// </summary>
    internal static class TestDatabase
    {
        /// <summary>
        /// No test touches the user's own database, even one that never asks for a folder.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void UseTemporaryFolderFromTheStart() => UseNewFolder();

        public static string UseNewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "dashboard-tests", Guid.NewGuid().ToString("N"));
            SqliteDataHandler.baseDirectory = folder;
            SqliteDataHandler.dbFile = Path.Combine(folder, "dat.db");
            SqliteDataHandler.connectionString = $"Data Source={SqliteDataHandler.dbFile}";
            return folder;
        }

        public static SqliteDataHandler Create()
        {
            UseNewFolder();
            return new SqliteDataHandler();
        }
    }
}
