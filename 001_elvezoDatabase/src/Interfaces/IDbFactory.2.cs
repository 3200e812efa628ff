using elvezo.Database.Infrastructure;
using Microsoft.EntityFrameworkCore;
using System;
namespace elvezo.Database.Interfaces
{
    /// <summary>
    /// Interface with the same members in the elvezo.Database.Interfaces namespace.
    /// </summary>
    public interface IDbFactory : IDisposable
    {
        DbContext DbContext { get; }
        elvezoContext CreateNewContext();

        void RepaireDBForFTS();
    }
}
