/*
 * Backs a form that issues a fiscal note and, optionally, a substitute for an earlier one. The
 * constructor starts loading clients, providers and active services. The commands check the
 * entered text, send an emission request and then reset the form. Selecting a service copies its
 * code, default description, ISS rate and NBS choices into the editable fields, so every reload of
 * the service list must suppress that while it restores the current choice.
 * PrepararSubstituicaoAsync waits for the initial load, fills the form from an existing note and
 * locks the provider. The next successful emission carries that note's id and ends substitution
 * mode.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Veldatec.Nfse.Application.DTOs;
using Veldatec.Nfse.Application.Services;
using Veldatec.Nfse.Desktop.Notifications;

namespace Veldatec.Nfse.Desktop.ViewModels;

public partial class EmitirNotaViewModel : ObservableObject
{
    /// <summary>
    /// Computed label with no generated notification, so its change is raised by hand wherever
    /// Substituindo changes (PrepararSubstituicaoAsync and EmitirAsync).
    /// </summary>
    public string RotuloBotaoEmitir => Substituindo ? "Emitir substituta" : "Emitir nota";

    /// <summary>
    /// These derived values have no backing field; OnPrestadorSelecionadoChanged and
    /// OnUltimaNotaEmitidaChanged raise their change notifications.
    /// </summary>
    public bool TemUltimaNota => UltimaNotaEmitida is not null;
    public bool TemProximaDps => PrestadorSelecionado is not null;
    /// <summary>
    /// Series and next number joined with a slash, e.g. series "1" and number 42 give "1/42"; empty
    /// text when no provider is chosen.
    /// </summary>
    public string RotuloProximaDps => PrestadorSelecionado is null
        ? string.Empty
        : $"{PrestadorSelecionado.SerieDps}/{PrestadorSelecionado.ProximoNumeroDps}";

    public string RotuloDownloadUltima => UltimaNotaEmitida is null
        ? "Baixar última nota"
        : $"Baixar DPS {UltimaNotaEmitida.NumeroDps}";

    /// <summary>
    /// Collections are cleared and refilled in place, never replaced, so bindings keep the same
    /// instance.
    /// </summary>
    public ObservableCollection<PrestadorConfigDto> Prestadores { get; } = [];
    public ObservableCollection<ClienteDto> Clientes { get; } = [];
    public ObservableCollection<ServicoDto> Servicos { get; } = [];
    public ObservableCollection<NbsItemDto> NbsOpcoes { get; } = [];

    /// <summary>
    /// Order matters: index 0 (Outros) is the default restored by the constructor,
    /// PrepararSubstituicaoAsync and LimparAposEmissaoAsync, and it is the only motive for which
    /// EmitirAsync demands a written justification.
    /// </summary>
    public IReadOnlyList<MotivoSubstituicaoOpcao> MotivosSubstituicao { get; } =
    [
        new(Domain.Enums.MotivoSubstituicaoNfse.Outros, "Outros (correção de valor, dados, etc.)"),
        new(Domain.Enums.MotivoSubstituicaoNfse.DesenquadramentoSimples, "Desenquadramento do Simples Nacional"),
        new(Domain.Enums.MotivoSubstituicaoNfse.EnquadramentoSimples, "Enquadramento no Simples Nacional"),
        new(Domain.Enums.MotivoSubstituicaoNfse.InclusaoImunidade, "Inclusão retroativa de imunidade/isenção"),
        new(Domain.Enums.MotivoSubstituicaoNfse.ExclusaoImunidade, "Exclusão retroativa de imunidade/isenção"),
        new(Domain.Enums.MotivoSubstituicaoNfse.RejeicaoTomador, "Rejeição pelo tomador")
    ];

    [ObservableProperty]
    private PrestadorConfigDto? _prestadorSelecionado;

    [ObservableProperty]
    private bool _exibirSeletorPrestador;

    [ObservableProperty]
    private bool _prestadorEditavel = true;

    [ObservableProperty]
    private ClienteDto? _clienteSelecionado;

    [ObservableProperty]
    private ServicoDto? _servicoSelecionado;

    [ObservableProperty]
    private string _filtroServico = string.Empty;

    [ObservableProperty]
    private bool _apenasFavoritos = true;

    [ObservableProperty]
    private DateTime _competencia = DateTime.Today;

    [ObservableProperty]
    private string _discriminacao = string.Empty;

    [ObservableProperty]
    private string _codigoServico = string.Empty;

    [ObservableProperty]
    private NbsItemDto? _nbsSelecionado;

    /// <summary>
    /// Amounts are kept as pt-BR text and parsed only in EmitirAsync; "0,00" and "2,00" are also
    /// the values restored after each emission.
    /// </summary>
    [ObservableProperty]
    private string _valorServico = "0,00";

    [ObservableProperty]
    private string _aliquotaIss = "2,00";

    [ObservableProperty]
    private string? _mensagem;

    [ObservableProperty]
    private bool _emitindo;

    [ObservableProperty]
    private bool _sucesso;

    [ObservableProperty]
    private bool _substituindo;

    [ObservableProperty]
    private string _tituloSubstituicao = string.Empty;

    [ObservableProperty]
    private MotivoSubstituicaoOpcao? _motivoSubstituicao;

    [ObservableProperty]
    private string _justificativaSubstituicao = string.Empty;

    [ObservableProperty]
    private NotaFiscalDto? _ultimaNotaEmitida;

    private readonly ClienteAppService _clientes;
    private readonly NotaFiscalAppService _notas;
    private readonly ServicoAppService _servicos;
    private readonly PrestadorAppService _prestadores;
    private readonly NotificacaoService _toasts;
    /// <summary>
    /// Task of the load started by the constructor; awaited by PrepararSubstituicaoAsync so its
    /// lookups run against filled lists.
    /// </summary>
    private readonly Task _inicializacao;
    /// <summary>
    /// Id of the note being replaced, null for a normal emission; sent as NotaOriginalId and
    /// cleared after a successful emission.
    /// </summary>
    private Guid? _notaOriginalId;
    /// <summary>Set while the service list is rebuilt, so restoring the choice does not apply its defaults.</summary>
    private bool _recarregandoServicos;

    public EmitirNotaViewModel(
        ClienteAppService clientes,
        NotaFiscalAppService notas,
        ServicoAppService servicos,
        PrestadorAppService prestadores,
        NotificacaoService toasts)
    {
        _clientes = clientes;
        _notas = notas;
        _servicos = servicos;
        _prestadores = prestadores;
        _toasts = toasts;
        MotivoSubstituicao = MotivosSubstituicao[0];
        // Started without awaiting, so an exception from the load is observed only where
        // _inicializacao is awaited.
        _inicializacao = CarregarAsync();
    }

    partial void OnPrestadorSelecionadoChanged(PrestadorConfigDto? value)
    {
        OnPropertyChanged(nameof(TemProximaDps));
        OnPropertyChanged(nameof(RotuloProximaDps));
    }

    public async Task PrepararSubstituicaoAsync(NotaFiscalDto original)
    {
        await _inicializacao;

        _notaOriginalId = original.Id;
        Substituindo = true;
        TituloSubstituicao = $"Substituindo DPS {original.NumeroDps} — {original.ClienteNome}";

        // Becomes null when the original client is not in the loaded list, and EmitirAsync will
        // then refuse to emit.
        ClienteSelecionado = Clientes.FirstOrDefault(c => c.Id == original.ClienteId);

        var servico = Servicos.FirstOrDefault(s => string.Equals(s.Codigo, original.CodigoServico, StringComparison.OrdinalIgnoreCase));

        // Setting ServicoSelecionado fires OnServicoSelecionadoChanged, which overwrites the code,
        // description and rate with the service defaults. That is why the original's values are
        // assigned again after this block. A service not listed leaves none chosen.
        ServicoSelecionado = servico;
        // Without a matching service, the NBS choices come from a lookup by the original code, and
        // the first option is selected.
        if (servico is null)
        {
            CodigoServico = original.CodigoServico;
            AtualizarNbs(original.CodigoServico, preferido: null, doServico: null);
        }

        Competencia = original.Competencia.ToDateTime(TimeOnly.MinValue);
        Discriminacao = original.Discriminacao;
        CodigoServico = original.CodigoServico;
        // Formatted with "N2" in pt-BR, e.g. 1234.5 becomes "1.234,50", the same form EmitirAsync
        // parses back.
        ValorServico = original.ValorServico.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"));
        AliquotaIss = original.AliquotaIss.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"));
        MotivoSubstituicao = MotivosSubstituicao[0];
        JustificativaSubstituicao = string.Empty;

        // Falls back to the first provider when the original one is not listed; locking the
        // provider keeps it fixed for the whole substitution.
        PrestadorSelecionado = Prestadores.FirstOrDefault(p => p.Id == original.PrestadorId)
            ?? Prestadores.FirstOrDefault();
        PrestadorEditavel = false;

        Mensagem = "Corrija os dados e confirme. A Sefin emite a nova nota e cancela a original automaticamente.";
        OnPropertyChanged(nameof(RotuloBotaoEmitir));
    }

    [RelayCommand]
    private async Task CarregarAsync()
    {
        // Clients first, then providers, then services with auto-selection of the first one.
        var resultado = await _clientes.ListarAsync(null, true);
        Clientes.Clear();

        if (resultado.Valor is not null)
        {
            foreach (var cliente in resultado.Valor)
            {
                Clientes.Add(cliente);
            }
        }

        await AtualizarPrestadoresAsync();
        await BuscarServicosInternoAsync(selecionarPrimeiro: true);
    }

    private async Task AtualizarPrestadoresAsync()
    {
        // The current provider is found again by Id in the fresh list, so a refresh keeps the same
        // choice with new data; if it is gone, the first provider is chosen, or null when the list
        // is empty.
        var idAtual = PrestadorSelecionado?.Id;
        var resultado = await _prestadores.ListarAsync(true);
        Prestadores.Clear();

        if (resultado.Valor is not null)
        {
            foreach (var prestador in resultado.Valor)
            {
                Prestadores.Add(prestador);
            }
        }

        // The selector appears only with two or more providers; with exactly one it is selected
        // without user action.
        ExibirSeletorPrestador = Prestadores.Count > 1;

        var selecionado = idAtual.HasValue
            ? Prestadores.FirstOrDefault(p => p.Id == idAtual.Value)
            : null;

        PrestadorSelecionado = selecionado ?? Prestadores.FirstOrDefault();
        // Raised again here because when the value does not change, e.g. null to null with an
        // empty list, the setter raises nothing.
        OnPropertyChanged(nameof(TemProximaDps));
        OnPropertyChanged(nameof(RotuloProximaDps));
    }

    [RelayCommand]
    private Task BuscarServicosAsync() => BuscarServicosInternoAsync(selecionarPrimeiro: true);

    [RelayCommand]
    private async Task ConsultarAliquotaAsync()
    {
        var resultado = await _servicos.ConsultarAliquotaAsync(
            ServicoSelecionado?.Id,
            string.IsNullOrWhiteSpace(CodigoServico) ? null : CodigoServico,
            DateOnly.FromDateTime(Competencia),
            ServicoSelecionado is not null,
            PrestadorSelecionado?.Id);

        if (!resultado.Sucesso || resultado.Valor is null)
        {
            AvisoErro(resultado.Erro);
            return;
        }

        // The rate is replaced only when the result carries one; the service's message is shown
        // either way.
        if (resultado.Valor.Aliquota is { } aliquota)
        {
            AliquotaIss = aliquota.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"));
        }

        AvisoOk(resultado.Valor.Mensagem);
        // Reloads the list keeping the current service by Id; the reload flag stops that restore
        // from overwriting the rate just set.
        await BuscarServicosInternoAsync(selecionarPrimeiro: false);
    }

    [RelayCommand]
    private async Task EmitirAsync()
    {
        // Earlier message and success state are cleared before any check, so a failed check shows
        // only its own error.
        Mensagem = null;
        Sucesso = false;

        // Checked only when the selector is visible; with zero or one provider this is skipped,
        // and a null PrestadorId can reach the request.
        if (ExibirSeletorPrestador && PrestadorSelecionado is null)
        {
            AvisoErro("Selecione o prestador que vai emitir a nota.");
            return;
        }

        if (ClienteSelecionado is null)
        {
            AvisoErro("Selecione o tomador.");
            return;
        }

        if (string.IsNullOrWhiteSpace(CodigoServico))
        {
            AvisoErro("Informe ou selecione o código do serviço.");
            return;
        }

        var cultura = CultureInfo.GetCultureInfo("pt-BR");

        // Parsed in pt-BR, e.g. "1.500,00" gives 1500.00; zero or negative values are rejected,
        // while the rate may be zero but not negative.
        if (!decimal.TryParse(ValorServico, NumberStyles.Number, cultura, out var valor) || valor <= 0)
        {
            AvisoErro("Valor do serviço inválido.");
            return;
        }

        if (!decimal.TryParse(AliquotaIss, NumberStyles.Number, cultura, out var aliquota) || aliquota < 0)
        {
            AvisoErro("Alíquota inválida.");
            return;
        }

        Emitindo = true;

        try
        {
            // Only the Outros motive needs a justification, at least 15 characters after trimming;
            // returning here still runs the finally block that resets Emitindo.
            if (Substituindo && MotivoSubstituicao?.Valor == Domain.Enums.MotivoSubstituicaoNfse.Outros
                && JustificativaSubstituicao.Trim().Length < 15)
            {
                AvisoErro("Informe a justificativa da substituição com pelo menos 15 caracteres.");
                return;
            }

            var resultado = await _notas.EmitirAsync(new EmitirNotaRequest(
                ClienteSelecionado.Id,
                DateOnly.FromDateTime(Competencia),
                Discriminacao,
                CodigoServico,
                valor,
                aliquota,
                NbsSelecionado?.Codigo,
                NotaOriginalId: _notaOriginalId,
                MotivoSubstituicao: MotivoSubstituicao?.Valor,
                JustificativaSubstituicao: JustificativaSubstituicao,
                PrestadorId: PrestadorSelecionado?.Id));

            if (!resultado.Sucesso || resultado.Valor is null)
            {
                AvisoErro(resultado.Erro);
                return;
            }

            // The note is kept for the download command, and substitution mode ends before the
            // refresh so the form returns to normal emission.
            Sucesso = true;
            UltimaNotaEmitida = resultado.Valor;
            AvisoOk(Substituindo
                ? $"Substituta autorizada. DPS {resultado.Valor.NumeroDps} — chave {resultado.Valor.ChaveAcesso}"
                : $"Nota autorizada. DPS {resultado.Valor.NumeroDps} — chave {resultado.Valor.ChaveAcesso}");

            _notaOriginalId = null;
            Substituindo = false;
            PrestadorEditavel = true;
            OnPropertyChanged(nameof(RotuloBotaoEmitir));

            // Providers are read again so the next-DPS label comes from fresh data, then the form
            // is cleared.
            await AtualizarPrestadoresAsync();
            await LimparAposEmissaoAsync();
        }
        finally
        {
            // Runs on every exit, whether a check fails, the service reports an error, or an
            // exception is thrown, so the busy flag never stays set.
            Emitindo = false;
        }
    }

    /// <summary>
    /// The message is always replaced, even by null; a toast appears only for non-blank text.
    /// </summary>
    private void AvisoErro(string? texto)
    {
        Mensagem = texto;

        if (!string.IsNullOrWhiteSpace(texto))
        {
            _toasts.Erro(texto);
        }
    }

    private void AvisoOk(string? texto)
    {
        Mensagem = texto;

        if (!string.IsNullOrWhiteSpace(texto))
        {
            _toasts.Sucesso(texto);
        }
    }

    [RelayCommand]
    private async Task BaixarUltimaNotaAsync()
    {
        if (UltimaNotaEmitida is null)
        {
            AvisoErro("Nenhuma nota emitida nesta sessão.");
            return;
        }

        var resultado = await _notas.BaixarPdfAsync(UltimaNotaEmitida.Id);

        if (!resultado.Sucesso || string.IsNullOrWhiteSpace(resultado.Valor))
        {
            AvisoErro(resultado.Erro ?? "PDF indisponível.");
            return;
        }

        // The returned value is handed to the shell, which opens the file or address with the
        // associated application.
        Process.Start(new ProcessStartInfo(resultado.Valor) { UseShellExecute = true });
        AvisoOk($"PDF da DPS {UltimaNotaEmitida.NumeroDps} aberto.");
    }

    private async Task LimparAposEmissaoAsync()
    {
        // Setting the service to null makes the change hook return early, so every field is reset
        // explicitly below.
        ClienteSelecionado = null;
        ServicoSelecionado = null;
        FiltroServico = string.Empty;
        Discriminacao = string.Empty;
        CodigoServico = string.Empty;
        NbsOpcoes.Clear();
        NbsSelecionado = null;
        ValorServico = "0,00";
        AliquotaIss = "2,00";
        Competencia = DateTime.Today;
        JustificativaSubstituicao = string.Empty;
        MotivoSubstituicao = MotivosSubstituicao[0];

        // No auto-selection here, so the form stays without a service after an emission.
        await BuscarServicosInternoAsync(selecionarPrimeiro: false);
    }

    private async Task BuscarServicosInternoAsync(bool selecionarPrimeiro)
    {
        // The list is rebuilt with new instances, and clearing it makes the combo box drop the
        // selection, so the chosen service is found again by Id, keeping the fields as they are.
        var idAtual = ServicoSelecionado?.Id;
        var resultado = await _servicos.ListarAsync(FiltroServico, apenasAtivos: true, apenasFavoritos: ApenasFavoritos);

        // Set before Clear, because clearing can drop the bound selection and restoring it must
        // not reapply the service defaults.
        _recarregandoServicos = true;
        Servicos.Clear();

        foreach (var servico in resultado.Valor ?? [])
        {
            Servicos.Add(servico);
        }

        // When the earlier service is missing from the filtered list, or none was chosen, no
        // service matches and the selection becomes null.
        ServicoSelecionado = Servicos.FirstOrDefault(s => s.Id == idAtual);
        _recarregandoServicos = false;

        // Auto-selection only happens when nothing was selected, and never in a substitution,
        // because selecting a service overwrites fields the user may have edited.
        if (selecionarPrimeiro && idAtual is null && !Substituindo && Servicos.Count > 0)
        {
            ServicoSelecionado = Servicos[0];
        }
    }

    partial void OnServicoSelecionadoChanged(ServicoDto? value)
    {
        // A null value leaves the fields as typed, and during a reload the restored choice must
        // not overwrite them.
        if (value is null || _recarregandoServicos)
        {
            return;
        }

        CodigoServico = value.Codigo;
        Discriminacao = value.DiscriminacaoPadrao;
        AliquotaIss = value.AliquotaIssPadrao.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"));
        AtualizarNbs(value.Codigo, value.CodigoNbs, value.NbsOpcoes);
    }

    private void AtualizarNbs(string codigo, string? preferido, IReadOnlyList<NbsItemDto>? doServico)
    {
        // The service's own NBS list is used when it has items; otherwise the options are looked
        // up by the service code.
        var opcoes = (doServico is { Count: > 0 } ? doServico : _servicos.ListarNbs(codigo)).ToList();
        NbsOpcoes.Clear();

        foreach (var item in opcoes)
        {
            NbsOpcoes.Add(item);
        }

        // The preferred code is matched ignoring case; otherwise the first option is chosen, or
        // null when there are none.
        NbsSelecionado = NbsOpcoes.FirstOrDefault(n => string.Equals(n.Codigo, preferido, StringComparison.OrdinalIgnoreCase))
            ?? NbsOpcoes.FirstOrDefault();
    }

    partial void OnUltimaNotaEmitidaChanged(NotaFiscalDto? value)
    {
        OnPropertyChanged(nameof(TemUltimaNota));
        OnPropertyChanged(nameof(RotuloDownloadUltima));
    }
}
