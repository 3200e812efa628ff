/*
 * Link row in groups_sound that pairs one idGroup with one idSound under its own generated id, so
 * one sound can belong to many groups.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using elvezo.Database.Domain.Base;
using SQLite;

namespace elvezo.Database.Domain.Entities;
[System.ComponentModel.DataAnnotations.Schema.Table("groups_sound")]
[SQLite.Table("groups_sound")]

public class GroupSound : EntityBase
{
    [PrimaryKey,AutoIncrement,Key,DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public long? id { get; set; }
    public long? idGroup { get; set;}
    public long? idSound { get; set;}
}
