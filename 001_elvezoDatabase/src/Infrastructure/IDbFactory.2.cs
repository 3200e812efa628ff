/*
 * Declares a disposable factory that exposes an Entity Framework Core DbContext, creates new
 * elvezoContext instances and offers RepaireDBForFTS.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Data.Common;
using elvezo.Database.Domain.Entities;

namespace elvezo.Database.Infrastructure
{
    public interface IDbFactory : IDisposable
    {
        DbContext DbContext { get; }
        elvezoContext CreateNewContext();

        void RepaireDBForFTS();
    }
}
