/*
 * Wraps one temporary catalogue database for a test. The constructor makes a temp folder, builds a
 * service provider and opens a DBProvider on the file. Dispose closes everything and removes the
 * folder. A test can call Close and then Open to reopen the same file through a new provider. The
 * static Scalar, Text and Execute helpers each open their own unpooled connection, so tests can
 * read or change any database file alongside the provider's connection.
 */
using elvezo.Database;
using elvezo.Database.Domain.Entities;
using elvezo.Database.Domain.Interfaces;
using elvezo.Database.Infrastructure;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Database.Tests;

/// <summary>
/// A catalogue file in a temp folder, opened through the app's own DI set-up (as App.ConfigureService
/// does) and closed as App.UnConfigureService does; the folder goes on Dispose.
/// </summary>
public sealed class Catalogue : IDisposable
{
    public string Folder { get; }
    public string Path { get; }
    /// <summary>
    /// Open replaces Db, so each reopen gets a new provider instance.
    /// </summary>
    public DBProvider Db { get; private set; }
    private ServiceProvider _provider;

    public Catalogue(string name = "catalogue.db")
    {
        Folder = Directory.CreateTempSubdirectory("elvezo-db-").FullName;
        // System.IO.Path is spelled out because the Path property hides the type inside this
        // class.
        Path = System.IO.Path.Combine(Folder, name);
        Open();
    }

    public void Open()
    {
        var services = new ServiceCollection();
        services.AddDatabase(Path);
        services.AddServices();
        // DBProvider is registered as transient, so each resolve builds a new instance; Open
        // resolves it once per service provider.
        services.AddTransient(typeof(DBProvider));
        _provider = services.BuildServiceProvider();
        Db = _provider.GetRequiredService<DBProvider>();
        Db.Open(Path);
    }

    public void Close()
    {
        // Closes the provider's connection, then disposes the IUnitOfWork resolved from the
        // provider, and only then disposes the provider itself. The cast requires that IUnitOfWork
        // resolve to a UnitOfWork.
        Db.Close();
        ((UnitOfWork)_provider.GetService(typeof(IUnitOfWork))).Dispose();
        _provider.Dispose();
    }

    public string File(string name) => System.IO.Path.Combine(Folder, name);

    /// <summary>
    /// path is derived from folder and filename; all other fields keep their defaults.
    /// </summary>
    public static Sound NewSound(string folder, string filename, string description, string category = "")
    {
        return new Sound
        {
            folder = folder,
            filename = filename,
            path = System.IO.Path.Combine(folder, filename),
            description = description,
            category = category,
        };
    }

    /// <summary>Adds the sounds in one batch, as the import worker does.</summary>
    public async Task AddSounds(params Sound[] sounds)
    {
        // One transaction wraps every add, so the sounds are committed together.
        Db.BeginTransaction();
        foreach (var sound in sounds)
        {
            await Db.AddSound(sound);
        }
        Db.CommitTransaction();
    }

    public static long Scalar(string dbPath, string sql)
    {
        // Unpooled, so the file is released as soon as the helper returns.
        using var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dbPath, Pooling = false }.ToString());
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        // Convert.ToInt64 turns the scalar result, such as a count(*) value, into a long.
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    public static string Text(string dbPath, string sql)
    {
        using var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dbPath, Pooling = false }.ToString());
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        return (string)cmd.ExecuteScalar();
    }

    public static void Execute(string dbPath, string sql)
    {
        using var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dbPath, Pooling = false }.ToString());
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    public void Dispose()
    {
        Close();
        // An IOException, for instance from a file still in use, is swallowed and leaves the
        // folder behind.
        try
        {
            Directory.Delete(Folder, true);
        }
        catch (IOException)
        {
        }
    }
}
