/*
 * Application operations for provider configurations. Reads go through PrestadorAcesso, so each
 * user sees only providers in their scope. Create, update and certificate operations need a user
 * who passes PodeConfigurar. Creating a provider or reactivating one checks the license quota
 * against the count of active providers. Every DTO carries a flag that says whether invoices
 * already exist for that provider, taken from the invoice repository.
 */
using Veldatec.Nfse.Application.Abstractions;
using Veldatec.Nfse.Application.Abstractions.Repositories;
using Veldatec.Nfse.Application.Common;
using Veldatec.Nfse.Application.DTOs;
using Veldatec.Nfse.Domain.Entities;
using Veldatec.Nfse.Domain.ValueObjects;

namespace Veldatec.Nfse.Application.Services;

public class PrestadorAppService
{
    private readonly IPrestadorConfigRepository _repo;
    private readonly INotaFiscalRepository _notas;
    private readonly IUsuarioRepository _usuarios;
    private readonly IUsuarioPrestadorRepository _vinculos;
    private readonly ICurrentUser _currentUser;
    private readonly IUnitOfWork _uow;
    private readonly ICertificadoStorage _certificados;
    private readonly PrestadorAcesso _acesso;
    private readonly LicenseAppService _license;

    public PrestadorAppService(
        IPrestadorConfigRepository repo,
        INotaFiscalRepository notas,
        IUsuarioRepository usuarios,
        IUsuarioPrestadorRepository vinculos,
        ICurrentUser currentUser,
        IUnitOfWork uow,
        ICertificadoStorage certificados,
        PrestadorAcesso acesso,
        LicenseAppService license)
    {
        _repo = repo;
        _notas = notas;
        _usuarios = usuarios;
        _vinculos = vinculos;
        _currentUser = currentUser;
        _uow = uow;
        _certificados = certificados;
        _acesso = acesso;
        _license = license;
    }

    public async Task<Result<IReadOnlyList<PrestadorConfigDto>>> ListarAsync(
        bool apenasAtivos = false,
        CancellationToken ct = default)
    {
        var acesso = await _acesso.ListarPermitidosAsync(apenasAtivos, ct);
        if (!acesso.Sucesso)
            return Result.Fail<IReadOnlyList<PrestadorConfigDto>>(acesso.Erro!);

        return Result.Ok<IReadOnlyList<PrestadorConfigDto>>(await MapearListaAsync(acesso.Valor!, ct));
    }

    /// <summary>
    /// The scope goes straight into the repository query, so filtering and paging happen together,
    /// and Total counts only visible providers.
    /// </summary>
    public async Task<Result<PaginaResultado<PrestadorConfigDto>>> ListarPaginadoAsync(
        PaginacaoRequest paginacao,
        bool apenasAtivos = false,
        CancellationToken ct = default)
    {
        var escopo = await _acesso.ResolverEscopoAsync(ct);
        if (!escopo.Sucesso)
            return Result.Fail<PaginaResultado<PrestadorConfigDto>>(escopo.Erro!);

        var pagina = await _repo.ListarPaginadoAsync(paginacao, escopo.Valor, apenasAtivos, ct);
        var itens = await MapearListaAsync(pagina.Itens, ct);
        return Result.Ok(new PaginaResultado<PrestadorConfigDto>(
            itens,
            pagina.Total,
            pagina.Pagina,
            pagina.Tamanho));
    }

    /// <summary>
    /// Compatibilidade: primeira prestadora visível (admin vê a primeira cadastrada).
    /// </summary>
    public async Task<Result<PrestadorConfigDto>> ObterAsync(CancellationToken ct = default)
    {
        // Never asks for a selection: with several visible providers it returns the first one
        // listed, inactive ones included.
        var pr = await _acesso.ResolverAsync(null, apenasAtivos: false, exigirSelecaoSeVarios: false, ct);
        return pr.Sucesso
            ? Result.Ok(await MapearAsync(pr.Valor!, ct))
            : Result.Fail<PrestadorConfigDto>(pr.Erro!);
    }

    public async Task<Result<PrestadorConfigDto>> ObterPorIdAsync(Guid id, CancellationToken ct = default)
    {
        // Applies the same scope check as PrestadorAcesso and also returns inactive providers.
        var pr = await _acesso.ResolverAsync(id, apenasAtivos: false, exigirSelecaoSeVarios: false, ct);
        return pr.Sucesso
            ? Result.Ok(await MapearAsync(pr.Valor!, ct))
            : Result.Fail<PrestadorConfigDto>(pr.Erro!);
    }

    public async Task<Result<PrestadorConfigDto>> CriarAsync(AtualizarPrestadorRequest request, CancellationToken ct = default)
    {
        var auth = await GarantirAdminAsync(ct);
        if (!auth.Sucesso)
            return Result.Fail<PrestadorConfigDto>(auth.Erro!);

        // The quota counts active providers plus the new one, so with 3 active the check is for 4,
        // even when the request creates the provider as inactive.
        var countExistente = (await _repo.ListarAsync(null, true, ct)).Count;
        var cota = _license.GarantirCotaPrestadores(countExistente + 1);
        if (!cota.Sucesso)
            return Result.Fail<PrestadorConfigDto>(cota.Erro!);

        try
        {
            var endereco = MontarEndereco(request);
            var config = new PrestadorConfig(
                request.Cnpj,
                request.InscricaoMunicipal,
                request.RazaoSocial,
                endereco,
                request.Telefone,
                request.Email,
                request.OptanteSimplesNacional,
                request.RegimeApuracaoSn);

            // SerieDps, Ambiente and UsarGatewayMock are not constructor arguments and are applied
            // through Atualizar.
            config.Atualizar(
                request.Cnpj,
                request.InscricaoMunicipal,
                request.RazaoSocial,
                endereco,
                request.Telefone,
                request.Email,
                request.OptanteSimplesNacional,
                request.RegimeApuracaoSn,
                request.SerieDps,
                request.Ambiente,
                request.UsarGatewayMock);

            config.DefinirAtivo(request.Ativo);
            config.DefinirProximoNumeroDps(request.ProximoNumeroDps);

            // Adding, linking admins and saving happen in one SaveChangesAsync, so the provider
            // and its links are written together.
            await _repo.AdicionarAsync(config, ct);
            await VincularAdminsAsync(config.Id, ct);
            await _uow.SaveChangesAsync(ct);

            return Result.Ok(await MapearAsync(config, ct));
        }
        catch (ArgumentException ex)
        {
            // An ArgumentException thrown in the block becomes a failure message. Other exceptions
            // propagate.
            return Result.Fail<PrestadorConfigDto>(ex.Message);
        }
    }

    public async Task<Result<PrestadorConfigDto>> AtualizarAsync(AtualizarPrestadorRequest request, CancellationToken ct = default)
    {
        var auth = await GarantirAdminAsync(ct);
        if (!auth.Sucesso)
            return Result.Fail<PrestadorConfigDto>(auth.Erro!);

        try
        {
            // Without an Id, the repository's default configuration is the one updated.
            var config = request.Id.HasValue
                ? await _repo.ObterPorIdAsync(request.Id.Value, ct)
                : await _repo.ObterAsync(ct);

            if (config is null)
                return Result.Fail<PrestadorConfigDto>("Prestador não configurado.");

            // The quota is checked only when an inactive provider is being reactivated. Example:
            // with 5 active providers the check is for 6. Updating an already active provider
            // skips it.
            if (!config.Ativo && request.Ativo)
            {
                var ativos = (await _repo.ListarAsync(null, true, ct)).Count;
                var cota = _license.GarantirCotaPrestadores(ativos + 1);
                if (!cota.Sucesso)
                    return Result.Fail<PrestadorConfigDto>(cota.Erro!);
            }

            var endereco = MontarEndereco(request);
            config.Atualizar(
                request.Cnpj,
                request.InscricaoMunicipal,
                request.RazaoSocial,
                endereco,
                request.Telefone,
                request.Email,
                request.OptanteSimplesNacional,
                request.RegimeApuracaoSn,
                request.SerieDps,
                request.Ambiente,
                request.UsarGatewayMock);

            config.DefinirAtivo(request.Ativo);

            // The next DPS number can change only while the provider has no invoices. Returning
            // here skips SaveChangesAsync in this method.
            if (request.ProximoNumeroDps != config.ProximoNumeroDps)
            {
                if (await PrestadorPossuiNotasAsync(config.Id, ct))
                    return Result.Fail<PrestadorConfigDto>(
                        "Não é possível alterar o próximo nº DPS: já existem notas emitidas para este prestador.");

                config.DefinirProximoNumeroDps(request.ProximoNumeroDps);
            }

            await _uow.SaveChangesAsync(ct);

            return Result.Ok(await MapearAsync(config, ct));
        }
        catch (ArgumentException ex)
        {
            return Result.Fail<PrestadorConfigDto>(ex.Message);
        }
    }

    public async Task<Result<PrestadorConfigDto>> UploadCertificadoAsync(UploadCertificadoRequest request, CancellationToken ct = default)
    {
        var auth = await GarantirAdminAsync(ct);
        if (!auth.Sucesso)
            return Result.Fail<PrestadorConfigDto>(auth.Erro!);

        // An empty password is rejected before any provider is loaded or any file is written.
        if (string.IsNullOrWhiteSpace(request.Senha))
            return Result.Fail<PrestadorConfigDto>("Informe a senha do certificado.");

        try
        {
            var config = request.PrestadorId.HasValue
                ? await _repo.ObterPorIdAsync(request.PrestadorId.Value, ct)
                : await _repo.ObterAsync(ct);
            if (config is null)
                return Result.Fail<PrestadorConfigDto>("Prestador não configurado.");

            // The new PFX is stored before the old one is removed, so the previous file is left
            // alone if saving fails.
            var salvo = await _certificados.SalvarPfxAsync(
                request.ConteudoPfx,
                request.NomeArquivo,
                request.Senha,
                ct,
                config.Id);

            // The old file is deleted only when its path differs from the new one, ignoring case,
            // so a file saved to the same path is not removed.
            if (!string.IsNullOrWhiteSpace(config.CaminhoCertificado)
                && !string.Equals(config.CaminhoCertificado, salvo.CaminhoArquivo, StringComparison.OrdinalIgnoreCase))
            {
                _certificados.RemoverArquivo(config.CaminhoCertificado);
            }

            config.DefinirCertificado(
                salvo.CaminhoArquivo,
                salvo.NomeArquivo,
                salvo.SenhaProtegida,
                salvo.ValidoAte,
                salvo.Subject);

            await _uow.SaveChangesAsync(ct);
            return Result.Ok(await MapearAsync(config, ct));
        }
        catch (Exception ex)
        {
            // Any exception, whether from storage, certificate reading or saving, is returned as a
            // failure with the message prefixed.
            return Result.Fail<PrestadorConfigDto>($"Falha ao importar certificado: {ex.Message}");
        }
    }

    public async Task<Result> RemoverCertificadoAsync(Guid? prestadorId = null, CancellationToken ct = default)
    {
        var auth = await GarantirAdminAsync(ct);
        if (!auth.Sucesso)
            return Result.Fail(auth.Erro!);

        var config = prestadorId.HasValue
            ? await _repo.ObterPorIdAsync(prestadorId.Value, ct)
            : await _repo.ObterAsync(ct);
        if (config is null)
            return Result.Fail("Prestador não configurado.");

        // The stored file is removed first, then the certificate fields on the entity are cleared
        // and saved.
        _certificados.RemoverArquivo(config.CaminhoCertificado);
        config.RemoverCertificado();
        await _uow.SaveChangesAsync(ct);
        return Result.Ok();
    }

    /// <summary>
    /// Every active admin and the current user are linked to the new provider. The HashSet keeps
    /// the current user from being linked twice when they are also an admin.
    /// </summary>
    private async Task VincularAdminsAsync(Guid prestadorId, CancellationToken ct)
    {
        var admins = await _usuarios.ListarAsync(ct);
        var ids = new HashSet<Guid>(admins
            .Where(x => x.Ativo && x.Papel == Domain.Enums.PapelUsuario.Admin)
            .Select(x => x.Id));

        if (_currentUser.UsuarioId is { } uid)
            ids.Add(uid);

        foreach (var id in ids)
            await _vinculos.GarantirVinculoAsync(id, prestadorId, ct);
    }

    private async Task<Result> GarantirAdminAsync(CancellationToken ct)
    {
        if (!_currentUser.EstaAutenticado)
            return Result.Fail("Não autenticado.");

        var user = await _usuarios.ObterPorIdAsync(_currentUser.UsuarioId!.Value, ct);
        // Permission rests on PodeConfigurar; the provider scope plays no part in these writes.
        if (user is null || !user.PodeConfigurar())
            return Result.Fail("Sem permissão.");

        return Result.Ok();
    }

    private static Endereco MontarEndereco(AtualizarPrestadorRequest request) => new(
        request.Logradouro,
        request.Numero,
        request.Complemento,
        request.Bairro,
        request.Municipio,
        request.Uf,
        request.CodigoMunicipioIbge,
        request.Cep);

    private async Task<IReadOnlyList<PrestadorConfigDto>> MapearListaAsync(
        IReadOnlyList<PrestadorConfig> lista,
        CancellationToken ct)
    {
        // One query covers the whole list, and the HashSet makes each lookup constant time while
        // mapping.
        var idsComNotas = await _notas.ListarPrestadorIdsComNotasAsync(
            lista.Select(x => x.Id).ToList(),
            ct);
        var comNotas = idsComNotas.ToHashSet();

        return lista.Select(c => ToDto(c, comNotas.Contains(c.Id))).ToList();
    }

    private async Task<PrestadorConfigDto> MapearAsync(PrestadorConfig config, CancellationToken ct)
    {
        var possuiNotas = await PrestadorPossuiNotasAsync(config.Id, ct);
        return ToDto(config, possuiNotas);
    }

    private async Task<bool> PrestadorPossuiNotasAsync(Guid prestadorId, CancellationToken ct)
    {
        // Uses the same repository query as the list, with a single id.
        var ids = await _notas.ListarPrestadorIdsComNotasAsync([prestadorId], ct);
        return ids.Contains(prestadorId);
    }

    /// <summary>
    /// Flattens the address into the DTO. Whether the certificate file is available is checked
    /// through CertificadoPrestadorHelper each time a DTO is built, not read from the entity.
    /// </summary>
    private static PrestadorConfigDto ToDto(PrestadorConfig c, bool possuiNotasEmitidas) => new(
        c.Id,
        c.Cnpj,
        c.InscricaoMunicipal,
        c.RazaoSocial,
        c.Telefone,
        c.Email,
        c.Endereco.Logradouro,
        c.Endereco.Numero,
        c.Endereco.Complemento,
        c.Endereco.Bairro,
        c.Endereco.Municipio,
        c.Endereco.Uf,
        c.Endereco.CodigoMunicipioIbge,
        c.Endereco.Cep,
        c.OptanteSimplesNacional,
        c.RegimeApuracaoSn,
        c.SerieDps,
        c.ProximoNumeroDps,
        c.Ambiente,
        c.CaminhoCertificado,
        c.CertificadoNomeArquivo,
        c.CertificadoValidoAte,
        c.CertificadoSubject,
        CertificadoPrestadorHelper.ArquivoDisponivel(c.CaminhoCertificado),
        c.UsarGatewayMock,
        c.Ativo,
        possuiNotasEmitidas);
}
