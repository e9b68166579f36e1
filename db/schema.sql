-- MariaDB schema for every table that src/Data/DatabaseContext maps. Load with: mariadb DBNAME < db/schema.sql

CREATE TABLE `acm_modules` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `name` TEXT NOT NULL,
  PRIMARY KEY (`id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE `acm_roles` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `status` TINYINT NOT NULL,
  PRIMARY KEY (`id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE `action_trackers` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `action_tracker_state` VARCHAR(500) NULL,
  `action_tracker_timestamp` DATETIME NULL,
  `category_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NOT NULL,
  `description` TEXT NULL,
  `due_date` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NOT NULL,
  `organisation_id` INT NOT NULL,
  `priority` TINYINT NULL,
  `reported_by` INT NULL,
  `site_id` INT NULL,
  `status` TINYINT NOT NULL,
  `uid` VARCHAR(255) NULL,
  PRIMARY KEY (`id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE `action_trackers_assignees` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `action_tracker_id` INT NOT NULL,
  `assigned_to` INT NOT NULL,
  `status` TINYINT NOT NULL,
  PRIMARY KEY (`id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE `audits_v2` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `audit_state` VARCHAR(255) NOT NULL,
  `audit_state_type_id` INT NOT NULL,
  `category_id` INT NOT NULL,
  `created_by` INT NOT NULL,
  `created_on` DATETIME NOT NULL,
  `end_date` DATETIME NULL,
  `modified_by` INT NOT NULL,
  `modified_on` DATETIME NOT NULL,
  `organisation_id` INT NOT NULL,
  `site_id` INT NOT NULL,
  `start_date` DATETIME NULL,
  `status` TINYINT NOT NULL,
  `uid` VARCHAR(255) NOT NULL,
  PRIMARY KEY (`id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE `category_configurations` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `module_id` INT NOT NULL,
  `name` VARCHAR(200) NOT NULL,
  `organisation_id` INT NOT NULL,
  `status` TINYINT NOT NULL,
  PRIMARY KEY (`id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE `esg_purchase_material_types` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `configuration` LONGTEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NOT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NOT NULL,
  `name` VARCHAR(100) NOT NULL,
  `organisation_id` INT NULL,
  `short_code` VARCHAR(20) NULL,
  `status` TINYINT NOT NULL,
  PRIMARY KEY (`id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE `esg_purchases` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NOT NULL,
  `esg_purchases_state` VARCHAR(500) NULL,
  `location_id` INT NOT NULL,
  `material_type` INT NOT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NOT NULL,
  `obtained_from` VARCHAR(500) NULL,
  `organisation_id` INT NOT NULL,
  `purchase_date` DATETIME NULL,
  `purchase_month` INT NOT NULL,
  `purchase_year` INT NOT NULL,
  `status` TINYINT NOT NULL,
  `total_ghg_emission` DECIMAL(10,2) NULL,
  `uid` VARCHAR(255) NULL,
  `unit_purchased` DECIMAL(10,2) NOT NULL,
  PRIMARY KEY (`id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE `fir` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `category_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NOT NULL,
  `fir_state` VARCHAR(500) NULL,
  `fir_state_type_id` int NULL,
  `fir_timestamp` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NOT NULL,
  `organisation_id` INT NOT NULL,
  `site_id` INT NULL,
  `status` TINYINT NOT NULL,
  `uid` VARCHAR(255) NULL,
  PRIMARY KEY (`id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE `incident_locations` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `is_active` TINYINT NOT NULL,
  `location_name` VARCHAR(50) NULL,
  `organisation_id` INT NULL,
  `status` TINYINT NOT NULL,
  PRIMARY KEY (`id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE `incident_sites` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `incident_location_id` INT NULL,
  `user_id` INT NULL,
  PRIMARY KEY (`id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE `inspection_checks_v2` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `checks` LONGTEXT NOT NULL,
  `inspection_id` INT NOT NULL,
  `organisation_id` INT NOT NULL,
  `status` TINYINT NOT NULL,
  PRIMARY KEY (`id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE `inspections_v2` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `category_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NOT NULL,
  `inspection_state` VARCHAR(500) NOT NULL,
  `inspection_state_type_id` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NOT NULL,
  `organisation_id` INT NOT NULL,
  `site_id` INT NULL,
  `status` TINYINT NOT NULL,
  `uid` VARCHAR(255) NOT NULL,
  PRIMARY KEY (`id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE `investigations` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `category_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NOT NULL,
  `investigation_state` VARCHAR(500) NOT NULL,
  `investigation_uid` VARCHAR(255) NOT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NOT NULL,
  `organisation_id` INT NOT NULL,
  `site_id` INT NULL,
  `status` TINYINT NOT NULL,
  PRIMARY KEY (`id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE `moc_v2` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `category_id` INT NOT NULL,
  `category_of_change` VARCHAR(255) NOT NULL,
  `created_by` INT NOT NULL,
  `created_on` DATETIME NOT NULL,
  `description` TEXT NOT NULL,
  `initiated_by` INT NOT NULL,
  `moc_end_date` DATETIME NULL,
  `moc_start_date` DATETIME NULL,
  `moc_state` VARCHAR(255) NOT NULL,
  `moc_uid` VARCHAR(255) NOT NULL,
  `organisation_id` INT NOT NULL,
  `site_id` INT NOT NULL,
  `status` TINYINT NOT NULL,
  PRIMARY KEY (`id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE `moc_v2_checks` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `action_checks` LONGTEXT NOT NULL,
  `moc_id` INT NOT NULL,
  `organisation_id` INT NOT NULL,
  `status` TINYINT NOT NULL,
  PRIMARY KEY (`id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE `module_record_associations` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `organisation_id` INT NOT NULL,
  `source_module_id` INT NOT NULL,
  `source_record_id` INT NOT NULL,
  `status` TINYINT NOT NULL,
  `target_module_id` INT NOT NULL,
  `target_record_id` INT NOT NULL,
  PRIMARY KEY (`id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE `notification_templates` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `body` TEXT NULL,
  `channel` VARCHAR(500) NOT NULL,
  `created_on` DATETIME NOT NULL,
  `description` VARCHAR(1000) NULL,
  `entity_type` VARCHAR(500) NULL,
  `event_type` VARCHAR(500) NOT NULL,
  `html_preview` TEXT NULL,
  `local_file_path` VARCHAR(1000) NULL,
  `modified_on` DATETIME NOT NULL,
  `organisation_id` INT NULL,
  `provider` VARCHAR(500) NULL,
  `provider_template_sid` VARCHAR(1000) NULL,
  `status` TINYINT NOT NULL,
  `subject` TEXT NULL,
  `variables` TEXT NULL,
  `version` INT NOT NULL,
  PRIMARY KEY (`id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE `organisation_preferences` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `org_id` INT NOT NULL,
  `page_flags` LONGTEXT NULL,
  PRIMARY KEY (`id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE `organisations` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `organisation_name` VARCHAR(250) NOT NULL,
  `status` TINYINT NOT NULL,
  `timezone_id` INT NULL,
  PRIMARY KEY (`id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE `quality_management_v2` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `category_id` INT NOT NULL,
  `created_by` INT NOT NULL,
  `created_on` DATETIME NOT NULL,
  `organisation_id` INT NOT NULL,
  `quality_management_state` VARCHAR(255) NULL,
  `site_id` INT NOT NULL,
  `status` TINYINT NOT NULL,
  `uid` VARCHAR(255) NULL,
  PRIMARY KEY (`id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE `safety_alert_checks` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `checks` LONGTEXT NULL,
  `organisation_id` INT NOT NULL,
  `safety_alert_id` INT NOT NULL,
  `status` TINYINT NOT NULL,
  PRIMARY KEY (`id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE `safety_alerts` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `alert_state` VARCHAR(500) NULL,
  `alert_timestamp` DATETIME NULL,
  `category_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NOT NULL,
  `description` TEXT NOT NULL,
  `due_date` DATETIME NULL,
  `is_anonymous` TINYINT(1) NOT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NOT NULL,
  `organisation_id` INT NOT NULL,
  `reported_by` INT NULL,
  `site_id` INT NULL,
  `status` TINYINT NOT NULL,
  `uid` VARCHAR(255) NOT NULL,
  PRIMARY KEY (`id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE `safety_alerts_assignees` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `assigned_to` INT NOT NULL,
  `safety_alert_id` INT NOT NULL,
  `status` TINYINT NOT NULL,
  PRIMARY KEY (`id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE `safety_kaizen_v2` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `category_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NOT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NOT NULL,
  `organisation_id` INT NOT NULL,
  `site_id` INT NULL,
  `state` VARCHAR(500) NULL,
  `state_type_id` INT NULL,
  `status` TINYINT NOT NULL,
  `uid` VARCHAR(100) NOT NULL,
  PRIMARY KEY (`id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE `timezones` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `timezone_code` VARCHAR(250) NOT NULL,
  `timezone_region` VARCHAR(250) NOT NULL,
  PRIMARY KEY (`id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE `user_acm_role` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `acm_role_id` INT NOT NULL,
  `org_id` INT NOT NULL,
  `user_id` INT NOT NULL,
  PRIMARY KEY (`id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE `user_companies` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `organisation_id` INT NOT NULL,
  `ptw_company_id` INT NOT NULL,
  `user_id` INT NOT NULL,
  PRIMARY KEY (`id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE `user_departments` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `department_id` INT NOT NULL,
  `organisation_id` INT NOT NULL,
  `status` TINYINT NOT NULL,
  `user_id` INT NOT NULL,
  PRIMARY KEY (`id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE `user_devices` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `device_id` VARCHAR(500) NULL,
  `device_type` VARCHAR(50) NULL,
  `end_point` VARCHAR(500) NULL,
  `status` TINYINT(1) NULL,
  `user_id` INT NULL,
  PRIMARY KEY (`id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE `user_module_notification_preferences` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `acm_module_id` INT NOT NULL,
  `is_notification_allowed` TINYINT(1) NOT NULL,
  `org_id` INT NOT NULL,
  `status` TINYINT(1) NOT NULL,
  `user_id` INT NOT NULL,
  PRIMARY KEY (`id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE `user_organisation` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `is_active` TINYINT NOT NULL,
  `organisation_id` INT NOT NULL,
  `status` TINYINT NOT NULL,
  `user_id` INT NOT NULL,
  PRIMARY KEY (`id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE `user_push_notification_history` (
  `id` BIGINT NOT NULL AUTO_INCREMENT,
  `created_by` INT NOT NULL,
  `created_on` DATETIME NOT NULL,
  `is_read` TINYINT(1) NOT NULL,
  `message` VARCHAR(255) NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `module_id` INT NOT NULL,
  `notification_type` VARCHAR(255) NULL,
  `reference_id` INT NULL,
  `status` TINYINT NOT NULL,
  `title` VARCHAR(255) NULL,
  `user_id` INT NOT NULL,
  PRIMARY KEY (`id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE `user_sections` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `organisation_id` INT NOT NULL,
  `section_id` INT NOT NULL,
  `status` TINYINT NOT NULL,
  `user_id` INT NOT NULL,
  PRIMARY KEY (`id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE `users` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `country_code` VARCHAR(10) NULL,
  `display_name` VARCHAR(50) NULL,
  `email` VARCHAR(256) NULL,
  `first_name` VARCHAR(50) NULL,
  `last_name` VARCHAR(50) NULL,
  `mobile_number` VARCHAR(20) NULL,
  `status` TINYINT NOT NULL,
  `whatsapp_country_code` VARCHAR(10) NULL,
  `whatsapp_number` VARCHAR(20) NULL,
  PRIMARY KEY (`id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE `visitor_management` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NOT NULL,
  `created_on` DATETIME NOT NULL,
  `organisation_id` INT NOT NULL,
  `person_to_visit` INT NULL,
  `site_id` INT NOT NULL,
  `status` TINYINT NOT NULL,
  `uid` VARCHAR(255) NULL,
  `visitor_state` VARCHAR(255) NULL,
  `visitor_user_id` INT NULL,
  PRIMARY KEY (`id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE `visitor_management_checks` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `checks` LONGTEXT NULL,
  `status` TINYINT NOT NULL,
  `visitor_management_id` INT NOT NULL,
  PRIMARY KEY (`id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE `work_permit_checks_v2` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `checks` LONGTEXT NULL,
  `organisation_id` INT NOT NULL,
  `status` TINYINT NOT NULL,
  `work_permit_id` INT NOT NULL,
  PRIMARY KEY (`id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE `work_permit_job_types_v2` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `category_id` INT NOT NULL,
  `status` TINYINT NOT NULL,
  `work_permit_id` INT NOT NULL,
  PRIMARY KEY (`id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE `work_permits_v2` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NOT NULL,
  `due_date` DATETIME NULL,
  `end_date` DATETIME NOT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NOT NULL,
  `organisation_id` INT NOT NULL,
  `site_id` INT NULL,
  `start_date` DATETIME NOT NULL,
  `status` TINYINT NOT NULL,
  `uid` VARCHAR(255) NULL,
  `work_permit_state` VARCHAR(500) NULL,
  `work_permit_state_type_id` INT NOT NULL,
  PRIMARY KEY (`id`)
) DEFAULT CHARSET=utf8mb4;

