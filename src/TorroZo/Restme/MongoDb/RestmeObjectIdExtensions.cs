namespace TorroZo.Restme.MongoDb;

/// <summary>Empty tests on an optional id (the struct's own methods serve a present one).</summary>
public static class RestmeObjectIdExtensions
{
    public static bool IsNullOrEmpty(this RestmeObjectId? id) => id is not { IsEmpty: false };

    public static bool IsNotNullOrEmpty(this RestmeObjectId? id) => id is { IsEmpty: false };
}
