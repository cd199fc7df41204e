/*
 * Tests two installer rules that need no WPF: splitting an uninstall command into its executable
 * and arguments, and turning an exception into one sentence for the person.
 */
using Dordetix.Setup;
using Xunit;

namespace Dordetix.Tests;

/// <summary>Las reglas del instalador que no necesitan WPF, con sus archivos enlazados a este proyecto.</summary>
public sealed class InstallerTests
{
    /// <summary>
    /// The cases cover a quoted path with spaces, an unquoted path with spaces that still splits
    /// after .exe, and outer spaces trimmed with no arguments left, which gives an empty string.
    /// </summary>
    [Theory]
    [InlineData("\"C:\\Program Files\\LorvaZo\\unins000.exe\" /SILENT", @"C:\Program Files\LorvaZo\unins000.exe", "/SILENT")]
    [InlineData(@"C:\Juegos\LorvaZo\Uninstall LorvaZo.exe /S", @"C:\Juegos\LorvaZo\Uninstall LorvaZo.exe", "/S")]
    [InlineData(@"  C:\LorvaZo\unins000.exe ", @"C:\LorvaZo\unins000.exe", "")]
    public void SplitCommandSeparatesTheUninstallerFromItsArguments(string command, string exe, string args)
    {
        Installer.SplitCommand(command, out var gotExe, out var gotArgs);
        Assert.Equal((exe, args), (gotExe, gotArgs));
    }

    [Fact]
    public void ExplainGivesASentenceForEachFailure()
    {
        // An AggregateException is expected to be unwrapped, so its inner exception's own message
        // is shown as it is.
        Assert.Equal("Cerrá el juego.", Installer.Explain(new AggregateException(new InvalidOperationException("Cerrá el juego."))));
        Assert.StartsWith("No tenemos permiso", Installer.Explain(new UnauthorizedAccessException()));
        Assert.StartsWith("No hay espacio", Installer.Explain(new IOException("lleno", unchecked((int)0x80070070))));
        Assert.StartsWith("Windows no nos dejó copiar", Installer.Explain(new IOException("en uso")));
        Assert.Equal("Algo salió mal mientras trabajábamos. Probá de nuevo.", Installer.Explain(new FormatException()));
    }
}
