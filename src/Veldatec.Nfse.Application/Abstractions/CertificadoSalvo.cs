namespace Veldatec.Nfse.Application.Abstractions;

/// <summary>
/// Where a PFX was stored and what was read from it; the password is kept only in protected form.
/// </summary>
public sealed record CertificadoSalvo(
    string CaminhoArquivo,
    string NomeArquivo,
    string SenhaProtegida,
    DateTime ValidoAte,
    string Subject,
    string? Cnpj);
