/*
 * Adds work permit category values to the template variables when the resolver context holds a
 * WorkPermitV2Dbo. The dictionary is left untouched when the permit has no job type with a loaded
 * category.
 */
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Services.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Services.NotificationVariableContributors
{
    public class WorkPermitV2NotificationVariableContributor : INotificationVariableContributor
    {
        public bool CanContribute(NotificationVariableResolverContext context)
        {
            return context.NotificationDto is WorkPermitV2Dbo;
        }

        public void Contribute(
            NotificationVariableResolverContext context,
            IDictionary<string, string> variables)
        {
            var workPermit = context.NotificationDto as WorkPermitV2Dbo;
            if (workPermit == null)
            {
                return;
            }

            // Job types whose Category is null are ignored, and a null JobTypes list counts as
            // empty.
            var jobTypes = workPermit.JobTypes?
                .Where(jobType => jobType.Category != null)
                .ToList()
                ?? new List<WorkPermitV2JobTypeDbo>();

            if (jobTypes.Count == 0)
            {
                return;
            }

            // Ids are de-duplicated but not sorted, so job types with category ids 3, 3 and 7 give
            // "3, 7".
            var categoryIds = jobTypes
                .Select(jobType => jobType.CategoryId)
                .Distinct()
                .ToList();

            // Blank names are dropped before Distinct, which compares names exactly.
            var categoryNames = string.Join(", ", jobTypes
                .Select(jobType => jobType.Category!.Name)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct());

            // The same values are written under several key spellings. These writes replace any
            // value already stored under these keys.
            variables["CategoryId"] = string.Join(", ", categoryIds);
            variables["categoryId"] = variables["CategoryId"];
            variables["CategoryName"] = categoryNames;
            variables["categoryName"] = categoryNames;
            variables["categoryNames"] = categoryNames;
            variables["workPermitType"] = categoryNames;
        }
    }
}
