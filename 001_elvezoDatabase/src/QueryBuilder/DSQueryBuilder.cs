/*
 * Subclass of QueryBuilder that adds no state or behaviour of its own.
 */
using System.Collections.Immutable;
using elvezo.Model;
namespace elvezo.Database.QueryBuilder
{
    public class DSQueryBuilder : QueryBuilder
    {
        public DSQueryBuilder()
        {

        }
    }
}
