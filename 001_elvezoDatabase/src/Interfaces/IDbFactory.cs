/*
 * Declares the same members as the IDbFactory in elvezo.Database.Infrastructure, but in the
 * elvezo.Database.Interfaces namespace.
 */
using elvezo.Database.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace elvezo.Database.Interfaces;

public interface IDbFactory : IDisposable
{
    DbContext DbContext { get; }
    elvezoContext CreateNewContext();

    void RepaireDBForFTS();
}
