/*
 * Carries an uploaded PFX stream with its file name and password; PrestadorId defaults to null.
 */
namespace Veldatec.Nfse.Application.DTOs;

public sealed record UploadCertificadoRequest(
    Stream ConteudoPfx,
    string NomeArquivo,
    string Senha,
    Guid? PrestadorId = null);
