/*
 * Tests neuron configuration versioning and neuron application lookup on a per-test core. Each
 * test builds its own repository over that core. Only configurations and applications saved as
 * active are expected back from the lookups.
 */
using TorroZo.Common.Kortex.Configuration;
using TorroZo.Data.Repositories.Kortex.Configuration;

namespace TorroZo.Data.Repositories.Tests.Kortex;

public class NeuronRepositoryTests
{
    private readonly OeCore _core = TestDatabase.NewCore();

    [Fact]
    public async Task ActiveConfigurationIsVersionedOnSaveAndDeactivated()
    {
        var repository = new ConfigurationManagementRepository(_core);
        // Saving assigns the Version that the later assertions compare against.
        var saved = await repository.SaveConfigurationAsync(new NeuronConfiguration
        {
            NeuronId = "billing", Environment = "prod", IsActive = true
        });
        await repository.SaveConfigurationAsync(new NeuronConfiguration { NeuronId = "billing", Environment = "dev", IsActive = true });

        // The assigned version string is 8 characters long. GetLatestVersionAsync reports the same
        // value for that neuron and environment.
        Assert.Equal(8, saved.Version.Length);
        Assert.Equal(saved.Version, await repository.GetLatestVersionAsync("billing", "prod"));
        Assert.Equal(2, (await repository.GetConfigurationsByNeuronAsync("billing")).Count);
        // Two configurations exist for billing, but only the prod one matches the environment
        // query.
        Assert.Single(await repository.GetConfigurationsByEnvironmentAsync("prod"));

        // The first deactivation returns true. A second one on the now inactive configuration
        // returns false, and the latest version then reads as an empty string.
        Assert.True(await repository.DeactivateConfigurationAsync("billing", "prod"));
        Assert.False(await repository.DeactivateConfigurationAsync("billing", "prod"));
        Assert.Equal(string.Empty, await repository.GetLatestVersionAsync("billing", "prod"));
    }

    [Fact]
    public async Task ActiveApplicationIsFoundByNeuronOrClientAndStampedOnAccess()
    {
        var repository = new NeuronApplicationRepository(_core);
        await repository.SaveNeuronAsync(new NeuronApplication { NeuronId = "billing", ClientId = "c1", IsActive = true });
        // old is saved without setting IsActive, so GetNeuronAsync returns null for it and only
        // billing counts as active.
        await repository.SaveNeuronAsync(new NeuronApplication { NeuronId = "old", ClientId = "c2" });

        Assert.Equal("billing", (await repository.GetNeuronByClientIdAsync("c1"))!.NeuronId);
        Assert.Null(await repository.GetNeuronAsync("old"));
        Assert.Single(await repository.GetAllActiveNeuronsAsync());

        // Access stamping sets LastAccessed, which is then read back through the neuron lookup.
        await repository.UpdateLastAccessedAsync("billing");
        Assert.NotNull((await repository.GetNeuronAsync("billing"))!.LastAccessed);
    }
}
