namespace elvezo.Database.Domain.Base
{
    /// <summary>
    /// Marker for every stored record; EntityBase implements it and it declares no members.
    /// </summary>
    public interface IEntityBase
    {
    }
}
