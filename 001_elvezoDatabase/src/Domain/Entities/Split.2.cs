using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using elvezo.Database.Domain.Base;

namespace elvezo.Database.Domain.Entities;
/// <summary>
/// Records the original sound behind each split-off sound. Only the EF Core attribute maps this
/// class.
/// </summary>
[Table("split")]
public class Split: EntityBase
{
    [Key,DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public long? id { get; set; }
    public long? idOriginal { get; set; }
    public long? idSound { get; set; }
}
