/*
 * Declares one asynchronous lookup that takes a CPF or CNPJ string and returns registration data
 * wrapped in a Result.
 */
using Veldatec.Nfse.Application.Common;
using Veldatec.Nfse.Application.DTOs;

namespace Veldatec.Nfse.Application.Abstractions;

/// <summary>Consulta dados publicos por CPF/CNPJ.</summary>
public interface ICadastroDocumentoConsulta
{
    Task<Result<CadastroConsultaDto>> ConsultarAsync(string documento, CancellationToken cancellationToken = default);
}
