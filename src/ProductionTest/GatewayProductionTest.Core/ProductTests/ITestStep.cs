/*
 * Defines one named, described test step that runs asynchronously against an ITestContext, can be
 * cancelled, and yields a TestStepResult.
 */
using System.Threading;
using System.Threading.Tasks;

namespace GatewayProductionTest.ProductTests;

public interface ITestStep
{
    string Name { get; }
    string Description { get; }
    string? RequiresStepPassed { get; }

    Task<TestStepResult> ExecuteAsync(
        ITestContext context,
        CancellationToken cancellationToken);
}
