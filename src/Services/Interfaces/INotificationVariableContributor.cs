/*
 * Contributors report whether they apply to a resolver context and write string variables into a
 * caller-supplied dictionary.
 */
namespace TELMEVO.Notification.Orchestrator.Services.Interfaces;

public interface INotificationVariableContributor
{
    bool CanContribute(NotificationVariableResolverContext context);
    void Contribute(NotificationVariableResolverContext context, IDictionary<string, string> variables);
}
