/*
 * Read-only contract exposing four string properties: PastaDados, PastaLogs, CaminhoSqlite and
 * CaminhoTrial.
 */
namespace Veldatec.Nfse.Application.Abstractions;

public interface IAppDataPaths
{
    string PastaDados { get; }
    string PastaLogs { get; }
    string CaminhoSqlite { get; }
    string CaminhoTrial { get; }
}
