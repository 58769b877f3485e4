/*
 * Checks the rules that consent and reporting rest on, one unit at a time. It covers which
 * registry value sets the telemetry flag, how a version string maps to a deployment environment,
 * what the instrumentation key service accepts and returns, and that a property may not be given
 * twice. The registry test points REGISTRY_STUB_DIR at its own directory and restores the shared
 * one afterwards. This keeps its writes away from the other tests in the collection.
 */
using CameraStation.OnlineInstaller.Telemetering;
using CameraStation.OnlineInstaller.Telemetering.Environments;
using CameraStation.OnlineInstaller.Telemetering.Environments.Private;
using CameraStation.OnlineInstaller.Telemetering.Extensions;
using CameraStation.OnlineInstaller.Telemetering.Private;
using CameraStation.OnlineInstaller.Telemetering.Windows.RegistryAccess.Private;
using Xunit;

namespace CameraStation.OnlineInstaller.Tests;

/// <summary>
/// The rules that consent and reporting rest on.
/// </summary>
[Collection(nameof(InstallerFixture))]
public class TelemetryRuleTests(InstallerFixture fixture)
{
    [Fact]
    public void TelemetryRegistryIo_TakesTheClientValueThenTheServerValueElseOn()
    {
        // A separate stub directory means the checks below start with no stored values.
        Environment.SetEnvironmentVariable("REGISTRY_STUB_DIR", Path.Combine(fixture.Root, "precedence"));
        var paths = new KnownRegistryPaths();
        var factory = new RegistryAccessorFactory();
        var registryIo = new TelemetryRegistryIo(paths, factory);
        try
        {
            // With neither value set, the flag defaults to on.
            Assert.True(registryIo.GetTelemetryEnabled());

            // A local-machine server value of 0 turns the flag off while no client value exists.
            factory.CreateLocal(paths.ServerBasePath).Set("Telemetry.MayShareAnonymousData", 0);
            Assert.False(registryIo.GetTelemetryEnabled());

            // A current-user client value of 1 overrides the server's 0, so the client value takes
            // precedence.
            factory.CreateCurrentUser(paths.ClientBasePath).Set("Telemetry.MayShareAnonymousData", 1);
            Assert.True(registryIo.GetTelemetryEnabled());
        }
        finally
        {
            Environment.SetEnvironmentVariable("REGISTRY_STUB_DIR", Path.Combine(fixture.Root, "registry"));
        }
    }

    [Theory]
    [InlineData("2.1.0", true)]
    [InlineData("0.9.1", false)]
    [InlineData("5", false)]
    [InlineData(null, false)]
    public void DeploymentEnvironmentProvider_GivesProductionForANonZeroMajorElseTest(string? version, bool production)
    {
        // "2.1.0" is expected to give Production, while "0.9.1", "5" and null are expected to give
        // Test. The null-forgiving version! passes null through unchanged.
        Assert.Equal(production ? DeploymentEnvironment.Production : DeploymentEnvironment.Test,
            new DeploymentEnvironmentProvider(new BuildConfiguration(), version!).GetDeploymentEnvironment());
    }

    [Fact]
    public void InstrumentationKeyService_DecryptsOnlyItsOwnTextAndHasNoKeyHere()
    {
        Assert.True(InstrumentationKeyService.TryDecrypt(InstrumentationKeyService.Encrypt("text"), out var decrypted));
        Assert.Equal("text", decrypted);
        // A fixed string that Encrypt did not produce is expected to make TryDecrypt return false
        // rather than throw.
        Assert.False(InstrumentationKeyService.TryDecrypt("bm90IGl0cyBvdXRwdXQ=", out _));

        // No key is available here, so GetInstrumentationKey must throw for every
        // DeploymentEnvironment value.
        foreach (var environment in Enum.GetValues<DeploymentEnvironment>())
            Assert.ThrowsAny<Exception>(() => new InstrumentationKeyService().GetInstrumentationKey(environment));
    }

    [Fact]
    public void ToStringDictionary_ThrowsOnAPropertyGivenTwice()
    {
        TelemetryProperties properties = new() { { TelemetryProperty.ProductName, "installer" } };

        // With adds ProductName a second time, and ToStringDictionary must reject the duplicate
        // with an ArgumentException.
        Assert.Throws<ArgumentException>(() =>
            properties.AsTuple().With(TelemetryProperty.ProductName, "again").ToStringDictionary());
    }
}
