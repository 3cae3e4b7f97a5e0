namespace TorroZo.Common.Kortex.Configuration;

/// <summary>The configuration of one neuron (service) in one environment.</summary>
public class NeuronConfiguration : BaseEntity
{
    public string NeuronId { get; set; } = string.Empty;
    public string Environment { get; set; } = string.Empty;
    public bool IsActive { get; set; }

    /// <summary>A short tag that changes on every save.</summary>
    public string Version { get; set; } = string.Empty;

    public DateTime LastUpdated { get; set; }
}
