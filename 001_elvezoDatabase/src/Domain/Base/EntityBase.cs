/*
 * Empty abstract base for the entity classes; only subclasses can construct it.
 */
using System.ComponentModel.DataAnnotations;

namespace elvezo.Database.Domain.Base
{
    public abstract class EntityBase : IEntityBase
    {
        protected EntityBase() { }
    }
}
