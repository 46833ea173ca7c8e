using System.IO;
using Microsoft.Data.Sqlite;

/// <summary>
/// The data the code works in sits beside its working folder (../BIWebIAdb). Each database whose schema
/// ships under Data/schema (as NAME.sql) is made there from that schema when it is missing.
/// </summary>
public static class DataFolder
{
    public static void Ensure(string contentRoot)
    {
        string folder = Path.Combine(Directory.GetCurrentDirectory(), "..", "BIWebIAdb");
        Directory.CreateDirectory(folder);
        foreach (string schema in Directory.GetFiles(Path.Combine(contentRoot, "Data", "schema"), "*.sql"))
        {
            string database = Path.Combine(folder, Path.GetFileNameWithoutExtension(schema));
            if (File.Exists(database))
                continue;
            using var connection = new SqliteConnection("Data Source=" + database);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = File.ReadAllText(schema);
            command.ExecuteNonQuery();
        }
    }
}
