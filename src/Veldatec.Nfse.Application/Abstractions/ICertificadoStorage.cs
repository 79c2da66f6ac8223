/*
 * Declares storage for PFX certificates: saving an uploaded stream under a file name with its
 * password, optionally for a prestador, protecting and unprotecting password text, and removing a
 * stored file by path.
 */
namespace Veldatec.Nfse.Application.Abstractions;

public interface ICertificadoStorage
{
    Task<CertificadoSalvo> SalvarPfxAsync(Stream conteudo, string nomeArquivo, string senha, CancellationToken cancellationToken = default, Guid? prestadorId = null);
    string ProtegerSenha(string senha);
    string DesprotegerSenha(string senhaProtegida);
    void RemoverArquivo(string caminho);
}
