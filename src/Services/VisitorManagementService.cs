/*
 * Looks up a visitor management record by organization and id, leaving all data access to the
 * injected repository.
 */
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Repositories.Interfaces;
using TELMEVO.Notification.Orchestrator.Services.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Services
{
	/// <summary>
	/// Service used for visitor management lookups
	/// </summary>
	public class VisitorManagementService : IVisitorManagementService
	{
		#region Private Members
		private readonly IVisitorManagementRepository _visitorManagementRepository;
		#endregion

		#region Constructor
		/// <summary>
		/// Construct the service
		/// </summary>
		/// <param name="visitorManagementRepository">instance of IVisitorManagementRepository</param>
		public VisitorManagementService(IVisitorManagementRepository visitorManagementRepository)
		{
			_visitorManagementRepository = visitorManagementRepository;
		}
		#endregion

		#region Public Methods

		/// <summary>
		/// Get visitor management by identifier
		/// </summary>
		/// <param name="orgId">organization identifier</param>
		/// <param name="visitorManagementId">visitor management identifier</param>
		/// <returns>VisitorManagementDbo if found; otherwise null</returns>
		public async Task<VisitorManagementDbo?> GetByIdAsync(int orgId, int visitorManagementId)
		{
			// The organization id is passed along with the record id. A null result from the
			// repository reaches the caller unchanged.
			return await _visitorManagementRepository.GetByIdAsync(orgId, visitorManagementId).ConfigureAwait(false);
		}
		#endregion
	}
}
