/*
 * Starts a real sleep process and checks that ProcessCloser.TryClose refuses it for an own pid, an
 * unknown path or a path under the Steam folder. It then closes it for an ordinary path, and the
 * finally kills it if a refusal case let it live.
 */
using System.Diagnostics;
using Selsatro.AntiCheat.Service.Windows;

namespace Selsatro.Tests.Checker;

public class ProcessCloserTests
{
    [Fact]
    public void Closing_refuses_what_KillGuard_protects_and_closes_the_rest()
    {
        using var victim = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false })!;
        try
        {
            bool Close(HashSet<int> own, string? path) =>
                new ProcessCloser(own, _ => path, () => ["/opt/Steam"]).TryClose(victim.Id);

            Assert.False(Close([victim.Id], "/tmp/tool.exe"));
            Assert.False(Close([], null));
            Assert.False(Close([], "/opt/Steam/steam.exe"));
            Assert.False(victim.HasExited);

            Assert.True(Close([], "/tmp/tool.exe"));
            Assert.True(victim.HasExited);
        }
        finally
        {
            if (!victim.HasExited) victim.Kill();
        }
    }
}
