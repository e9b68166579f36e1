using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using TELMEVO.Notification.Orchestrator.Entities.Enums;

namespace TELMEVO.Notification.Orchestrator.Entities.Models
{
    /// <summary>
    /// Material type for ESG purchases; organisation id is nullable, so a type need not belong to
    /// one organisation.
    /// </summary>
    [Table("esg_purchase_material_types")]
    public class EsgPurchaseMaterialTypeDbo
    {
        [Key]
        [Column("id", TypeName = "INT")]
        public int Id { get; set; }

        [Column("name", TypeName = "VARCHAR(100)")]
        public string? Name { get; set; }

        [Column("created_on", TypeName = "DATETIME")]
        public DateTime CreatedOn { get; set; }

        [Column("modified_on", TypeName = "DATETIME")]
        public DateTime ModifiedOn { get; set; }

        [Column("created_by", TypeName = "INT")]
        public int? CreatedBy { get; set; }

        [Column("modified_by", TypeName = "INT")]
        public int? ModifiedBy { get; set; }

        [Column("status", TypeName = "TINYINT")]
        public RecordStatus Status { get; set; }

        [Column("organisation_id", TypeName = "INT")]
        public int? OrganisationId { get; set; }

        /// <summary>
        /// Free-form configuration text stored as LONGTEXT.
        /// </summary>
        [Column("configuration", TypeName = "LONGTEXT")]
        public string? Configuration { get; set; }

        /// <summary>
        /// Short code, at most 20 characters.
        /// </summary>
        [Column("short_code", TypeName = "VARCHAR(20)")]
        public string? ShortCode { get; set; }
    }
}
