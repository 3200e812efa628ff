using System;
using System.IO;
using elvezo.Database;
using elvezo.Database.Domain.Interfaces;
using elvezo.Database.Infrastructure;
using Microsoft.Extensions.DependencyInjection;

namespace AppServices.Tests;

/// <summary>
/// A catalogue in a temp folder, opened as App.ConfigureService opens it and closed as
/// App.UnConfigureService closes it; the folder goes on Dispose.
/// </summary>
public sealed class Catalogue : IDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("elvezo-cat-").FullName;
    public DBProvider Db { get; }
    private readonly ServiceProvider _services;

    public Catalogue()
    {
        string path = Path.Combine(Folder, "catalogue.db");
        var services = new ServiceCollection();
        services.AddDatabase(path);
        services.AddServices();
        services.AddTransient(typeof(DBProvider));
        _services = services.BuildServiceProvider();
        Db = _services.GetRequiredService<DBProvider>();
        Db.Open(path);
    }

    public void Dispose()
    {
        Db.Close();
        ((UnitOfWork)_services.GetService(typeof(IUnitOfWork))).Dispose();
        _services.Dispose();
        Directory.Delete(Folder, true);
    }
}
