namespace TorroZo.Restme;

/// <summary>
/// Client of a storage server: a file's bytes are posted to and read from its path under the base
/// URL (e.g. http://127.0.0.1:9400/biz-data/merchant/file.pdf). stubs/storage is such a server.
/// </summary>
public class Rest(string baseUrl)
{
    private static readonly HttpClient Http = new();

    private string BaseUrl { get; } = baseUrl.TrimEnd('/');

    /// <summary>Stores the stream's bytes under the path, replacing what was there.</summary>
    public async Task PostAsync(string path, Stream data)
    {
        // The content is not disposed: that would close the caller's stream, which stays theirs.
        using var response = await Http.PostAsync(Address(path), new StreamContent(data));
        response.EnsureSuccessStatusCode();
    }

    /// <summary>The bytes stored under the path, or null when there are none.</summary>
    public async Task<byte[]?> GetAsync(string path)
    {
        using var response = await Http.GetAsync(Address(path));
        if (response.StatusCode == global::System.Net.HttpStatusCode.NotFound)
            return null;
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync();
    }

    private Uri Address(string path)
        => new(BaseUrl + "/" + string.Join('/', path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.EscapeDataString)));
}
