/*
 * Maps one row of the action_trackers table onto an object through data-annotation attributes,
 * binding each property to a named column and SQL type. Nullable properties are the columns that
 * may hold no value, while Id, OrganisationId, CreatedOn, ModifiedOn and Status always carry one.
 * The four navigation properties load the user, organisation, site and category rows whose keys
 * are held in ReportedBy, OrganisationId, SiteId and CategoryId.
 */
using System;
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TELMEVO.Notification.Orchestrator.Entities.Models
{
    [Table("action_trackers")]
    public class ActionTrackersDbo
    {
        [Key]
        [Column("id", TypeName = "INT")]
        public int Id { get; set; }

        [Column("organisation_id", TypeName = "INT")]
        public int OrganisationId { get; set; }

        [Column("uid", TypeName = "VARCHAR(255)")]
        public string? Uid { get; set; }

        [Column("site_id", TypeName = "INT")]
        public int? SiteId { get; set; }

        [Column("category_id", TypeName = "INT")]
        public int? CategoryId { get; set; }

        [Column("description", TypeName = "TEXT")]
        public string? Description { get; set; }

        /// <summary>
        /// The state is kept as free text of up to 500 characters, not as an enum like Status.
        /// </summary>
        [Column("action_tracker_state", TypeName = "VARCHAR(500)")]
        public string? ActionTrackerState { get; set; }

        [Column("reported_by", TypeName = "INT")]
        public int? ReportedBy { get; set; }

        [Column("action_tracker_timestamp", TypeName = "DATETIME")]
        public DateTime? ActionTrackerTimestamp { get; set; }

        [Column("due_date", TypeName = "DATETIME")]
        public DateTime? DueDate { get; set; }

        [Column("created_on", TypeName = "DATETIME")]
        public DateTime CreatedOn { get; set; }

        [Column("modified_on", TypeName = "DATETIME")]
        public DateTime ModifiedOn { get; set; }

        [Column("created_by", TypeName = "INT")]
        public int? CreatedBy { get; set; }

        [Column("modified_by", TypeName = "INT")]
        public int? ModifiedBy { get; set; }

        /// <summary>
        /// The enum is stored by its numeric value in a TINYINT column.
        /// </summary>
        [Column("status", TypeName = "TINYINT")]
        public RecordStatus Status { get; set; }

        /// <summary>
        /// Nullable, so a tracker with no priority keeps NULL rather than the enum's default value.
        /// </summary>
        [Column("priority", TypeName = "TINYINT")]
        public ActionTrackerPriority? Priority { get; set; }

        // Navigation properties
        [ForeignKey("ReportedBy")]
        public UserDbo? ReportedByUser { get; set; }

        [ForeignKey("OrganisationId")]
        public OrganisationsDbo? Organisation { get; set; }

        [ForeignKey("SiteId")]
        public IncidentLocationsDbo? Site { get; set; }

        [ForeignKey("CategoryId")]
        public CategoryConfigurationsDbo? Category { get; set; }
    }
}
