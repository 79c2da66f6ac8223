/*
 * Import counts: items included, items updated, total in source, and source name.
 */
namespace Veldatec.Nfse.Application.DTOs;

public sealed record ImportarListaNacionalResultado(
    int Incluidos,
    int Atualizados,
    int TotalFonte,
    string Fonte);
