/*
 * Maps one work_permits_v2 row, with navigations to its creating user, organisation, optional
 * site, job types and checks that can be loaded through Include.
 */
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TELMEVO.Notification.Orchestrator.Entities.Models;

[Table("work_permits_v2")]
public class WorkPermitV2Dbo
{
    [Key]
    [Column("id", TypeName = "INT")]
    public int Id { get; set; }

    [Column("uid", TypeName = "VARCHAR(255)")]
    public string? Uid { get; set; }

    [Column("organisation_id", TypeName = "INT")]
    public int OrganisationId { get; set; }

    [Column("site_id", TypeName = "INT")]
    public int? SiteId { get; set; }

    [Column("due_date", TypeName = "DATETIME")]
    public DateTime? DueDate { get; set; }

    /// <summary>
    /// Start and end dates are required, unlike the nullable DueDate.
    /// </summary>
    [Column("start_date", TypeName = "DATETIME")]
    public DateTime StartDate { get; set; }

    [Column("end_date", TypeName = "DATETIME")]
    public DateTime EndDate { get; set; }

    /// <summary>
    /// The text state and the numeric state type ID are separate columns, and nothing here keeps
    /// them consistent.
    /// </summary>
    [Column("work_permit_state", TypeName = "VARCHAR(500)")]
    public string? WorkPermitState { get; set; }

    [Column("work_permit_state_type_id", TypeName = "INT")]
    public int WorkPermitStateTypeId { get; set; }

    [Column("created_on", TypeName = "DATETIME")]
    public DateTime CreatedOn { get; set; }

    [Column("modified_on", TypeName = "DATETIME")]
    public DateTime ModifiedOn { get; set; }

    [Column("created_by", TypeName = "INT")]
    public int? CreatedBy { get; set; }

    [Column("modified_by", TypeName = "INT")]
    public int? ModifiedBy { get; set; }

    /// <summary>
    /// The TINYINT value maps to RecordStatus, so 1 reads as Active and 0 as Inactive.
    /// </summary>
    [Column("status", TypeName = "TINYINT")]
    public RecordStatus Status { get; set; }

    // Navigation properties
    [ForeignKey("CreatedBy")]
    public UserDbo? InitiatedByUser { get; set; }

    /// <summary>
    /// OrganisationId is non-nullable, so EF treats the organisation relationship as required.
    /// </summary>
    [ForeignKey("OrganisationId")]
    public OrganisationsDbo Organisation { get; set; } = null!;

    /// <summary>
    /// A nullable SiteId makes the site optional, and Site stays null whenever SiteId is null.
    /// </summary>
    [ForeignKey("SiteId")]
    public IncidentLocationsDbo? Site { get; set; }

    /// <summary>
    /// Filled from work_permit_job_types_v2 by WorkPermitId, and stays null unless loaded through
    /// Include or relationship fix-up.
    /// </summary>
    public ICollection<WorkPermitV2JobTypeDbo> JobTypes { get; set; } = null!;

    public WorkPermitV2ChecksDbo? Checks { get; set; }
}
