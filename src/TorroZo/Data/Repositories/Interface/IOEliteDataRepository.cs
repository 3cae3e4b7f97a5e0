namespace TorroZo.Data.Repositories.Interface;

/// <summary>Marks a repository of the data layer.</summary>
public interface IOEliteDataRepository;
