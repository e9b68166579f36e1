/*
 * Maps the notification orchestrator's entity types onto existing MySQL tables through EF Core.
 * OnModelCreating names each table explicitly and marks it ExcludeFromMigrations, so generated
 * migrations leave the schema alone while queries and SaveChanges still work. After the mapping,
 * it walks every foreign key EF has found from the entities' navigations and [ForeignKey]
 * attributes and sets it to NoAction, so deleting a principal through EF never cascades to its
 * dependents. EF builds the model once per context type and reuses it for later instances.
 */
using Microsoft.EntityFrameworkCore;
using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Data
{
    /// <summary>
    /// Database context that maps all required tables from MySQL.
    /// Uses .ToTable(..., t => t.ExcludeFromMigrations()) so EF Core NEVER attempts
    /// to create, alter, or delete tables — we only read/write data.
    /// </summary>
    public class DatabaseContext : DbContext
    {
        /// <summary>
        /// Leaves the options empty, so a context created this way has no database provider, and EF
        /// Core throws on first use unless one is configured by other means.
        /// </summary>
        public DatabaseContext()
        {
        }

        /// <summary>
        /// Takes the provider, connection string and other settings from the caller, for example an
        /// AddDbContext registration; the generic options type ties them to this context.
        /// </summary>
        public DatabaseContext(DbContextOptions<DatabaseContext> options) : base(options)
        {
        }

        // ─── Lookup / Configuration tables ───
        public DbSet<NotificationTemplatesDbo> NotificationTemplates { get; set; }

        // ─── ESG Purchase tables ───
        public DbSet<EsgPurchaseMaterialTypeDbo> EsgPurchaseMaterialTypes { get; set; }
        public DbSet<EsgPurchaseDbo> EsgPurchases { get; set; }

        // ─── Safety Alert tables ───
        public DbSet<SafetyAlertDbo> SafetyAlerts { get; set; }
        public DbSet<SafetyAlertAssigneeDbo> SafetyAlertAssignees { get; set; }

        // ─── FIR (First Information Report) ───
        public DbSet<FirDbo> Firs { get; set; }

        // ─── Safety Kaizen V2 ───
        public DbSet<SafetyKaizenV2Dbo> SafetyKaizensV2 { get; set; }

        // ─── Work Permit V2 ───
        public DbSet<WorkPermitV2Dbo> WorkPermitsV2 { get; set; }
        /// <summary>
        /// Rows linking a work permit to a category configuration; WorkPermitV2Dbo.JobTypes loads
        /// them through WorkPermitId.
        /// </summary>
        public DbSet<WorkPermitV2JobTypeDbo> WorkPermitV2JobTypes { get; set; }

        // ─── Inspection V2 ───
        public DbSet<InspectionV2Dbo> InspectionsV2 { get; set; }

        // ─── Investigation ───
        public DbSet<InvestigationDbo> Investigations { get; set; }

        // ─── Audits V2 ───
        public DbSet<AuditV2Dbo> AuditsV2 { get; set; }

        // ─── Users & Authorization ───
        public DbSet<UserDbo> Users { get; set; }
        public DbSet<UserAcmRoleDbo> UserAcmRoles { get; set; }

        // ─── Lookup / Configuration tables ───
        public DbSet<OrganisationsDbo> Organisations { get; set; }
        /// <summary>
        /// Categories are also the target of WorkPermitV2JobTypeDbo.CategoryId.
        /// </summary>
        public DbSet<CategoryConfigurationsDbo> CategoryConfigurations { get; set; }
        /// <summary>
        /// Work permit sites come from this set, through WorkPermitV2Dbo.SiteId.
        /// </summary>
        public DbSet<IncidentLocationsDbo> IncidentLocations { get; set; }
        public DbSet<TimezonesDbo> Timezones { get; set; }

        // ─── Action Tracker ───
        public DbSet<ActionTrackersDbo> ActionTrackers { get; set; }
        public DbSet<ActionTrackersAssigneeDbo> ActionTrackersAssignees { get; set; }

        // ─── Visitor Management ───
        public DbSet<VisitorManagementDbo> VisitorManagements { get; set; }
        public DbSet<VisitorManagementChecksDbo> VisitorManagementChecks { get; set; }

        /// <summary>
        /// EF Core runs this when it first builds the model for this context type and then caches
        /// the result, so edits here apply only once the model is rebuilt, for example after a
        /// restart.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // ==========================================
            // NOTIFICATION / LOOKUP TABLES
            // ==========================================
            modelBuilder.Entity<NotificationTemplatesDbo>().ToTable("notification_templates", t => t.ExcludeFromMigrations());

            // ==========================================
            // ESG PURCHASE TABLES
            // ==========================================
            modelBuilder.Entity<EsgPurchaseMaterialTypeDbo>().ToTable("esg_purchase_material_types", t => t.ExcludeFromMigrations());
            // When the two differ, the fluent ToTable name wins over a [Table] attribute on the
            // class, so this line sets the real table for EsgPurchaseDbo.
            modelBuilder.Entity<EsgPurchaseDbo>().ToTable("esg_purchases", t => t.ExcludeFromMigrations());

            // ==========================================
            // SAFETY ALERT TABLES
            // ==========================================
            modelBuilder.Entity<SafetyAlertDbo>().ToTable("safety_alerts", t => t.ExcludeFromMigrations());
            modelBuilder.Entity<SafetyAlertAssigneeDbo>().ToTable("safety_alerts_assignees", t => t.ExcludeFromMigrations());

            // ==========================================
            // FIR
            // ==========================================
            modelBuilder.Entity<FirDbo>().ToTable("fir", t => t.ExcludeFromMigrations());

            // ==========================================
            // SAFETY KAIZEN V2
            // ==========================================
            modelBuilder.Entity<SafetyKaizenV2Dbo>().ToTable("safety_kaizen_v2", t => t.ExcludeFromMigrations());

            // ==========================================
            // WORK PERMIT V2
            // ==========================================
            modelBuilder.Entity<WorkPermitV2Dbo>().ToTable("work_permits_v2", t => t.ExcludeFromMigrations());
            // Gives the same name as the [Table] attribute on WorkPermitV2JobTypeDbo, so either
            // source resolves to work_permit_job_types_v2.
            modelBuilder.Entity<WorkPermitV2JobTypeDbo>().ToTable("work_permit_job_types_v2", t => t.ExcludeFromMigrations());

            // ==========================================
            // INVESTIGATION
            // ==========================================
            modelBuilder.Entity<InvestigationDbo>().ToTable("investigations", t => t.ExcludeFromMigrations());

            // ==========================================
            // INSPECTION V2
            // ==========================================
            modelBuilder.Entity<InspectionV2Dbo>().ToTable("inspections_v2", t => t.ExcludeFromMigrations());

            // ==========================================
            // AUDITS V2
            // ==========================================
            modelBuilder.Entity<AuditV2Dbo>().ToTable("audits_v2", t => t.ExcludeFromMigrations());

            // ==========================================
            // VISITOR MANAGEMENT
            // ==========================================
            modelBuilder.Entity<VisitorManagementDbo>().ToTable("visitor_management", t => t.ExcludeFromMigrations());
            // ExcludeFromMigrations affects only migration generation; SELECT, INSERT, UPDATE and
            // DELETE against visitor_management_checks still run normally.
            modelBuilder.Entity<VisitorManagementChecksDbo>().ToTable("visitor_management_checks", t => t.ExcludeFromMigrations());

            // ==========================================
            // USERS & AUTHORIZATION
            // ==========================================
            // 'users' is owned by the User Service — our orchestrator must not attempt to change its schema.
            modelBuilder.Entity<UserDbo>().ToTable("users", t => t.ExcludeFromMigrations());
            // Excluded like users, so a migration built from this model adds no role table.
            modelBuilder.Entity<UserAcmRoleDbo>().ToTable("user_acm_role", t => t.ExcludeFromMigrations());

            // ==========================================
            // MASTER DATA
            // ==========================================
            modelBuilder.Entity<OrganisationsDbo>().ToTable("organisations", t => t.ExcludeFromMigrations());
            modelBuilder.Entity<CategoryConfigurationsDbo>().ToTable("category_configurations", t => t.ExcludeFromMigrations());
            modelBuilder.Entity<IncidentLocationsDbo>().ToTable("incident_locations", t => t.ExcludeFromMigrations());
            // Any entity type added to the model also needs its own ToTable call with
            // ExcludeFromMigrations, or generated migrations would try to create its table.
            modelBuilder.Entity<TimezonesDbo>().ToTable("timezones", t => t.ExcludeFromMigrations());

            // Call base to keep default conventions.
            base.OnModelCreating(modelBuilder);

            // Disable cascading deletes on every relationship.
            foreach (var relationship in modelBuilder.Model.GetEntityTypes()
                .SelectMany(e => e.GetForeignKeys()))
            {
                // Applies to the foreign keys the model holds at this point, including those
                // inferred from navigations such as WorkPermitV2JobTypeDbo.WorkPermit; with
                // NoAction, deleting a permit through EF never removes its job-type rows, and any
                // foreign-key constraint in the database decides whether the delete succeeds.
                relationship.DeleteBehavior = DeleteBehavior.NoAction;
            }
        }
    }
}
