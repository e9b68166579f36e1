/*
 * Maps a purchase row recording where, when and how much of a material type was bought, with an
 * optional emission total. The date is held twice, as an optional PurchaseDate and as required
 * PurchaseMonth and PurchaseYear integers. Nothing in this class derives one from the other, so
 * writers set both. The DECIMAL(10,2) amounts keep two decimal places, so 12.345 is stored as
 * 12.35, and values above 99999999.99 do not fit. Only MaterialType is navigable; LocationId has
 * no navigation, so the location is looked up separately.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using TELMEVO.Notification.Orchestrator.Entities.Enums;

namespace TELMEVO.Notification.Orchestrator.Entities.Models;

/// <summary>
/// Represents an ESG (Environmental, Social, Governance) purchase record.
/// Captures material purchases with location, type, quantity, and GHG emission data.
/// </summary>
[Table("esg_purchases")]
public class EsgPurchaseDbo
{
    /// <summary>
    /// Primary key.
    /// </summary>
    [Key]
    [Column("id", TypeName = "INT")]
    public int Id { get; set; }

    /// <summary>
    /// Organisation the purchase belongs to.
    /// </summary>
    [Column("organisation_id", TypeName = "INT")]
    public int OrganisationId { get; set; }

    /// <summary>
    /// Unique identifier for the purchase record.
    /// </summary>
    [Column("uid", TypeName = "VARCHAR(255)")]
    public string? Uid { get; set; }

    /// <summary>
    /// Location where the material was purchased/allocated.
    /// References the incident_locations table.
    /// </summary>
    [Column("location_id", TypeName = "INT")]
    public int LocationId { get; set; }

    /// <summary>
    /// Category/type of material purchased.
    /// References the esg_purchase_material_types table.
    /// </summary>
    [Column("material_type", TypeName = "INT")]
    public int MaterialTypeId { get; set; }

    /// <summary>
    /// Source or supplier from which the material was obtained.
    /// </summary>
    [Column("obtained_from", TypeName = "VARCHAR(500)")]
    public string? ObtainedFrom { get; set; }

    /// <summary>
    /// Date of purchase.
    /// </summary>
    [Column("purchase_date", TypeName = "DATETIME")]
    public DateTime? PurchaseDate { get; set; }

    /// <summary>
    /// Month of the purchase.
    /// </summary>
    [Column("purchase_month", TypeName = "INT")]
    public int PurchaseMonth { get; set; }

    /// <summary>
    /// Year of the purchase.
    /// </summary>
    [Column("purchase_year", TypeName = "INT")]
    public int PurchaseYear { get; set; }

    /// <summary>
    /// Quantity/units of material purchased.
    /// </summary>
    [Column("unit_purchased", TypeName = "DECIMAL(10,2)")]
    public decimal UnitPurchased { get; set; }

    /// <summary>
    /// Total GHG emission for this purchase.
    /// </summary>
    [Column("total_ghg_emission", TypeName = "DECIMAL(10,2)")]
    public decimal? TotalGhgEmission { get; set; }

    // ------------------------------------------------------------------ //
    //  BASE ENTITY FIELDS
    // ------------------------------------------------------------------ //

    [Column("created_on", TypeName = "DATETIME")]
    public DateTime CreatedOn { get; set; }

    /// <summary>
    /// A new instance starts at DateTime.MinValue until the writer sets it.
    /// </summary>
    [Column("modified_on", TypeName = "DATETIME")]
    public DateTime ModifiedOn { get; set; }

    /// <summary>
    /// Nullable ids with no user navigation, unlike the material type, so the user is resolved by
    /// id where needed.
    /// </summary>
    [Column("created_by", TypeName = "INT")]
    public int? CreatedBy { get; set; }

    [Column("modified_by", TypeName = "INT")]
    public int? ModifiedBy { get; set; }

    /// <summary>
    /// Stored as the enum's number in TINYINT. The material type has its own Status, so an active
    /// purchase can point at an inactive material type unless a query filters both.
    /// </summary>
    [Column("status", TypeName = "TINYINT")]
    public RecordStatus Status { get; set; }

    /// <summary>
    /// Pipe-separated state string.
    /// </summary>
    [Column("esg_purchases_state", TypeName = "VARCHAR(500)")]
    public string? EsgPurchasesState { get; set; }

    /// <summary>
    /// Navigation property to the material type.
    /// </summary>
    [ForeignKey("MaterialTypeId")]
    public EsgPurchaseMaterialTypeDbo? MaterialType { get; set; }
}
