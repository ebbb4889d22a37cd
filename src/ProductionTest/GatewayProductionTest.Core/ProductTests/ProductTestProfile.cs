namespace GatewayProductionTest.ProductTests;

public sealed record TestItemDefinition(string Name, string Description);

/// <summary>测试步骤的成功/失败结果，附带可选的错误信息与解析出的字段。</summary>
public sealed record TestStepResult(
    bool Passed,
    string Value,
    string? Error = null,
    IReadOnlyDictionary<string, string>? Fields = null);

/// <summary>
/// 每个业务产品必须提供自己的 Profile。公共引擎只读取此接口，不得通过类型名称或默认产品名称猜测测试流程。
/// </summary>
public interface IProductTestProfile
{
    string Model { get; }
    bool RequiresSidProvisioning { get; }
    /// <summary>
    /// Independent of IsHardwareVerified, which defaults to false unless a profile overrides it.
    /// </summary>
    bool IsRunnable { get; }

    /// <summary>
    /// 业务流程是否已经经过真实硬件验收。只有为 true 的 Profile 才能开放「自动生产测试」。
    /// 这是产品/验收状态，而不是测试结果状态：某一轮硬件失败时，覆盖本轮结果不会撤销已验收的产品流程。
    /// </summary>
    bool IsHardwareVerified => false;
    /// <summary>
    /// 产品是否有「非4G」版本。选「非4G」时使用 <see cref="NonCellularHardwareSteps"/>，
    /// 把蜂窝相关步骤从测试项目里去掉；选「4G」时始终用 <see cref="HardwareSteps"/>。
    /// </summary>
    bool SupportsNonCellularVariant => true;
    IReadOnlyList<TestItemDefinition> HardwareTestItems { get; }
    /// <summary>
    /// Used for every version type not containing "非4G". The default NonCellularHardwareSteps
    /// filters this same list, so cellular steps belong here too.
    /// </summary>
    IReadOnlyList<ITestStep> HardwareSteps { get; }

    /// <summary>不含蜂窝相关步骤的硬件流程。</summary>
    IReadOnlyList<ITestStep> NonCellularHardwareSteps => ProductTestSteps.WithoutCellular(HardwareSteps);

    /// <summary>
    /// 按测试台「是否4G」的取值返回硬件流程。非「非4G」一律用标准 <see cref="HardwareSteps"/>，保证接 4G 模块时流程完全不变。
    /// </summary>
    IReadOnlyList<ITestStep> GetHardwareSteps(string versionType) =>
        versionType.Contains("非4G", StringComparison.Ordinal) ? NonCellularHardwareSteps : HardwareSteps;
}
