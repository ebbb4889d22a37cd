/*
 * Holds the fixed list of seven product test profiles and gives case-insensitive lookup by model
 * name. The static constructor checks each runnable profile once: it must have steps, as many test
 * items as steps, and step names that are unique ignoring case. A failed check throws
 * InvalidOperationException, which the runtime wraps in a TypeInitializationException on first use
 * of the class.
 */
using GatewayProductionTest.ProductTests.DLOS8N;
using GatewayProductionTest.ProductTests.DLOS8NR;
using GatewayProductionTest.ProductTests.LPS8N;
using GatewayProductionTest.ProductTests.LPS8NP;
using GatewayProductionTest.ProductTests.LPS8V2;
using GatewayProductionTest.ProductTests.LG308N;
using GatewayProductionTest.ProductTests.MS48;

namespace GatewayProductionTest.ProductTests;

public static class ProductTestRegistry
{
    static readonly IReadOnlyDictionary<string, IProductTestProfile> Profiles;
    public static IReadOnlyList<IProductTestProfile> All { get; } = new IProductTestProfile[] { new Lps8NTestProfile(), new Lps8NpTestProfile(), new Dlos8NTestProfile(), new Dlos8NrTestProfile(), new Lps8V2TestProfile(), new Lg308NTestProfile(), new Ms48TestProfile() };
    /// <summary>
    /// Builds a new array on every access, filtering the same All list.
    /// </summary>
    public static IReadOnlyList<IProductTestProfile> Runnable => [.. All.Where(x => x.IsRunnable)];
    static ProductTestRegistry()
    {
        foreach (var profile in All.Where(x => x.IsRunnable))
        {
            if (profile.HardwareSteps.Count == 0) throw new InvalidOperationException($"{profile.Model} 已标记可运行，但没有测试步骤");
            if (profile.HardwareTestItems.Count != profile.HardwareSteps.Count) throw new InvalidOperationException($"{profile.Model} 测试项目与执行步骤数量不一致");
            var duplicate = profile.HardwareSteps.GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase).FirstOrDefault(x => x.Count() > 1);
            if (duplicate is not null) throw new InvalidOperationException($"{profile.Model} 存在重名测试步骤：{duplicate.Key}");
        }
        // The lookup covers all profiles, not only runnable ones. ToDictionary throws if two
        // models differ only by case.
        Profiles = All.ToDictionary(x => x.Model, StringComparer.OrdinalIgnoreCase);
    }
    /// <summary>
    /// An unknown model throws NotSupportedException instead of returning null.
    /// </summary>
    public static IProductTestProfile Get(string model) => Profiles.TryGetValue(model, out var profile) ? profile : throw new NotSupportedException($"未注册独立测试目录：{model}");
}
