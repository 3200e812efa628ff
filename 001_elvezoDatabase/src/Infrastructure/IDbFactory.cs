/*
 * Declares a disposable factory that exposes a DbContext and creates new elvezoContext
 * instances.
 */
using Microsoft.EntityFrameworkCore;

namespace elvezo.Database.Infrastructure;

public interface IDbFactory : IDisposable
{
    DbContext DbContext { get; }
    elvezoContext CreateNewContext();

    void RepaireDBForFTS();
}
