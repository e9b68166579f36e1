/*
 * Adds category variables to the template variables when the item being notified about is a V2
 * work permit. It gathers the categories of the permit's job types and writes their ids and names
 * under several key spellings, so templates written with either casing resolve.
 */
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Extensions;
using TELMEVO.Notification.Orchestrator.Services.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Services.NotificationVariableContributors
{
    /// <summary>
    /// Contributor for work permit V2 notification variables.
    /// Surfaces the permitted work types configured on the request as {#CategoryId#}, {#CategoryName#},
    /// {#categoryNames#} and {#workPermitType#} so template content and subjects can reference them.
    /// </summary>
    public class WorkPermitV2NotificationVariableContributor : INotificationVariableContributor
    {
        public bool CanContribute(NotificationVariableResolverContext context)
        {
            // Contribute checks the type again itself, so calling it without this check is
            // harmless.
            return context.NotificationDto is WorkPermitV2Dbo;
        }

        public void Contribute(NotificationVariableResolverContext context, IDictionary<string, string> variables)
        {
            var permit = context.NotificationDto as WorkPermitV2Dbo;
            if (permit == null)
            {
                return;
            }

            // A null JobTypes collection is treated as empty. Job types without a loaded Category
            // are dropped, since their names cannot be read.
            var jobTypes = (permit.JobTypes ?? new List<WorkPermitV2JobTypeDbo>())
                .Where(jobType => jobType.Category != null)
                .ToList();

            // When no categorised job types remain, no variables are written and any existing
            // values for these keys stay as they were.
            if (jobTypes.Count == 0)
            {
                return;
            }

            // Ids are deduplicated. For job types in categories 3, 3 and 5 this gives "3, 5".
            var categoryIds = jobTypes.Select(jobType => jobType.CategoryId).Distinct().ToList();
            // Blank names are dropped and duplicates removed with an exact, case-sensitive
            // comparison, keeping first-seen order.
            var categoryNames = string.Join(", ", jobTypes
                .Select(jobType => jobType.Category.Name)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct());

            variables["CategoryId"] = string.Join(", ", categoryIds);
            // The lowercase alias reuses the joined string, so both keys always hold identical
            // text.
            variables["categoryId"] = variables["CategoryId"];
            variables["CategoryName"] = categoryNames;
            variables["categoryName"] = categoryNames;
            variables["categoryNames"] = categoryNames;
            // workPermitType carries the same joined category names as the other name keys.
            variables["workPermitType"] = categoryNames;
        }
    }
}
