/*
 * Checks that the database context's mapping matches the live schema: it reflects over every DbSet
 * property of DatabaseContext, resolved from a test host's scope, and enumerates each set once.
 */
using System.Collections;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TELMEVO.Notification.Orchestrator.Data;

namespace TELMEVO.Notification.Orchestrator.Tests;

public class DatabaseSchemaTests
{
    [Fact]
    public void EveryEntitySetOfTheContextReadsFromTheSchema()
    {
        using var host = new TestHost();
        using var scope = host.Host.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<DatabaseContext>();
        var sets = typeof(DatabaseContext).GetProperties()
            .Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>))
            .ToList();
        // The lower bound makes the test fail if the reflection filter matches too few properties
        // and the loop checks almost nothing.
        Assert.True(sets.Count >= 40);
        foreach (var set in sets)
        {
            // Enumerating runs a SELECT of every mapped column, so a wrong table or column fails.
            foreach (var _ in (IEnumerable)set.GetValue(db)!) break;
        }
    }
}
