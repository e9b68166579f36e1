/*
 * Looks up a work permit V2 record by organization and id, leaving all data access to the injected
 * repository.
 */
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Repositories.Interfaces;
using TELMEVO.Notification.Orchestrator.Services.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Services
{
	/// <summary>
	/// Service used for work permit V2 lookups
	/// </summary>
	public class WorkPermitV2Service : IWorkPermitV2Service
	{
		#region Private Members
		private readonly IWorkPermitV2Repository _workPermitV2Repository;
		#endregion

		#region Constructor
		/// <summary>
		/// Construct the service
		/// </summary>
		/// <param name="workPermitV2Repository">instance of IWorkPermitV2Repository</param>
		public WorkPermitV2Service(IWorkPermitV2Repository workPermitV2Repository)
		{
			_workPermitV2Repository = workPermitV2Repository;
		}
		#endregion

		#region Public Methods

		/// <summary>
		/// Get work permit V2 by identifier
		/// </summary>
		/// <param name="orgId">organization identifier</param>
		/// <param name="workPermitId">work permit identifier</param>
		/// <returns>WorkPermitV2Dbo if found; otherwise null</returns>
		public async Task<WorkPermitV2Dbo?> GetByIdAsync(int orgId, int workPermitId)
		{
			// Both ids go to the repository as given. A null result means no matching permit and
			// is returned unchanged.
			return await _workPermitV2Repository.GetByIdAsync(orgId, workPermitId).ConfigureAwait(false);
		}
		#endregion
	}
}
