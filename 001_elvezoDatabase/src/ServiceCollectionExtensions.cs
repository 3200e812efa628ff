/*
 * Wires the SQLite data layer and its entity services into a dependency-injection container.
 * AddDatabase turns a file path into a connection string and keeps it in the static
 * ConnectionString. It registers a singleton context factory, a transient context, a scoped Func
 * that creates contexts from that factory, a singleton DbFactory and a scoped IUnitOfWork. Both
 * context registrations attach a private interceptor that turns on SQLite extension loading as
 * each connection opens. AddServices registers the entity services as scoped, so services resolved
 * in one scope share that scope's IUnitOfWork.
 */
using System;
using elvezo.Database.Domain.Interfaces;
using elvezo.Database.Domain.Interfaces.Services;
using elvezo.Database.Infrastructure;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Sockets;
using elvezo.Database.Services;

namespace elvezo.Database;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Each AddDatabase call overwrites this with the string it built, so it holds the most recent
    /// one; it stays empty until the first call.
    /// </summary>
    public static string ConnectionString = "";
    /// <summary>
    /// Registers two ways to get a elvezoContext over the same SQLite file: a singleton factory
    /// and a transient context. Each context builds its own SqliteConnection from the same string.
    /// </summary>
    public static IServiceCollection AddDatabase(this IServiceCollection services, string connStr)
    {
        // connStr is used as the Data Source, a file path, not as a full connection string.
        // Pooling is off, so closing a connection closes the underlying SQLite connection instead
        // of returning it to the provider's pool.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = connStr,
            Pooling = false
        };
        var connectionString = builder.ToString();
        ConnectionString = connectionString;
        services.AddDbContextFactory<elvezoContext>(options =>
        {
            options.UseSqlite(connectionString).AddInterceptors(new EnableExtensionsInterceptor());
        }, ServiceLifetime.Singleton);
        services.AddDbContext<elvezoContext>(options =>
        {
            options.UseSqlite(connectionString).AddInterceptors(new EnableExtensionsInterceptor());
        }, ServiceLifetime.Transient, ServiceLifetime.Scoped);
        
        services.AddScoped(provider =>
        {
            // Each call of the returned Func creates a new context from the singleton factory, and
            // the caller must dispose it.
            Func<elvezoContext> contextFactory = ()=> provider.GetRequiredService<IDbContextFactory<elvezoContext>>().CreateDbContext();
            return contextFactory;
        });
        
        services.AddSingleton<DbFactory>();
        services.AddScoped<IUnitOfWork, UnitOfWork>();
        return services;
    }
    
    public static IServiceCollection AddServices(this IServiceCollection services)
    {
        return services.AddScoped<ISoundService, SoundService>()
            .AddScoped<ICloudPackService, CloudPackService>()
            .AddScoped<ICloudPackSoundService, CloudPackSoundService>()
            .AddScoped<IGroupsService, GroupsService>()
            .AddScoped<IGroupSoundService, GroupSoundService>()
            .AddScoped<IImportsService, ImportsService>()
            .AddScoped<IImportSoundService, ImportSoundService>()
            .AddScoped<IFTSSoundService, FTSSoundService>();
    }

    private static void ProcessClientRequest(TcpClient client)
    {
    }

    /// <summary>
    /// EF Core calls the sync or the async hook depending on how the connection is opened, so both
    /// enable extensions first. Returning result unchanged lets the open go ahead.
    /// </summary>
    private sealed class EnableExtensionsInterceptor : DbConnectionInterceptor
    {
        public override InterceptionResult ConnectionOpening(DbConnection connection, ConnectionEventData eventData, InterceptionResult result)
        {
            ((SqliteConnection)connection).EnableExtensions(true);
            return result;
        }

        public override ValueTask<InterceptionResult> ConnectionOpeningAsync(DbConnection connection, ConnectionEventData eventData, InterceptionResult result, CancellationToken cancellationToken = default)
        {
            ((SqliteConnection)connection).EnableExtensions(true);
            return new ValueTask<InterceptionResult>(result);
        }
    }
}
