/*
 * Issues, lists and cancels service invoices and supplies a PDF path for each, coordinating
 * repositories, a provider access resolver, an issuing gateway (real or mock) and a local PDF
 * generator. Issuing checks the user, client, provider, certificate, input and an optional note
 * being replaced, reserves the next DPS number, calls the gateway, and then records the note as
 * rejected or authorized. Listing methods restrict results through the access resolver and load
 * any missing client, user or provider one lookup at a time. The PDF download tries a stored file,
 * then mock gateway bytes, then local generation from saved or fetched XML. Entity changes are
 * persisted only by the explicit SaveChangesAsync calls on the unit of work.
 */
using Veldatec.Nfse.Application.Abstractions;
using Veldatec.Nfse.Application.Abstractions.Nfse;
using Veldatec.Nfse.Application.Abstractions.Repositories;
using Veldatec.Nfse.Application.Catalogos;
using Veldatec.Nfse.Application.Common;
using Veldatec.Nfse.Application.DTOs;
using Veldatec.Nfse.Domain.Entities;
using Veldatec.Nfse.Domain.Enums;
using Veldatec.Nfse.Domain.ValueObjects;

namespace Veldatec.Nfse.Application.Services;

public class NotaFiscalAppService
{
    private readonly INotaFiscalRepository _notas;
    private readonly IClienteRepository _clientes;
    private readonly IPrestadorConfigRepository _prestadorRepo;
    private readonly IUsuarioRepository _usuarios;
    private readonly IServicoCatalogoRepository _servicos;
    private readonly INfseGateway _gateway;
    private readonly ICurrentUser _currentUser;
    private readonly IUnitOfWork _uow;
    /// <summary>
    /// Resolves which provider a call may use (ResolverAsync), the listing scope
    /// (ResolverEscopoAsync) and access to one provider (GarantirAcessoAsync).
    /// </summary>
    private readonly PrestadorAcesso _acesso;
    private readonly IAppErrorLogger _logger;
    private readonly IDanfseGenerator _danfseGenerator;
    /// <summary>
    /// Folder holding the generated PDFs, one file per access key named "{chave}.pdf".
    /// </summary>
    private readonly string _pdfStoragePath;

    public NotaFiscalAppService(
        INotaFiscalRepository notas,
        IClienteRepository clientes,
        IPrestadorConfigRepository prestadorRepo,
        IUsuarioRepository usuarios,
        IServicoCatalogoRepository servicos,
        INfseGateway gateway,
        ICurrentUser currentUser,
        IUnitOfWork uow,
        PrestadorAcesso acesso,
        IAppErrorLogger logger,
        IDanfseGenerator danfseGenerator,
        string? pdfStoragePath = null)
    {
        _notas = notas;
        _clientes = clientes;
        _prestadorRepo = prestadorRepo;
        _usuarios = usuarios;
        _servicos = servicos;
        _gateway = gateway;
        _currentUser = currentUser;
        _uow = uow;
        _acesso = acesso;
        _logger = logger;
        _danfseGenerator = danfseGenerator;
        // A null path falls back to a fixed subfolder of the user's local application data folder.
        _pdfStoragePath = pdfStoragePath
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mk3Nfse", "pdfs");
    }

    /// <summary>
    /// Every validation returns a failure before the DPS number is reserved and before the gateway
    /// is called, so invalid requests consume no number and persist nothing. Once the gateway has
    /// been called, both a rejection and an authorization add the note and save it.
    /// </summary>
    public async Task<Result<NotaFiscalDto>> EmitirAsync(EmitirNotaRequest request, CancellationToken ct = default)
    {
        if (!_currentUser.EstaAutenticado)
            return Result.Fail<NotaFiscalDto>("Não autenticado.");

        // The null-forgiving UsuarioId assumes an authenticated user always carries an id.
        var usuario = await _usuarios.ObterPorIdAsync(_currentUser.UsuarioId!.Value, ct);
        if (usuario is null || !usuario.PodeEmitir())
            return Result.Fail<NotaFiscalDto>("Sem permissão para emitir notas.");

        var cliente = await _clientes.ObterPorIdAsync(request.ClienteId, ct);
        if (cliente is null || !cliente.Ativo)
            return Result.Fail<NotaFiscalDto>("Tomador inválido ou inativo.");

        // Issuing passes true for both resolver flags, whereas CancelarAsync passes false for
        // both.
        var prestadorResult = await _acesso.ResolverAsync(request.PrestadorId, apenasAtivos: true, exigirSelecaoSeVarios: true, ct);
        if (!prestadorResult.Sucesso || prestadorResult.Valor is null)
            return Result.Fail<NotaFiscalDto>(prestadorResult.Erro ?? "Prestador não configurado.");

        var prestador = prestadorResult.Valor;
        // The certificate file is checked only when the helper reports that this provider requires
        // one, and the failure text comes from the helper.
        if (CertificadoPrestadorHelper.RequerCertificado(prestador)
            && !CertificadoPrestadorHelper.ArquivoDisponivel(prestador.CaminhoCertificado))
            return Result.Fail<NotaFiscalDto>(CertificadoPrestadorHelper.MensagemIndisponivel(prestador));

        if (string.IsNullOrWhiteSpace(request.Discriminacao))
            return Result.Fail<NotaFiscalDto>("Informe a discriminação do serviço.");

        if (request.ValorServico <= 0)
            return Result.Fail<NotaFiscalDto>("Valor do serviço deve ser maior que zero.");

        // Replacement checks run only when an original note id is given. Replaced and cancelled
        // notes are tested first so they get specific messages before the general "must be
        // authorized" rule.
        NotaFiscalServico? notaOriginal = null;
        if (request.NotaOriginalId.HasValue)
        {
            notaOriginal = await _notas.ObterPorIdAsync(request.NotaOriginalId.Value, ct);
            if (notaOriginal is null)
                return Result.Fail<NotaFiscalDto>("Nota original não encontrada.");

            if (notaOriginal.Status == StatusNota.Substituida)
                return Result.Fail<NotaFiscalDto>("Esta nota já foi substituída.");

            if (notaOriginal.Status == StatusNota.Cancelada)
                return Result.Fail<NotaFiscalDto>("Não é possível substituir nota cancelada.");

            if (notaOriginal.Status != StatusNota.Autorizada)
                return Result.Fail<NotaFiscalDto>("Só é possível substituir nota autorizada.");

            if (string.IsNullOrWhiteSpace(notaOriginal.ChaveAcesso))
                return Result.Fail<NotaFiscalDto>("Nota original sem chave de acesso.");

            // The replacement must belong to the same provider that was resolved for this request.
            if (notaOriginal.PrestadorId != prestador.Id)
                return Result.Fail<NotaFiscalDto>("A substituta deve ser emitida no mesmo prestador da nota original.");

            // A missing motive is treated as Outros, so omitting it still demands a 15-character
            // justification. Example: null motive with justification "  erro  " trims to 4
            // characters and fails.
            var motivo = request.MotivoSubstituicao ?? MotivoSubstituicaoNfse.Outros;
            var justificativaSub = (request.JustificativaSubstituicao ?? string.Empty).Trim();
            if (motivo == MotivoSubstituicaoNfse.Outros && justificativaSub.Length < 15)
                return Result.Fail<NotaFiscalDto>("Para o motivo Outros, informe justificativa com pelo menos 15 caracteres.");

            // The 255-character limit applies to the trimmed text, whatever the motive.
            if (justificativaSub.Length > 255)
                return Result.Fail<NotaFiscalDto>("Justificativa deve ter no máximo 255 caracteres.");
        }

        // A blank service code falls back to the fixed code "010401". That same code is sent to
        // the gateway and stored on the note.
        var codigoServico = string.IsNullOrWhiteSpace(request.CodigoServico) ? "010401" : request.CodigoServico;
        var servicoCatalogo = await _servicos.ObterPorCodigoAsync(codigoServico, ct);
        // The NBS code from the request wins. If normalizing it yields null, the catalog entry's
        // code is normalized instead, and a missing catalog entry leaves codigoNbs null.
        var codigoNbs = ListaServicoNacionalCatalog.NormalizarNbs(request.CodigoNbs)
            ?? ListaServicoNacionalCatalog.NormalizarNbs(servicoCatalogo?.CodigoNbs);

        // The number is reserved only after all validations pass, so a failed check never skips a
        // number.
        var numeroDps = prestador.ReservarProximoNumeroDps();
        var nota = new NotaFiscalServico(
            prestador.Id,
            cliente.Id,
            usuario.Id,
            prestador.SerieDps,
            numeroDps,
            request.Competencia,
            request.Discriminacao,
            codigoServico,
            request.ValorServico,
            request.AliquotaIss);

        // Series, number, competence, description, value, rate and ISS amount are read back from
        // the note rather than the request. ValorIss is therefore whatever the entity derived,
        // because the constructor is not given it.
        var emissao = new NfseEmissaoRequest(
            nota.SerieDps,
            nota.NumeroDps,
            nota.Competencia,
            DateTimeOffset.Now,
            prestador.Ambiente,
            prestador.UsarGatewayMock,
            prestador.Cnpj,
            prestador.InscricaoMunicipal,
            prestador.RazaoSocial,
            prestador.Email,
            prestador.Telefone,
            prestador.OptanteSimplesNacional,
            prestador.Endereco.CodigoMunicipioIbge,
            prestador.Endereco.Logradouro,
            prestador.Endereco.Numero,
            prestador.Endereco.Complemento,
            prestador.Endereco.Bairro,
            prestador.Endereco.Cep,
            cliente.Documento,
            cliente.Nome,
            cliente.Email,
            cliente.Telefone,
            cliente.Endereco.Logradouro,
            cliente.Endereco.Numero,
            cliente.Endereco.Complemento,
            cliente.Endereco.Bairro,
            cliente.Endereco.Cep,
            cliente.Endereco.CodigoMunicipioIbge,
            codigoServico,
            codigoNbs,
            nota.Discriminacao,
            nota.ValorServico,
            nota.AliquotaIss,
            nota.ValorIss,
            notaOriginal?.ChaveAcesso,
            request.MotivoSubstituicao,
            request.JustificativaSubstituicao,
            prestador.Id);

        var retorno = await _gateway.EmitirAsync(emissao, ct);

        // The sent XML is recorded before success is checked, so a rejected note still keeps the
        // DPS that was submitted.
        if (!string.IsNullOrWhiteSpace(retorno.XmlDpsEnviado))
            nota.MarcarEnviada(retorno.XmlDpsEnviado);

        Directory.CreateDirectory(_pdfStoragePath);

        // Rejection path: the error is logged with the series and number, and the note is stored
        // as rejected so the attempt stays on record. The failure message is the note's own return
        // message.
        if (!retorno.Sucesso)
        {
            var msgErro = retorno.MensagemErro ?? "Rejeitada pelo gateway.";
            _logger.Log(
                msgErro,
                $"NotaFiscal.Emitir DPS {nota.SerieDps}/{nota.NumeroDps}");
            nota.Rejeitar(msgErro);
            await _notas.AdicionarAsync(nota, ct);
            await _uow.SaveChangesAsync(ct);
            return Result.Fail<NotaFiscalDto>(nota.MensagemRetorno ?? "Emissão rejeitada.");
        }

        // A non-empty PDF from the gateway is saved as is. Otherwise a local PDF is generated from
        // the returned XML only for non-mock results, so a mock result without bytes leaves the
        // path null.
        string? caminhoPdf = null;
        if (retorno.PdfBytes is { Length: > 0 })
            caminhoPdf = await PersistirPdfAsync(retorno.ChaveAcesso!, retorno.PdfBytes, ct);
        else if (!retorno.UsouMock)
            caminhoPdf = await TentarGerarPdfLocalAsync(
                retorno.ChaveAcesso!,
                retorno.XmlNfse,
                prestador.Ambiente,
                cancelada: false,
                ct);

        // Four messages from two choices: mock or real gateway, and new note or replacement.
        var msg = retorno.UsouMock
            ? (notaOriginal is null ? "Autorizada (gateway mock)." : "Autorizada em substituição (gateway mock).")
            : (notaOriginal is null ? "Autorizada pela Sefin Nacional." : "Autorizada em substituição pela Sefin Nacional.");
        // The link to the replaced key is set before Autorizar, so the authorized note already
        // carries it.
        if (notaOriginal is not null)
            nota.VincularNotaSubstituida(notaOriginal.ChaveAcesso!);

        nota.Autorizar(retorno.ChaveAcesso!, retorno.XmlNfse ?? string.Empty, caminhoPdf, msg);

        // The original is marked as replaced only after the new note is authorized. Its change
        // goes through the single SaveChangesAsync below, together with the new note.
        if (notaOriginal is not null)
        {
            notaOriginal.MarcarComoSubstituida(
                retorno.ChaveAcesso!,
                $"Substituída pela DPS {nota.NumeroDps} (chave {retorno.ChaveAcesso}).");
        }

        // The request rate is rounded to 4 decimals with banker's rounding before it is compared,
        // so 2.00005 becomes 2.0000 and 2.00015 becomes 2.0002. The catalog default is overwritten
        // only when the rounded value differs.
        var aliquotaPadrao = decimal.Round(request.AliquotaIss, 4);
        if (servicoCatalogo is not null && servicoCatalogo.AliquotaIssPadrao != aliquotaPadrao)
            servicoCatalogo.AtualizarAliquota(aliquotaPadrao);

        await _notas.AdicionarAsync(nota, ct);
        await _uow.SaveChangesAsync(ct);

        return Result.Ok(ToDto(nota, cliente, usuario, prestador));
    }

    /// <summary>
    /// The scope is resolved first, and an explicit provider filter is checked separately. Notes
    /// whose client or issuing user cannot be loaded are silently dropped, while a missing provider
    /// only leaves the provider fields null in the DTO.
    /// </summary>
    public async Task<Result<IReadOnlyList<NotaFiscalDto>>> ListarAsync(FiltroNotasRequest filtro, CancellationToken ct = default)
    {
        var escopo = await _acesso.ResolverEscopoAsync(ct);
        if (!escopo.Sucesso)
            return Result.Fail<IReadOnlyList<NotaFiscalDto>>(escopo.Erro!);

        if (filtro.PrestadorId.HasValue)
        {
            var acessoPrestador = await _acesso.GarantirAcessoAsync(filtro.PrestadorId.Value, ct);
            if (!acessoPrestador.Sucesso)
                return Result.Fail<IReadOnlyList<NotaFiscalDto>>(acessoPrestador.Erro!);
        }

        var notas = await _notas.ListarAsync(
            filtro.ClienteId,
            filtro.Status,
            filtro.De,
            filtro.Ate,
            filtro.PrestadorId,
            escopo.Valor,
            ct);
        var dtos = new List<NotaFiscalDto>();
        foreach (var nota in notas)
        {
            // Navigation properties are used when already loaded; otherwise each one is fetched
            // per note.
            var cliente = nota.Cliente ?? await _clientes.ObterPorIdAsync(nota.ClienteId, ct);
            var usuario = nota.EmitidaPorUsuario ?? await _usuarios.ObterPorIdAsync(nota.EmitidaPorUsuarioId, ct);
            var prestador = nota.Prestador ?? await _prestadorRepo.ObterPorIdAsync(nota.PrestadorId, ct);
            if (cliente is not null && usuario is not null)
                dtos.Add(ToDto(nota, cliente, usuario, prestador));
        }

        return Result.Ok<IReadOnlyList<NotaFiscalDto>>(dtos);
    }

    /// <summary>
    /// Same checks and loading as ListarAsync. Total, page and size come from the repository, so a
    /// page can hold fewer DTOs than items when some notes are dropped, while Total stays
    /// unchanged.
    /// </summary>
    public async Task<Result<PaginaResultado<NotaFiscalDto>>> ListarPaginadoAsync(
        FiltroNotasRequest filtro,
        PaginacaoRequest paginacao,
        CancellationToken ct = default)
    {
        var escopo = await _acesso.ResolverEscopoAsync(ct);
        if (!escopo.Sucesso)
            return Result.Fail<PaginaResultado<NotaFiscalDto>>(escopo.Erro!);

        if (filtro.PrestadorId.HasValue)
        {
            var acessoPrestador = await _acesso.GarantirAcessoAsync(filtro.PrestadorId.Value, ct);
            if (!acessoPrestador.Sucesso)
                return Result.Fail<PaginaResultado<NotaFiscalDto>>(acessoPrestador.Erro!);
        }

        var pagina = await _notas.ListarPaginadoAsync(
            paginacao,
            filtro.ClienteId,
            filtro.Status,
            filtro.De,
            filtro.Ate,
            filtro.PrestadorId,
            escopo.Valor,
            ct);

        var dtos = new List<NotaFiscalDto>(pagina.Itens.Count);
        foreach (var nota in pagina.Itens)
        {
            var cliente = nota.Cliente ?? await _clientes.ObterPorIdAsync(nota.ClienteId, ct);
            var usuario = nota.EmitidaPorUsuario ?? await _usuarios.ObterPorIdAsync(nota.EmitidaPorUsuarioId, ct);
            var prestador = nota.Prestador ?? await _prestadorRepo.ObterPorIdAsync(nota.PrestadorId, ct);
            if (cliente is not null && usuario is not null)
                dtos.Add(ToDto(nota, cliente, usuario, prestador));
        }

        return Result.Ok(new PaginaResultado<NotaFiscalDto>(dtos, pagina.Total, pagina.Pagina, pagina.Tamanho));
    }

    /// <summary>
    /// Returns a file path and tries these sources in order: the stored PDF, mock gateway bytes,
    /// and a local PDF built from XML that is saved locally or queried from the gateway.
    /// </summary>
    public async Task<Result<string>> BaixarPdfAsync(Guid notaId, CancellationToken ct = default)
    {
        var nota = await _notas.ObterPorIdAsync(notaId, ct);
        if (nota is null)
            return Result.Fail<string>("Nota não encontrada.");

        var acesso = await _acesso.GarantirAcessoAsync(nota.PrestadorId, ct);
        if (!acesso.Sucesso)
            return Result.Fail<string>(acesso.Erro!);

        // A stored path is reused only if the file still exists on disk; otherwise the PDF is
        // produced again.
        if (!string.IsNullOrWhiteSpace(nota.CaminhoPdf) && File.Exists(nota.CaminhoPdf))
            return Result.Ok(nota.CaminhoPdf);

        if (string.IsNullOrWhiteSpace(nota.ChaveAcesso))
            return Result.Fail<string>("Nota sem chave de acesso.");

        var prestador = await _prestadorRepo.ObterPorIdAsync(nota.PrestadorId, ct);
        if (prestador is null)
            return Result.Fail<string>("Prestador da nota não encontrado.");

        // For mock providers the gateway DANFSe is tried first. If it fails or is empty, execution
        // falls through to the XML path.
        if (prestador.UsarGatewayMock)
        {
            var mockDanfse = await _gateway.BaixarDanfseAsync(nota.ChaveAcesso, ct, nota.PrestadorId);
            if (mockDanfse.Sucesso && mockDanfse.Bytes is { Length: > 0 })
            {
                var caminhoMock = await PersistirPdfAsync(nota.ChaveAcesso, mockDanfse.Bytes, ct);
                nota.AtualizarCaminhoPdf(caminhoMock);
                await _uow.SaveChangesAsync(ct);
                return Result.Ok(caminhoMock);
            }
        }

        var xml = nota.XmlNfse;
        // The XML is queried from the gateway only when it is missing and the provider is not a
        // mock. A successful result is saved on the note, so later downloads skip the query.
        if (string.IsNullOrWhiteSpace(xml) && !prestador.UsarGatewayMock)
        {
            if (CertificadoPrestadorHelper.RequerCertificado(prestador)
                && !CertificadoPrestadorHelper.ArquivoDisponivel(prestador.CaminhoCertificado))
            {
                return Result.Fail<string>(
                    "XML da NFSe não está salvo localmente e o certificado A1 é necessário para consultá-lo na Sefin. "
                    + CertificadoPrestadorHelper.MensagemIndisponivel(prestador));
            }

            var xmlSefin = await _gateway.ConsultarXmlNfseAsync(nota.ChaveAcesso, ct, nota.PrestadorId);
            if (xmlSefin.Sucesso && !string.IsNullOrWhiteSpace(xmlSefin.Xml))
            {
                xml = xmlSefin.Xml;
                nota.AtualizarXmlNfse(xml);
                await _uow.SaveChangesAsync(ct);
            }
        }

        if (string.IsNullOrWhiteSpace(xml))
            return Result.Fail<string>("XML da NFSe não disponível para gerar o DANFSe localmente.");

        // The note's cancelled status is passed on so the generated PDF reflects cancellation.
        var caminhoLocal = await TentarGerarPdfLocalAsync(
            nota.ChaveAcesso,
            xml,
            prestador.Ambiente,
            nota.Status == StatusNota.Cancelada,
            ct);
        if (string.IsNullOrWhiteSpace(caminhoLocal))
            return Result.Fail<string>("Não foi possível gerar o DANFSe localmente a partir do XML da NFSe.");

        nota.AtualizarCaminhoPdf(caminhoLocal);
        await _uow.SaveChangesAsync(ct);
        return Result.Ok(caminhoLocal);
    }

    /// <summary>
    /// Only authorized notes with an access key can be cancelled. The note is changed and saved
    /// only after the gateway reports success.
    /// </summary>
    public async Task<Result<NotaFiscalDto>> CancelarAsync(CancelarNotaRequest request, CancellationToken ct = default)
    {
        if (!_currentUser.EstaAutenticado)
            return Result.Fail<NotaFiscalDto>("Não autenticado.");

        var usuario = await _usuarios.ObterPorIdAsync(_currentUser.UsuarioId!.Value, ct);
        if (usuario is null || !usuario.PodeEmitir())
            return Result.Fail<NotaFiscalDto>("Sem permissão para cancelar notas.");

        var nota = await _notas.ObterPorIdAsync(request.NotaId, ct);
        if (nota is null)
            return Result.Fail<NotaFiscalDto>("Nota não encontrada.");

        if (nota.Status == StatusNota.Cancelada)
            return Result.Fail<NotaFiscalDto>("Esta nota já está cancelada.");

        if (nota.Status != StatusNota.Autorizada)
            return Result.Fail<NotaFiscalDto>("Só é possível cancelar nota autorizada.");

        if (string.IsNullOrWhiteSpace(nota.ChaveAcesso))
            return Result.Fail<NotaFiscalDto>("Nota sem chave de acesso.");

        // The justification is trimmed and must be 15 to 255 characters. Example: "  abc  " trims
        // to 3 characters and is refused.
        var justificativa = (request.Justificativa ?? string.Empty).Trim();
        if (justificativa.Length < 15)
            return Result.Fail<NotaFiscalDto>("Informe a justificativa com pelo menos 15 caracteres.");

        if (justificativa.Length > 255)
            return Result.Fail<NotaFiscalDto>("Justificativa deve ter no máximo 255 caracteres.");

        // Both flags are false here, unlike in EmitirAsync.
        var prestadorResult = await _acesso.ResolverAsync(nota.PrestadorId, apenasAtivos: false, exigirSelecaoSeVarios: false, ct);
        if (!prestadorResult.Sucesso || prestadorResult.Valor is null)
            return Result.Fail<NotaFiscalDto>(prestadorResult.Erro ?? "Prestador da nota não encontrado.");

        var prestador = prestadorResult.Valor;
        if (CertificadoPrestadorHelper.RequerCertificado(prestador)
            && !CertificadoPrestadorHelper.ArquivoDisponivel(prestador.CaminhoCertificado))
            return Result.Fail<NotaFiscalDto>(CertificadoPrestadorHelper.MensagemIndisponivel(prestador));

        var cancelamento = await _gateway.CancelarAsync(
            new NfseCancelamentoRequest(
                nota.ChaveAcesso,
                prestador.Cnpj,
                request.Motivo,
                justificativa,
                prestador.Ambiente,
                prestador.UsarGatewayMock,
                prestador.Id),
            ct);

        // On gateway failure the error is logged with the note id and key, and the note is left
        // unchanged and unsaved.
        if (!cancelamento.Sucesso)
        {
            var msgErro = cancelamento.MensagemErro ?? "Cancelamento rejeitado.";
            _logger.Log(
                msgErro,
                $"NotaFiscal.Cancelar nota={request.NotaId} chave={nota.ChaveAcesso}");
            return Result.Fail<NotaFiscalDto>(msgErro);
        }

        // The event identifier is shown only for real cancellations that returned one.
        var msg = cancelamento.UsouMock
            ? "Cancelada (gateway mock)."
            : string.IsNullOrWhiteSpace(cancelamento.IdentificadorEvento)
                ? "Cancelada pela Sefin Nacional."
                : $"Cancelada pela Sefin Nacional. Evento {cancelamento.IdentificadorEvento}.";

        // The cancellation is saved before the detail is reloaded, so a failed reload below still
        // leaves the note cancelled, as its message states.
        nota.Cancelar(msg);
        await _uow.SaveChangesAsync(ct);

        var cliente = nota.Cliente ?? await _clientes.ObterPorIdAsync(nota.ClienteId, ct);
        var usuarioNota = nota.EmitidaPorUsuario ?? await _usuarios.ObterPorIdAsync(nota.EmitidaPorUsuarioId, ct);
        if (cliente is null || usuarioNota is null)
            return Result.Fail<NotaFiscalDto>("Nota cancelada, mas não foi possível recarregar o detalhe.");

        return Result.Ok(ToDto(nota, cliente, usuarioNota, prestador));
    }

    /// <summary>
    /// Returns null when there is no XML or generation fails (the failure is logged), and otherwise
    /// returns the path of the saved PDF.
    /// </summary>
    private async Task<string?> TentarGerarPdfLocalAsync(
        string chaveAcesso,
        string? xmlNfse,
        Domain.Enums.AmbienteNfse ambiente,
        bool cancelada,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(xmlNfse))
            return null;

        var danfse = _danfseGenerator.Gerar(xmlNfse, ambiente, cancelada);
        if (!danfse.Sucesso || danfse.PdfBytes is null or { Length: 0 })
        {
            _logger.Log(danfse.Erro ?? "Falha ao gerar DANFSe local.", $"NotaFiscal.DANFSeLocal chave={chaveAcesso}");
            return null;
        }

        return await PersistirPdfAsync(chaveAcesso, danfse.PdfBytes, ct);
    }

    /// <summary>
    /// The directory is created if needed, and an existing PDF with the same access key is
    /// overwritten.
    /// </summary>
    private async Task<string> PersistirPdfAsync(string chaveAcesso, byte[] bytes, CancellationToken ct)
    {
        Directory.CreateDirectory(_pdfStoragePath);
        var caminho = Path.Combine(_pdfStoragePath, $"{chaveAcesso}.pdf");
        await File.WriteAllBytesAsync(caminho, bytes, ct);
        return caminho;
    }

    /// <summary>
    /// The client document is formatted through DocumentoFederal. Provider name and CNPJ are null
    /// when no provider was loaded.
    /// </summary>
    private static NotaFiscalDto ToDto(
        NotaFiscalServico n,
        Cliente c,
        Usuario u,
        PrestadorConfig? prestador)
    {
        var doc = DocumentoFederal.Criar(c.Documento);
        return new NotaFiscalDto(
            n.Id,
            n.ClienteId,
            c.Nome,
            doc.Formatado(),
            n.SerieDps,
            n.NumeroDps,
            n.ChaveAcesso,
            n.Status,
            n.Competencia,
            n.EmitidaEm,
            n.Discriminacao,
            n.CodigoServico,
            n.ValorServico,
            n.AliquotaIss,
            n.ValorIss,
            n.CaminhoPdf,
            n.MensagemRetorno,
            u.Nome,
            n.ChaveAcessoSubstituida,
            n.ChaveAcessoSubstituta,
            n.PrestadorId,
            prestador?.RazaoSocial,
            prestador?.Cnpj);
    }
}
