/*
 * Entity Framework Core mapping of the acm_modules table, with an INT primary key id and a TEXT
 * name.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TELMEVO.Notification.Orchestrator.Entities.Models;

[Table("acm_modules")]
public class AcmModuleDbo
{
    [Key, Column("id", TypeName = "INT")]
    public int Id { get; set; }

    [Column("name", TypeName = "TEXT")]
    public string Name { get; set; }
}
