/*
 * Manages client records (tomadores): document lookup, listing, reading, saving and soft deletion.
 * Writes first call GarantirPodeManterAsync, which reloads the signed-in user and checks
 * PodeManterClientes; the reads shown do no permission check. SalvarAsync builds a
 * DocumentoFederal and an Endereco from the request. Without an Id it creates a client, or
 * reactivates an inactive one with the same document. With an Id it updates the client, whose
 * document may not change. Deletion only marks a client inactive, which is what lets a later
 * create with the same document revive it.
 */
using Veldatec.Nfse.Application.Abstractions;
using Veldatec.Nfse.Application.Abstractions.Repositories;
using Veldatec.Nfse.Application.Common;
using Veldatec.Nfse.Application.DTOs;
using Veldatec.Nfse.Domain.Entities;
using Veldatec.Nfse.Domain.ValueObjects;

namespace Veldatec.Nfse.Application.Services;

public class ClienteAppService
{
    private readonly IClienteRepository _clientes;
    private readonly IUsuarioRepository _usuarios;
    private readonly ICurrentUser _currentUser;
    private readonly IUnitOfWork _uow;
    private readonly ICadastroDocumentoConsulta _cadastroConsulta;

    public ClienteAppService(
        IClienteRepository clientes,
        IUsuarioRepository usuarios,
        ICurrentUser currentUser,
        IUnitOfWork uow,
        ICadastroDocumentoConsulta cadastroConsulta)
    {
        _clientes = clientes;
        _usuarios = usuarios;
        _currentUser = currentUser;
        _uow = uow;
        _cadastroConsulta = cadastroConsulta;
    }

    /// <summary>
    /// Passes the raw document straight to ICadastroDocumentoConsulta, with no permission check or
    /// parsing here.
    /// </summary>
    public Task<Result<CadastroConsultaDto>> ConsultarDocumentoAsync(string documento, CancellationToken ct = default)
        => _cadastroConsulta.ConsultarAsync(documento, ct);

    public async Task<Result<IReadOnlyList<ClienteDto>>> ListarAsync(
        string? filtro = null,
        bool apenasAtivos = true,
        CancellationToken ct = default)
    {
        var lista = await _clientes.ListarAsync(filtro, apenasAtivos, ct);
        // Each entity goes through ToDto, which parses its document again to produce the formatted
        // form.
        var dtos = lista.Select(ToDto).ToList();
        return Result.Ok<IReadOnlyList<ClienteDto>>(dtos);
    }

    public async Task<Result<PaginaResultado<ClienteDto>>> ListarPaginadoAsync(
        PaginacaoRequest paginacao,
        string? filtro = null,
        bool apenasAtivos = true,
        CancellationToken ct = default)
    {
        var pagina = await _clientes.ListarPaginadoAsync(paginacao, filtro, apenasAtivos, ct);
        // The repository page's items are converted with ToDto.
        return Result.Ok(pagina.Map(ToDto));
    }

    public async Task<Result<ClienteDto>> ObterAsync(Guid id, CancellationToken ct = default)
    {
        var cliente = await _clientes.ObterPorIdAsync(id, ct);
        return cliente is null
            ? Result.Fail<ClienteDto>("Tomador não encontrado.")
            : Result.Ok(ToDto(cliente));
    }

    public async Task<Result<ClienteSalvoDto>> SalvarAsync(SalvarClienteRequest request, CancellationToken ct = default)
    {
        var permissao = await GarantirPodeManterAsync(ct);
        if (!permissao.Sucesso)
            return Result.Fail<ClienteSalvoDto>(permissao.Erro!);

        try
        {
            // Any ArgumentException thrown while building these value objects or updating the
            // entities is caught at the end and returned as a failure carrying its message.
            var documento = DocumentoFederal.Criar(request.Documento!);
            var endereco = new Endereco(
                request.Logradouro!,
                request.Numero!,
                request.Complemento,
                request.Bairro!,
                request.Municipio!,
                request.Uf!,
                request.CodigoMunicipioIbge!,
                request.Cep!);

            if (request.Id is null)
            {
                // The lookup uses documento.Numero, the value produced by DocumentoFederal, not
                // the raw request text.
                var existente = await _clientes.ObterPorDocumentoAsync(documento.Numero, ct);
                if (existente is not null)
                {
                    // An active client with the same document blocks creation.
                    if (existente.Ativo)
                        return Result.Fail<ClienteSalvoDto>("Já existe tomador com este CPF/CNPJ.");

                    // An inactive match is reused: it is overwritten with the request data and
                    // forced active, whatever request.Ativo says. It keeps its own Id.
                    existente.Atualizar(
                        request.Nome!,
                        endereco,
                        request.NomeFantasia,
                        request.InscricaoMunicipal,
                        request.Email,
                        request.Telefone,
                        ativo: true);
                    await _uow.SaveChangesAsync(ct);
                    // Reativado tells the caller that an existing record was reused, not created.
                    return Result.Ok(new ClienteSalvoDto(ToDto(existente), Reativado: true));
                }

                var novo = new Cliente(
                    documento,
                    request.Nome!,
                    endereco,
                    request.NomeFantasia,
                    request.InscricaoMunicipal,
                    request.Email,
                    request.Telefone);

                await _clientes.AdicionarAsync(novo, ct);
                await _uow.SaveChangesAsync(ct);
                return Result.Ok(new ClienteSalvoDto(ToDto(novo), Reativado: false));
            }

            // With an Id, the method edits that client instead of searching by document.
            var cliente = await _clientes.ObterPorIdAsync(request.Id.Value, ct);
            if (cliente is null)
                return Result.Fail<ClienteSalvoDto>("Tomador não encontrado.");

            // The document is fixed after creation. The ordinal comparison is against the parsed
            // number.
            if (!string.Equals(cliente.Documento, documento.Numero, StringComparison.Ordinal))
                return Result.Fail<ClienteSalvoDto>("CPF/CNPJ não pode ser alterado.");

            // request.Ativo is applied here, so an update can also deactivate or reactivate a
            // client.
            cliente.Atualizar(
                request.Nome!,
                endereco,
                request.NomeFantasia,
                request.InscricaoMunicipal,
                request.Email,
                request.Telefone,
                request.Ativo);

            await _uow.SaveChangesAsync(ct);
            return Result.Ok(new ClienteSalvoDto(ToDto(cliente), Reativado: false));
        }
        catch (ArgumentException ex)
        {
            // Only ArgumentException becomes a failed result. Other exceptions propagate to the
            // caller.
            return Result.Fail<ClienteSalvoDto>(ex.Message);
        }
    }

    public async Task<Result> ExcluirAsync(Guid id, CancellationToken ct = default)
    {
        var permissao = await GarantirPodeManterAsync(ct);
        if (!permissao.Sucesso)
            return Result.Fail(permissao.Erro!);

        var cliente = await _clientes.ObterPorIdAsync(id, ct);
        if (cliente is null)
            return Result.Fail("Tomador não encontrado.");

        // Deleting an already inactive client fails instead of succeeding silently.
        if (!cliente.Ativo)
            return Result.Fail("Tomador já está excluído.");

        // A soft delete: the record stays, so SalvarAsync can later reactivate it by document.
        cliente.Desativar();
        await _uow.SaveChangesAsync(ct);
        return Result.Ok();
    }

    private async Task<Result> GarantirPodeManterAsync(CancellationToken ct)
    {
        if (!_currentUser.EstaAutenticado)
            return Result.Fail("Não autenticado.");

        // Rights are read from the stored user, so a change to them takes effect on the next call.
        var usuario = await _usuarios.ObterPorIdAsync(_currentUser.UsuarioId!.Value, ct);
        if (usuario is null || !usuario.PodeManterClientes())
            return Result.Fail("Sem permissão para cadastrar ou editar tomadores.");

        return Result.Ok();
    }

    private static ClienteDto ToDto(Cliente c)
    {
        // Parses the stored document again only to get its formatted form for the DTO.
        var doc = DocumentoFederal.Criar(c.Documento);
        return new ClienteDto(
            c.Id,
            c.TipoPessoa,
            c.Documento,
            doc.Formatado(),
            c.Nome,
            c.NomeFantasia,
            c.InscricaoMunicipal,
            c.Email,
            c.Telefone,
            c.Endereco.Logradouro,
            c.Endereco.Numero,
            c.Endereco.Complemento,
            c.Endereco.Bairro,
            c.Endereco.Municipio,
            c.Endereco.Uf,
            c.Endereco.CodigoMunicipioIbge,
            c.Endereco.Cep,
            c.Ativo);
    }
}
