using TorroZo.Common.Global;

namespace TorroZo.Restme;

/// <summary>Process-wide access to the one default OeCore.</summary>
public static class OeGlobalHub
{
    public static OeCore CoreInstance => OeCore.InstanceDefault;
}
