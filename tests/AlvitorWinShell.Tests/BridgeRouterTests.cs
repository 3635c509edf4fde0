using System.Text.RegularExpressions;
using static Alvitor.WinShell.Tests.Service;

namespace Alvitor.WinShell.Tests;

public sealed class BridgeRouterTests(Service service) : IClassFixture<Service>
{
    [Fact]
    public async Task AutosaveWritesTheRecoveryFile()
    {
        var (_, bridge, dataDir) = service.Open();
        await bridge.HandleAsync("projectFiles", Json("""{"action":"autosave","project":{"a":1}}"""));
        Assert.Equal("""{"a":1}""", File.ReadAllText(Path.Combine(dataDir, "Recovery", "latest.alvitor.json")));
    }
}
