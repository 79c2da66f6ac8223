/*
 * Positional records that carry client data, each compared by value across all of its fields.
 */
using Veldatec.Nfse.Domain.Enums;

namespace Veldatec.Nfse.Application.DTOs;

/// <summary>
/// Holds TipoPessoa and DocumentoFormatado next to Documento; SalvarClienteRequest has neither.
/// </summary>
public sealed record ClienteDto(
    Guid Id,
    TipoPessoa TipoPessoa,
    string Documento,
    string DocumentoFormatado,
    string Nome,
    string? NomeFantasia,
    string? InscricaoMunicipal,
    string? Email,
    string? Telefone,
    string? Logradouro,
    string? Numero,
    string? Complemento,
    string? Bairro,
    string? Municipio,
    string? Uf,
    string? CodigoMunicipioIbge,
    string? Cep,
    bool Ativo);

/// <summary>
/// Wraps a ClienteDto with a Reativado flag, and equality compares both.
/// </summary>
public sealed record ClienteSalvoDto(ClienteDto Cliente, bool Reativado);

/// <summary>
/// Id is nullable here, unlike in ClienteDto, and Ativo is true unless passed.
/// </summary>
public sealed record SalvarClienteRequest(
    Guid? Id,
    string Documento,
    string Nome,
    string? NomeFantasia,
    string? InscricaoMunicipal,
    string? Email,
    string? Telefone,
    string? Logradouro,
    string? Numero,
    string? Complemento,
    string? Bairro,
    string? Municipio,
    string? Uf,
    string? CodigoMunicipioIbge,
    string? Cep,
    bool Ativo = true);

/// <summary>
/// Has no Id, InscricaoMunicipal or Ativo, but adds an optional Aviso text.
/// </summary>
public sealed record CadastroConsultaDto(
    string Documento,
    string Nome,
    string? NomeFantasia,
    string? Email,
    string? Telefone,
    string? Logradouro,
    string? Numero,
    string? Complemento,
    string? Bairro,
    string? Municipio,
    string? Uf,
    string? CodigoMunicipioIbge,
    string? Cep,
    string? Aviso);
