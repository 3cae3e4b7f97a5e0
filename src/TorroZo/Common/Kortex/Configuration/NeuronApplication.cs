namespace TorroZo.Common.Kortex.Configuration;

/// <summary>A registered neuron (service) application and its client id.</summary>
public class NeuronApplication : BaseEntity
{
    public string NeuronId { get; set; } = string.Empty;
    public string ClientId { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public DateTime? LastAccessed { get; set; }
}
