/*
 * Empty abstract base that each entity class in this namespace derives from; it only ties them to
 * IEntityBase.
 */
using Microsoft.EntityFrameworkCore;

namespace elvezo.Database.Domain.Base;

public abstract class EntityBase: IEntityBase
{
    protected EntityBase()
    {
        
    }

    

}
