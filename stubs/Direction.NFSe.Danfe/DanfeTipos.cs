// Stand-in for the option and result types of the Direction.NFSe.Danfe library (not served by any
// registry here): only the members the program uses.
namespace Direction.NFSe.Danfe;

public sealed class DanfeOptions
{
    public string BasePath { get; set; } = string.Empty;
    public string TemplatePath { get; set; } = string.Empty;
    public string EstadosCsvPath { get; set; } = string.Empty;
    public string MunicipiosCsvPath { get; set; } = string.Empty;
}

/// <summary>Homologation prints "sem valor fiscal" on the document.</summary>
public enum DanfeEnvironment { Homologation, Production }

public sealed record DanfeWarning(string Message);

public sealed record DanfeResult(byte[] PdfBytes, IReadOnlyList<DanfeWarning> Warnings);
