namespace TorroZo.Common.System;

/// <summary>A platform setting, found by its key.</summary>
public class SystemSetting : BaseEntity
{
    public string Key { get; set; } = "";
    public string Category { get; set; } = "";
}
