/*
 * Entity Framework Core context that exposes one DbSet per entity and binds most of those entities
 * to explicit table names. OnModelCreating maps each of those entities to a literal table name
 * marked as excluded from migrations. It then links three parent records to a single checks row
 * each. Finally it walks every foreign key in the finished model and switches off delete
 * propagation. That loop only sees relationships already in the model when it runs, so new
 * mappings or relationships must be added above it.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Data
{
    /// <summary>
    /// EF Core builds the model once per context type and caches it, so OnModelCreating does not
    /// run again for each new instance created through either constructor.
    /// </summary>
    public class DatabaseContext : DbContext
    {
        /// <summary>
        /// Leaves options empty; this class does not override OnConfiguring, so a context built
        /// this way gets no provider or connection string from this class.
        /// </summary>
        public DatabaseContext()
        {
        }

        /// <summary>
        /// Takes provider and connection settings built by the caller and hands them to DbContext
        /// unchanged.
        /// </summary>
        public DatabaseContext(DbContextOptions<DatabaseContext> options)
            : base(options)
        {
        }

        // External tables used by the Orchestrator
        public DbSet<NotificationTemplatesDbo> NotificationTemplates { get; set; }
        /// <summary>
        /// The property names here do not decide table names for entities configured in
        /// OnModelCreating; the ToTable strings there take precedence.
        /// </summary>
        public DbSet<EsgPurchaseMaterialTypeDbo> EsgPurchaseMaterialTypes { get; set; }
        public DbSet<EsgPurchaseDbo> EsgPurchases { get; set; }
        public DbSet<SafetyAlertDbo> SafetyAlerts { get; set; }
        public DbSet<SafetyAlertAssigneeDbo> SafetyAlertAssignees { get; set; }
        public DbSet<SafetyAlertChecksDbo> SafetyAlertChecks { get; set; }
        public DbSet<FirDbo> Firs { get; set; }
        public DbSet<SafetyKaizenV2Dbo> SafetyKaizensV2 { get; set; }
        public DbSet<WorkPermitV2Dbo> WorkPermitsV2 { get; set; }
        public DbSet<WorkPermitV2JobTypeDbo> WorkPermitV2JobTypes { get; set; }
        public DbSet<WorkPermitV2ChecksDbo> WorkPermitV2Checks { get; set; }
        public DbSet<InspectionV2Dbo> InspectionsV2 { get; set; }
        public DbSet<InspectionV2ChecksDbo> InspectionV2Checks { get; set; }
        public DbSet<InvestigationDbo> Investigations { get; set; }
        public DbSet<AuditV2Dbo> AuditsV2 { get; set; }
        public DbSet<QualityManagementV2Dbo> QualityManagementsV2 { get; set; }
        public DbSet<MocV2Dbo> MocsV2 { get; set; }
        public DbSet<MocV2ChecksDbo> MocV2Checks { get; set; }

        // User tables
        public DbSet<UserDbo> Users { get; set; }
        public DbSet<UserDeviceDbo> UserDevices { get; set; }
        public DbSet<UserPushNotificationHistoryDbo> UserPushNotificationHistory { get; set; }
        public DbSet<UserModuleNotificationPreferenceDbo> UserModuleNotificationPreferences { get; set; }
        public DbSet<UserAcmRoleDbo> UserAcmRoles { get; set; }
        public DbSet<AcmRoleDbo> AcmRoles { get; set; }
        public DbSet<UserOrganisationDbo> UserOrganisations { get; set; }
        public DbSet<UserDepartmentDbo> UserDepartments { get; set; }
        public DbSet<UserCompanyDbo> UserCompanies { get; set; }
        public DbSet<UserSectionDbo> UserSections { get; set; }

        // Shared tables
        public DbSet<AcmModuleDbo> AcmModules { get; set; }
        public DbSet<ModuleRecordAssociationDbo> ModuleRecordAssociations { get; set; }
        public DbSet<OrganisationsDbo> Organisations { get; set; }
        public DbSet<OrganisationPreferencesDbo> OrganisationPreferences { get; set; }
        public DbSet<CategoryConfigurationsDbo> CategoryConfigurations { get; set; }
        public DbSet<IncidentLocationsDbo> IncidentLocations { get; set; }
        public DbSet<IncidentSitesDbo> IncidentSites { get; set; }
        public DbSet<TimezonesDbo> Timezones { get; set; }

        // Action tracker tables
        public DbSet<ActionTrackersDbo> ActionTrackers { get; set; }
        /// <summary>
        /// Neither action tracker entity gets a ToTable call in OnModelCreating, so EF Core
        /// conventions decide its table name and whether migrations include it.
        /// </summary>
        public DbSet<ActionTrackersAssigneeDbo> ActionTrackersAssignees { get; set; }

        // Visitor tables
        public DbSet<VisitorManagementDbo> VisitorManagements { get; set; }
        public DbSet<VisitorManagementChecksDbo> VisitorManagementChecks { get; set; }

        /// <summary>
        /// Builds the model in three stages: table mappings, one-to-one relationships, then a final
        /// pass over all foreign keys. The last stage must stay last to reach everything configured
        /// earlier.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // The mapped tables below are excluded from EF migrations so that
            // migrations of this service never create or drop them.

            modelBuilder.Entity<NotificationTemplatesDbo>()
                .ToTable("notification_templates", t => t.ExcludeFromMigrations());

            // Table names are literal strings that must match the existing tables exactly,
            // including singular or plural forms. Renaming an entity class or DbSet does not
            // change them.
            modelBuilder.Entity<EsgPurchaseMaterialTypeDbo>()
                .ToTable("esg_purchase_material_types", t => t.ExcludeFromMigrations());

            modelBuilder.Entity<EsgPurchaseDbo>()
                .ToTable("esg_purchases", t => t.ExcludeFromMigrations());

            modelBuilder.Entity<SafetyAlertDbo>()
                .ToTable("safety_alerts", t => t.ExcludeFromMigrations());

            modelBuilder.Entity<SafetyAlertAssigneeDbo>()
                .ToTable("safety_alerts_assignees", t => t.ExcludeFromMigrations());

            modelBuilder.Entity<SafetyAlertChecksDbo>()
                .ToTable("safety_alert_checks", t => t.ExcludeFromMigrations());

            // One-to-one: SafetyAlertChecksDbo is the dependent side and holds SafetyAlertId, so
            // each alert has at most one checks row. The generic argument on HasForeignKey is what
            // tells EF which side carries the key; a one-to-one without it leaves the dependent
            // ambiguous.
            modelBuilder.Entity<SafetyAlertDbo>()
                .HasOne(a => a.Checks)
                .WithOne(c => c.SafetyAlert)
                .HasForeignKey<SafetyAlertChecksDbo>(c => c.SafetyAlertId);

            modelBuilder.Entity<FirDbo>()
                .ToTable("fir", t => t.ExcludeFromMigrations());

            modelBuilder.Entity<SafetyKaizenV2Dbo>()
                .ToTable("safety_kaizen_v2", t => t.ExcludeFromMigrations());

            modelBuilder.Entity<WorkPermitV2Dbo>()
                .ToTable("work_permits_v2", t => t.ExcludeFromMigrations());

            modelBuilder.Entity<WorkPermitV2JobTypeDbo>()
                .ToTable("work_permit_job_types_v2", t => t.ExcludeFromMigrations());

            modelBuilder.Entity<WorkPermitV2ChecksDbo>()
                .ToTable("work_permit_checks_v2", t => t.ExcludeFromMigrations());

            // Same one-to-one shape as safety alerts: the checks row carries WorkPermitId and
            // points back through its WorkPermit navigation.
            modelBuilder.Entity<WorkPermitV2Dbo>()
                .HasOne(w => w.Checks)
                .WithOne(c => c.WorkPermit)
                .HasForeignKey<WorkPermitV2ChecksDbo>(c => c.WorkPermitId);

            modelBuilder.Entity<InvestigationDbo>()
                .ToTable("investigations", t => t.ExcludeFromMigrations());

            modelBuilder.Entity<InspectionV2Dbo>()
                .ToTable("inspections_v2", t => t.ExcludeFromMigrations());

            modelBuilder.Entity<InspectionV2ChecksDbo>()
                .ToTable("inspection_checks_v2", t => t.ExcludeFromMigrations());

            // Inspection checks follow the same pattern, keyed by InspectionId on the checks side.
            modelBuilder.Entity<InspectionV2Dbo>()
                .HasOne(i => i.Checks)
                .WithOne(c => c.Inspection)
                .HasForeignKey<InspectionV2ChecksDbo>(c => c.InspectionId);

            modelBuilder.Entity<AuditV2Dbo>()
                .ToTable("audits_v2", t => t.ExcludeFromMigrations());

            modelBuilder.Entity<QualityManagementV2Dbo>()
                .ToTable("quality_management_v2", t => t.ExcludeFromMigrations());

            modelBuilder.Entity<MocV2Dbo>()
                .ToTable("moc_v2", t => t.ExcludeFromMigrations());

            // MocV2ChecksDbo and VisitorManagementChecksDbo get table mappings but no explicit
            // relationship here. Any link to their parent comes only from EF Core conventions
            // applied to their properties.
            modelBuilder.Entity<MocV2ChecksDbo>()
                .ToTable("moc_v2_checks", t => t.ExcludeFromMigrations());

            modelBuilder.Entity<VisitorManagementDbo>()
                .ToTable("visitor_management", t => t.ExcludeFromMigrations());

            modelBuilder.Entity<VisitorManagementChecksDbo>()
                .ToTable("visitor_management_checks", t => t.ExcludeFromMigrations());

            // The user-related mappings follow. Several names are singular, such as user_acm_role
            // and user_organisation, and must stay exactly as written.
            modelBuilder.Entity<UserDbo>()
                .ToTable("users", t => t.ExcludeFromMigrations());

            modelBuilder.Entity<UserDeviceDbo>()
                .ToTable("user_devices", t => t.ExcludeFromMigrations());

            modelBuilder.Entity<UserPushNotificationHistoryDbo>()
                .ToTable("user_push_notification_history", t => t.ExcludeFromMigrations());

            modelBuilder.Entity<UserModuleNotificationPreferenceDbo>()
                .ToTable("user_module_notification_preferences", t => t.ExcludeFromMigrations());

            modelBuilder.Entity<UserAcmRoleDbo>()
                .ToTable("user_acm_role", t => t.ExcludeFromMigrations());

            modelBuilder.Entity<AcmRoleDbo>()
                .ToTable("acm_roles", t => t.ExcludeFromMigrations());

            modelBuilder.Entity<UserOrganisationDbo>()
                .ToTable("user_organisation", t => t.ExcludeFromMigrations());

            modelBuilder.Entity<UserDepartmentDbo>()
                .ToTable("user_departments", t => t.ExcludeFromMigrations());

            modelBuilder.Entity<UserCompanyDbo>()
                .ToTable("user_companies", t => t.ExcludeFromMigrations());

            modelBuilder.Entity<UserSectionDbo>()
                .ToTable("user_sections", t => t.ExcludeFromMigrations());

            modelBuilder.Entity<AcmModuleDbo>()
                .ToTable("acm_modules", t => t.ExcludeFromMigrations());

            modelBuilder.Entity<ModuleRecordAssociationDbo>()
                .ToTable("module_record_associations", t => t.ExcludeFromMigrations());

            modelBuilder.Entity<OrganisationsDbo>()
                .ToTable("organisations", t => t.ExcludeFromMigrations());

            modelBuilder.Entity<OrganisationPreferencesDbo>()
                .ToTable("organisation_preferences", t => t.ExcludeFromMigrations());

            modelBuilder.Entity<CategoryConfigurationsDbo>()
                .ToTable("category_configurations", t => t.ExcludeFromMigrations());

            modelBuilder.Entity<IncidentLocationsDbo>()
                .ToTable("incident_locations", t => t.ExcludeFromMigrations());

            modelBuilder.Entity<IncidentSitesDbo>()
                .ToTable("incident_sites", t => t.ExcludeFromMigrations());

            modelBuilder.Entity<TimezonesDbo>()
                .ToTable("timezones", t => t.ExcludeFromMigrations());

            // Called before the foreign key loop so that the loop also covers anything the base
            // implementation adds to the model.
            base.OnModelCreating(modelBuilder);

            // Covers every foreign key in the model, both those from HasForeignKey calls and those
            // EF inferred from navigations. With NoAction, deleting a parent such as a
            // SafetyAlertDbo neither deletes nor nulls its checks row in EF. What happens to that
            // row is left to the database's own foreign key rules.
            foreach (var relationship in modelBuilder.Model.GetEntityTypes().SelectMany(e => e.GetForeignKeys()))
                relationship.DeleteBehavior = DeleteBehavior.NoAction;
        }
    }
}
