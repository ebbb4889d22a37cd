/*
 * Removes steps named "4G 模块" or "SIM 卡", and steps that require either to pass, using exact,
 * case-sensitive name matches.
 */
namespace GatewayProductionTest.ProductTests;

public static class ProductTestSteps
{
    public static IReadOnlyList<ITestStep> WithoutCellular(IReadOnlyList<ITestStep> steps) =>
        steps.Where(s => s.Name is not "4G 模块" and not "SIM 卡" && s.RequiresStepPassed is not "4G 模块" and not "SIM 卡").ToArray();
}
