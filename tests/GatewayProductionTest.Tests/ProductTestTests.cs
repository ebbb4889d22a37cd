/*
 * Drives the product-test registry and single steps against FakeGateway, checking pass or fail,
 * the commands sent and the identity fields returned. One test runs the gateway's real shell
 * script through the local sh, which is why it is marked ShellFact.
 */
using System.Diagnostics;
using GatewayProductionTest.ProductTests;

namespace GatewayProductionTest.Tests;

public class ProductTestTests
{
    /// <summary>
    /// A null serial marks a model whose run should return no identity fields at all.
    /// </summary>
    [Theory]
    [InlineData("LPS8N", "ps8lb123456")]
    [InlineData("LPS8NP", "lps8npa123456")]
    [InlineData("DLOS8N", "os8lb123456")]
    [InlineData("LG308N", "308na123456")]
    [InlineData("LPS8V2", null)]
    [InlineData("MS48", null)]
    public async Task HardwareTestPassesEveryStepOfAHealthyGatewayAndReturnsItsIdentity(string model, string? serial)
    {
        var gateway = new FakeGateway();
        gateway.Identity["SN"] = serial ?? string.Empty;
        var passed = new HashSet<string>();
        var fields = new Dictionary<string, string>();
        // Steps run in registry order, and each must name a prerequisite that has already passed,
        // so the list order respects its dependencies.
        foreach (var step in ProductTestRegistry.Get(model).GetHardwareSteps("标准版本"))
        {
            Assert.True(step.RequiresStepPassed is null || passed.Contains(step.RequiresStepPassed), step.Name);
            var result = await step.ExecuteAsync(gateway, CancellationToken.None);
            Assert.True(result.Passed, $"{step.Name}: {result.Error}");
            passed.Add(step.Name);
            // If two steps report the same field, the later value wins.
            foreach (var field in result.Fields ?? new Dictionary<string, string>()) fields[field.Key] = field.Value;
        }

        var expected = new Dictionary<string, string>();
        if (serial is not null)
        {
            // From the fake's raw values, LAN_RAW "A84041000001" is expected as MAC1
            // "a8:40:41:00:00:01", and WIFI_RAW "A84041000002" as EUI "a84041ffff000002", with
            // "ffff" inserted after the first three bytes.
            expected = new() { ["SN"] = serial, ["MAC1"] = "a8:40:41:00:00:01", ["MAC2"] = "a8:40:41:00:00:02", ["EUI"] = "a84041ffff000002", ["LOCAL_KEY"] = FakeGateway.LocalKey };
            if (model == "LG308N") expected["ETH1_MAC"] = "a8:40:41:00:00:03";
        }
        Assert.Equal(expected, fields);
    }

    [Fact]
    public void RegistryRunsSixModelsRejectsUnknownOnesAndNon4GDropsCellularSteps()
    {
        // Runnable order is checked as well as membership.
        Assert.Equal(["LPS8N", "LPS8NP", "DLOS8N", "LPS8V2", "LG308N", "MS48"], ProductTestRegistry.Runnable.Select(p => p.Model));
        Assert.Throws<NotSupportedException>(() => ProductTestRegistry.Get("LPS8X"));
        var profile = ProductTestRegistry.Get("LPS8N");
        var standard = profile.GetHardwareSteps("标准版本").Select(s => s.Name).ToArray();
        Assert.Contains("4G 模块", standard);
        Assert.Contains("SIM 卡", standard);
        // Dropping exactly the two cellular steps from the "标准版本" list must give the "非4G版本" list,
        // in the same order.
        Assert.Equal(standard.Except(["4G 模块", "SIM 卡"]), profile.GetHardwareSteps("非4G版本").Select(s => s.Name));
        foreach (var steps in ProductTestRegistry.Runnable.Select(p => p.GetHardwareSteps("非4G版本")))
            Assert.All(steps, s => Assert.True(s.RequiresStepPassed is null || steps.Any(r => r.Name == s.RequiresStepPassed), s.Name));
    }

    [Fact]
    public async Task LoRaStepIsNotPassedByTheEchoOfItsOwnCommandButByARealRxpkLine()
    {
        var step = ProductTestRegistry.Get("LPS8N").HardwareSteps.Single(s => s.Name == "LoRa");
        // Shell = Ok echoes the command itself, so output holding only the command's own text must
        // fail.
        Assert.False((await step.ExecuteAsync(new FakeGateway { Shell = FakeGateway.Ok }, default)).Passed);
        var rxpk = new FakeGateway { Shell = c => FakeGateway.Ok(c + "\nfwd[42]: {\"rxpk\":[{\"freq\":868.1}]}") };
        Assert.True((await step.ExecuteAsync(rxpk, default)).Passed);
    }

    [ShellFact]
    public async Task Lps8V2CellularStepFailsWhenTheUsbListHoldsNoSupportedModule()
    {
        var step = ProductTestRegistry.Get("LPS8V2").HardwareSteps.Single(s => s.Name == "4G 模块");
        Assert.False((await step.ExecuteAsync(Device("P:  Vendor=1d6b ProdID=0002 Rev=05.04"), default)).Passed);
        Assert.True((await step.ExecuteAsync(Device("P:  Vendor=2c7c ProdID=0125 Rev=03.18"), default)).Passed);

        // The script defines a shell function named cat that prints the given USB line, then runs
        // the step's real command, so the step's own parsing decides the result. The first line
        // must fail and the second must pass.
        static FakeGateway Device(string usbDevices) => new() { Shell = command => Sh($"cat() {{ echo '{usbDevices}'; }}; {command}") };
    }

    private static ShellCommandResult Sh(string script)
    {
        using var shell = Process.Start(new ProcessStartInfo("sh", ["-c", script]) { RedirectStandardOutput = true })!;
        var output = shell.StandardOutput.ReadToEnd();
        shell.WaitForExit();
        // Copies the result shape the steps use: success only on exit code 0, and an error of "退出码
        // " plus the code.
        return new(shell.ExitCode == 0, shell.ExitCode, output, $"退出码 {shell.ExitCode}");
    }

    [Theory]
    [InlineData("LAN_RAW", "000000000000")]
    [InlineData("SN", "os8lb123456")]
    public async Task IdentityStepFailsOnAZeroMacOrAWrongSerial(string key, string value)
    {
        var gateway = new FakeGateway();
        gateway.Identity[key] = value;
        // The pattern needs "ps8", then l or n, a letter and six digits. "ps8lb123456" matches and
        // "os8lb123456" does not.
        var result = await new OpenWrtIdentityStep("LPS8N", 11, "^ps8[ln][a-zA-Z][0-9]{6}$").ExecuteAsync(gateway, default);
        Assert.False(result.Passed);
        // A failure reports no fields, not a partial identity.
        Assert.Null(result.Fields);
    }

    [Fact]
    public async Task IdentityStepFailsWithTheErrorOfAFailingRead()
    {
        // Only the WIFI_RAW read fails; the other reads get their default answers.
        var gateway = new FakeGateway { Shell = c => c.Contains("WIFI_RAW") ? new(false, 1, "", "退出码 1") : null };
        var result = await new OpenWrtIdentityStep("LPS8N", 11, "^ps8[ln][a-zA-Z][0-9]{6}$").ExecuteAsync(gateway, default);
        Assert.Equal((false, "退出码 1"), (result.Passed, result.Error));
    }

    [Fact]
    public async Task ShellStepRetriesThenFailsWithTheLastErrorAndCleansUpEitherWay()
    {
        // With retryCount 2 the probe runs twice in all, as the expected command lists show.
        var step = new ShellTestStep("USB", "", "probe", "ok", TimeSpan.FromSeconds(1), retryCount: 2, cleanupCommand: "cleanup");
        var attempt = 0;
        // The counter puts the attempt number into each error, so "退出码 2" shows that the last
        // attempt's error is the one reported.
        var failing = new FakeGateway { Shell = c => c == "probe" ? new(false, ++attempt, "", $"退出码 {attempt}") : null };
        var failed = await step.ExecuteAsync(failing, default);
        Assert.Equal((false, "退出码 2"), (failed.Passed, failed.Error));
        // Cleanup runs once, after the final failed attempt.
        Assert.Equal(["probe", "probe", "cleanup"], failing.Commands);

        var healthy = new FakeGateway();
        Assert.True((await step.ExecuteAsync(healthy, default)).Passed);
        Assert.Equal(["probe", "cleanup"], healthy.Commands);
    }

    [Fact]
    public async Task PowerReconnectFailsWithoutRebootEvidenceAndNeedsASerialConnection()
    {
        var step = new PowerReconnectStep("PoE 供电", "", "download", "switch power", "ok");
        var noReboot = new FakeGateway { RebootSeen = false };
        Assert.False((await step.ExecuteAsync(noReboot, default)).Passed);
        // Without reboot evidence the step fails without sending any shell command.
        Assert.Empty(noReboot.Commands);

        var ssh = new FakeGateway { Serial = false };
        // Over a non-serial connection the step throws before showing the operator anything.
        await Assert.ThrowsAsync<InvalidOperationException>(() => step.ExecuteAsync(ssh, default));
        Assert.Empty(ssh.Prompts);
    }

    [Fact]
    public async Task WifiStepTriesEachConfiguredSsidShellQuotedAndPassesOnTheFirstThatSucceeds()
    {
        var step = ProductTestRegistry.Get("LPS8N").HardwareSteps.Single(s => s.Name == "Wi-Fi");
        var saved = ProductTestOptions.WifiSsids;
        // The full-width "，" and the ASCII ',' both separate names, giving "Lab A", "O'Brien" and
        // "Spare". WifiSsids is static, so it is restored in finally.
        ProductTestOptions.WifiSsids = "Lab A，O'Brien,Spare";
        try
        {
            // Only the command quoting O'Brien succeeds, so "Spare" is never tried and two
            // commands are sent.
            var gateway = new FakeGateway { Shell = c => new(c.Contains("'O'\\''Brien'"), 0, "", "退出码 1") };
            var result = await step.ExecuteAsync(gateway, default);
            Assert.True(result.Passed);
            Assert.Equal(2, gateway.Commands.Count);
            Assert.Contains("grep -F 'Lab A' -A 5", gateway.Commands[0]);
            // The single quote is written as '\'' to close the quote, add an escaped quote and
            // reopen it.
            Assert.Contains("grep -F 'O'\\''Brien' -A 5", gateway.Commands[1]);
        }
        finally
        {
            ProductTestOptions.WifiSsids = saved;
        }
    }
}

/// <summary>A fact that runs a gateway's own shell command through this machine's POSIX sh.</summary>
public sealed class ShellFactAttribute : FactAttribute
{
    public ShellFactAttribute()
    {
        if (OperatingSystem.IsWindows()) Skip = "needs a POSIX sh";
    }
}
