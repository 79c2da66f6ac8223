/*
 * Lists registered prestadores page by page, keeps one editable form of bindable fields, and sends
 * create, update, certificate import/removal and license activation to the application services.
 * Load results are copied into the form by Aplicar. SalvarAsync builds a request from the same
 * fields, chooses create or update by Id, reapplies the returned DTO and reloads the list. Id also
 * gates both certificate commands and, with PossuiNotasEmitidas, the read-only state of the next
 * DPS number. Outcomes go both to Mensagem and to a toast.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Veldatec.Nfse.Application.Common;
using Veldatec.Nfse.Application.DTOs;
using Veldatec.Nfse.Application.Services;
using Veldatec.Nfse.Desktop.Notifications;
using Veldatec.Nfse.Domain.Enums;

namespace Veldatec.Nfse.Desktop.ViewModels;

/// <summary>Administra prestadores: um CNPJ/certificado/DPS por cadastro, sem misturar empresas.</summary>
public partial class ConfiguracoesViewModel : ObservableObject
{
    private readonly PrestadorAppService _service;
    private readonly LicenseAppService _license;
    private readonly NotificacaoService _toasts;

    /// <summary>
    /// Row picked in the list. Editar copies it into the separate form fields, so typing in the
    /// form does not alter this DTO.
    /// </summary>
    [ObservableProperty] private PrestadorConfigDto? _selecionado;
    [ObservableProperty] private bool _editando;

    /// <summary>
    /// Null means the form holds an unsaved prestador. SalvarAsync then creates instead of
    /// updating, and the certificate commands refuse to run.
    /// </summary>
    [ObservableProperty] private Guid? _id;
    [ObservableProperty] private string _cnpj = string.Empty;
    [ObservableProperty] private string _inscricaoMunicipal = string.Empty;
    [ObservableProperty] private string _razaoSocial = string.Empty;
    [ObservableProperty] private string? _telefone;
    [ObservableProperty] private string? _email;
    [ObservableProperty] private string _logradouro = string.Empty;
    [ObservableProperty] private string _numero = string.Empty;
    [ObservableProperty] private string? _complemento;
    [ObservableProperty] private string _bairro = string.Empty;
    [ObservableProperty] private string _municipio = string.Empty;
    [ObservableProperty] private string _uf = string.Empty;
    [ObservableProperty] private string _codigoMunicipioIbge = string.Empty;
    [ObservableProperty] private string _cep = string.Empty;
    [ObservableProperty] private bool _optanteSimplesNacional = true;
    [ObservableProperty] private string _regimeApuracaoSn = string.Empty;
    [ObservableProperty] private string _serieDps = "1";
    [ObservableProperty] private long _proximoNumeroDps;
    [ObservableProperty] private bool _possuiNotasEmitidas;
    [ObservableProperty] private AmbienteNfse _ambiente = AmbienteNfse.Homologacao;
    [ObservableProperty] private string? _caminhoCertificado;
    [ObservableProperty] private string? _certificadoNomeArquivo;
    [ObservableProperty] private string? _certificadoSubject;
    [ObservableProperty] private DateTime? _certificadoValidoAte;
    [ObservableProperty] private bool _possuiCertificado;
    /// <summary>
    /// Used only by the certificate import, and cleared after every import that reaches the
    /// service, whether it succeeded or not.
    /// </summary>
    [ObservableProperty] private string _senhaCertificado = string.Empty;
    [ObservableProperty] private bool _usarGatewayMock = true;
    [ObservableProperty] private bool _ativo = true;
    [ObservableProperty] private string? _mensagem;
    [ObservableProperty] private string _chaveLicenca = string.Empty;
    [ObservableProperty] private string? _statusLicenca;
    [ObservableProperty] private string? _mensagemLicenca;

    public ConfiguracoesViewModel(
        PrestadorAppService service,
        LicenseAppService license,
        NotificacaoService toasts)
    {
        _service = service;
        _license = license;
        _toasts = toasts;

        // Every page change reloads the list. The first load is not awaited, so the list fills
        // after the constructor returns.
        Paginacao.PaginaAlterada += CarregarAsync;
        _ = CarregarAsync();
        AtualizarLicenca();
    }

    public ObservableCollection<PrestadorConfigDto> Prestadores { get; } = new();
    public PaginacaoViewModel Paginacao { get; } = new();
    public Array Ambientes { get; } = Enum.GetValues(typeof(AmbienteNfse));
    /// <summary>
    /// Computed, so it raises no change event of its own and is notified by hand. For example, a
    /// saved prestador with emitted notes gives true, and a new form (Id null) gives false.
    /// </summary>
    public bool ProximoNumeroDpsSomenteLeitura => Id.HasValue && PossuiNotasEmitidas;

    [RelayCommand]
    private async Task CarregarAsync()
    {
        // Inactive prestadores are listed as well.
        var resultado = await _service.ListarPaginadoAsync(Paginacao.Request, apenasAtivos: false);
        // Cleared before the result is checked, so a failed load leaves the list empty.
        Prestadores.Clear();

        if (!resultado.Sucesso || resultado.Valor is null)
        {
            // An empty page keeps the pager consistent with the emptied list.
            Paginacao.Aplicar(PaginaResultado<PrestadorConfigDto>.Vazia(Paginacao.Request));
            _toasts.Erro(resultado.Erro ?? "Falha ao listar prestadores.");
            Mensagem = resultado.Erro;
            return;
        }

        var pagina = resultado.Valor;
        foreach (var prestador in pagina.Itens) Prestadores.Add(prestador);
        Paginacao.Aplicar(pagina);
        Mensagem = pagina.Rotulo;
    }

    [RelayCommand]
    private void Novo()
    {
        Editando = true;
        Id = null;
        Cnpj = string.Empty;
        InscricaoMunicipal = string.Empty;
        RazaoSocial = string.Empty;
        Telefone = null;
        Email = null;
        Logradouro = string.Empty;
        Numero = string.Empty;
        Complemento = null;
        Bairro = string.Empty;
        Municipio = string.Empty;
        Uf = string.Empty;
        CodigoMunicipioIbge = string.Empty;
        Cep = string.Empty;
        OptanteSimplesNacional = true;
        RegimeApuracaoSn = string.Empty;
        // A new prestador starts at series "900" and number 1.
        SerieDps = "900";
        ProximoNumeroDps = 1;
        Ambiente = AmbienteNfse.Homologacao;
        CaminhoCertificado = null;
        CertificadoNomeArquivo = null;
        CertificadoSubject = null;
        CertificadoValidoAte = null;
        PossuiCertificado = false;
        SenhaCertificado = string.Empty;
        UsarGatewayMock = true;
        Ativo = true;
        PossuiNotasEmitidas = false;
        // Raised explicitly so the binding refreshes even when Id and PossuiNotasEmitidas were
        // already null and false and their change hooks did not fire.
        NotificarProximoNumeroDpsSomenteLeitura();
        Mensagem = "Preencha os dados do prestador. Cada um tem certificado e sequência DPS próprios.";
    }

    [RelayCommand]
    private void Editar()
    {
        if (Selecionado is null) return;
        Aplicar(Selecionado);
        Editando = true;
    }

    [RelayCommand]
    private void Cancelar()
    {
        // Only leaves edit mode. The fields keep their values until the next Novo or Editar.
        Editando = false;
        Mensagem = null;
    }

    [RelayCommand]
    private async Task SalvarAsync()
    {
        var comando = new AtualizarPrestadorRequest(
            Cnpj,
            InscricaoMunicipal,
            RazaoSocial,
            Telefone,
            Email,
            Logradouro,
            Numero,
            Complemento,
            Bairro,
            Municipio,
            Uf,
            CodigoMunicipioIbge,
            Cep,
            OptanteSimplesNacional,
            RegimeApuracaoSn,
            SerieDps,
            Ambiente,
            UsarGatewayMock,
            Id,
            Ativo,
            ProximoNumeroDps);

        var resultado = Id is null
            ? await _service.CriarAsync(comando)
            : await _service.AtualizarAsync(comando);

        // Id is read before Aplicar runs, so a create reports "cadastrado" even though Id is
        // filled afterwards.
        Mensagem = resultado.Sucesso
            ? Id is null ? "Prestador cadastrado." : "Prestador atualizado."
            : resultado.Erro;

        if (!resultado.Sucesso || resultado.Valor is null)
        {
            _toasts.Erro(resultado.Erro ?? "Não foi possível salvar o prestador.");
            return;
        }

        // Reaching here means Sucesso was true, so Mensagem holds one of the two literal texts.
        _toasts.Sucesso(Mensagem!);

        // Copying the server's DTO fills the new Id, so the next save updates instead of creating
        // again.
        Aplicar(resultado.Valor);
        Editando = true;
        await CarregarAsync();
        // Reselects by Id after the reload. If the saved prestador is not on the current page,
        // Selecionado becomes null.
        Selecionado = Prestadores.FirstOrDefault(p => p.Id == resultado.Valor.Id);
    }

    [RelayCommand]
    private async Task SelecionarCertificadoAsync()
    {
        // A certificate belongs to a saved prestador, so it is sent with its Id.
        if (!Id.HasValue)
        {
            _toasts.Erro("Salve o prestador antes de importar o certificado.");
            Mensagem = "Salve o prestador antes de importar o certificado.";
            return;
        }

        var dialog = new OpenFileDialog
        {
            Filter = "Certificado A1 (*.pfx;*.p12)|*.pfx;*.p12|Todos (*.*)|*.*",
            Title = "Selecionar certificado digital A1",
        };
        // ShowDialog returns bool?, and anything other than true counts as cancel.
        if (dialog.ShowDialog() != true) return;

        // Checked only after a file is chosen. A missing password stops here, before the file is
        // opened.
        if (string.IsNullOrWhiteSpace(SenhaCertificado))
        {
            _toasts.Erro("Informe a senha do certificado antes de importar.");
            Mensagem = "Informe a senha do certificado antes de importar.";
            return;
        }

        // The stream stays open until the method returns, which covers the upload and the reload.
        await using var stream = File.OpenRead(dialog.FileName);
        var resultado = await _service.UploadCertificadoAsync(new UploadCertificadoRequest(
            stream, Path.GetFileName(dialog.FileName), SenhaCertificado, Id));

        SenhaCertificado = string.Empty;
        // On success the returned DTO supplies the imported file name.
        Mensagem = resultado.Sucesso
            ? $"Certificado importado: {resultado.Valor!.CertificadoNomeArquivo}"
            : resultado.Erro;

        if (resultado.Sucesso)
            _toasts.Sucesso(Mensagem!);
        else
            _toasts.Erro(resultado.Erro ?? "Falha ao importar o certificado.");

        if (resultado.Sucesso && resultado.Valor is not null)
        {
            // Reapplying shows the certificate subject, validity and path returned by the service.
            Aplicar(resultado.Valor);
            await CarregarAsync();
        }
    }

    [RelayCommand]
    private async Task RemoverCertificadoAsync()
    {
        // Without a saved prestador the command does nothing and shows no message.
        if (!Id.HasValue) return;

        var confirmado = System.Windows.MessageBox.Show(
            "Remover o certificado deste prestador?",
            "Certificado",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question);
        // Any answer other than Yes cancels.
        if (confirmado != System.Windows.MessageBoxResult.Yes) return;

        var resultado = await _service.RemoverCertificadoAsync(Id);
        Mensagem = resultado.Sucesso ? "Certificado removido." : resultado.Erro;
        if (resultado.Sucesso) _toasts.Sucesso("Certificado removido.");
        else _toasts.Erro(resultado.Erro ?? "Falha ao remover o certificado.");

        if (resultado.Sucesso)
        {
            // The service result carries no DTO to reapply, so the certificate fields are cleared
            // locally.
            PossuiCertificado = false;
            CertificadoNomeArquivo = null;
            CertificadoSubject = null;
            CertificadoValidoAte = null;
            CaminhoCertificado = null;
            await CarregarAsync();
        }
    }

    [RelayCommand]
    private void AtivarLicenca()
    {
        var resultado = _license.Ativar(new AtivarLicenseRequest(ChaveLicenca));
        MensagemLicenca = resultado.Sucesso ? "Licença ativada." : resultado.Erro;
        if (resultado.Sucesso)
            _toasts.Sucesso(MensagemLicenca!);
        else
            _toasts.Erro(resultado.Erro ?? "Não foi possível ativar a licença.");
        // The key stays in the field after a failure so it can be corrected.
        if (resultado.Sucesso) ChaveLicenca = string.Empty;
        // Status is refreshed after both success and failure.
        AtualizarLicenca();
    }

    /// <summary>
    /// Copies every persisted field of the DTO. SenhaCertificado, Editando, Selecionado and
    /// Mensagem are left untouched.
    /// </summary>
    private void Aplicar(PrestadorConfigDto dto)
    {
        Id = dto.Id;
        Cnpj = dto.Cnpj;
        InscricaoMunicipal = dto.InscricaoMunicipal;
        RazaoSocial = dto.RazaoSocial;
        Telefone = dto.Telefone;
        Email = dto.Email;
        Logradouro = dto.Logradouro;
        Numero = dto.Numero;
        Complemento = dto.Complemento;
        Bairro = dto.Bairro;
        Municipio = dto.Municipio;
        Uf = dto.Uf;
        CodigoMunicipioIbge = dto.CodigoMunicipioIbge;
        Cep = dto.Cep;
        OptanteSimplesNacional = dto.OptanteSimplesNacional;
        RegimeApuracaoSn = dto.RegimeApuracaoSn;
        SerieDps = dto.SerieDps;
        ProximoNumeroDps = dto.ProximoNumeroDps;
        Ambiente = dto.Ambiente;
        CaminhoCertificado = dto.CaminhoCertificado;
        CertificadoNomeArquivo = dto.CertificadoNomeArquivo;
        CertificadoSubject = dto.CertificadoSubject;
        // The validity is shown in local time, and a null value stays null.
        CertificadoValidoAte = dto.CertificadoValidoAte?.ToLocalTime();
        PossuiCertificado = dto.PossuiCertificado;
        UsarGatewayMock = dto.UsarGatewayMock;
        Ativo = dto.Ativo;
        PossuiNotasEmitidas = dto.PossuiNotasEmitidas;
        NotificarProximoNumeroDpsSomenteLeitura();
    }

    private void NotificarProximoNumeroDpsSomenteLeitura()
        => OnPropertyChanged(nameof(ProximoNumeroDpsSomenteLeitura));

    /// <summary>
    /// Generated change hooks run only when the value actually changes, and keep the computed
    /// read-only flag current.
    /// </summary>
    partial void OnIdChanged(Guid? value) => NotificarProximoNumeroDpsSomenteLeitura();

    partial void OnPossuiNotasEmitidasChanged(bool value) => NotificarProximoNumeroDpsSomenteLeitura();

    /// <summary>
    /// Builds the status text from the service message and appends the holder when one exists. For
    /// example, "Licença ativa." with holder "T" becomes "Licença ativa. Titular: T."
    /// </summary>
    private void AtualizarLicenca()
    {
        var status = _license.ObterStatus();
        StatusLicenca = status.Mensagem;
        if (status.Titular is not null)
            StatusLicenca += $" Titular: {status.Titular}.";
    }
}
