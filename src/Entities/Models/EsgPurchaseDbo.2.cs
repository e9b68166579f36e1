/*
 * Maps one row of the esg_purchases table: a quantity of a material type for a location in a given
 * month and year, with an optional total emission figure. Its one navigation loads the material
 * type row through MaterialTypeId.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using TELMEVO.Notification.Orchestrator.Entities.Enums;

namespace TELMEVO.Notification.Orchestrator.Entities.Models
{
    [Table("esg_purchases")]
    public class EsgPurchaseDbo
    {
        [Key]
        [Column("id", TypeName = "INT")]
        public int Id { get; set; }

        [Column("organisation_id", TypeName = "INT")]
        public int OrganisationId { get; set; }

        [Column("uid", TypeName = "VARCHAR(255)")]
        public string? Uid { get; set; }

        /// <summary>
        /// LocationId has no navigation property, so the location row is never loaded through this
        /// class.
        /// </summary>
        [Column("location_id", TypeName = "INT")]
        public int LocationId { get; set; }

        /// <summary>
        /// The column is material_type but the property is MaterialTypeId; the ForeignKey attribute
        /// below names the property, not the column.
        /// </summary>
        [Column("material_type", TypeName = "INT")]
        public int MaterialTypeId { get; set; }

        [Column("obtained_from", TypeName = "VARCHAR(500)")]
        public string? ObtainedFrom { get; set; }

        /// <summary>
        /// PurchaseDate is nullable while PurchaseMonth and PurchaseYear are required integers, and
        /// nothing in this class keeps them consistent.
        /// </summary>
        [Column("purchase_date", TypeName = "DATETIME")]
        public DateTime? PurchaseDate { get; set; }

        [Column("purchase_month", TypeName = "INT")]
        public int PurchaseMonth { get; set; }

        [Column("purchase_year", TypeName = "INT")]
        public int PurchaseYear { get; set; }

        /// <summary>
        /// DECIMAL(10,2) holds ten digits with two after the point, so the largest storable value
        /// is 99999999.99.
        /// </summary>
        [Column("unit_purchased", TypeName = "DECIMAL(10,2)")]
        public decimal UnitPurchased { get; set; }

        [Column("total_ghg_emission", TypeName = "DECIMAL(10,2)")]
        public decimal? TotalGhgEmission { get; set; }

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

        [Column("esg_purchases_state", TypeName = "VARCHAR(500)")]
        public string? EsgPurchasesState { get; set; }

        // Navigation properties
        [ForeignKey("MaterialTypeId")]
        public EsgPurchaseMaterialTypeDbo? MaterialType { get; set; }
    }
}
