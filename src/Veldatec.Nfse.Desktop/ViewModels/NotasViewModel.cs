/*
 * Backs the screen that lists notas fiscais. It loads one page at a time through the note service,
 * filtered by prestador, status and period, and offers commands to open the PDF, share it on
 * WhatsApp, go to substitution and cancel. The constructor sets defaults and starts an unawaited
 * initialization that fills the prestador filter and runs the first load. Later loads come from
 * page changes, the filter command, and each successful action. CarregarAsync is the shared
 * refresh path: it rebuilds Notas, re-selects the previous note by Id, and updates pagination and
 * the message.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Veldatec.Nfse.Application.Abstractions;
using Veldatec.Nfse.Application.DTOs;
using Veldatec.Nfse.Application.Services;
using Veldatec.Nfse.Desktop.Notifications;
using Veldatec.Nfse.Domain.Enums;

namespace Veldatec.Nfse.Desktop.ViewModels;

public partial class NotasViewModel : ObservableObject
{
    private readonly NotaFiscalAppService _notas;
    private readonly PrestadorAppService _prestadores;
    private readonly NavegacaoDesktop _navegacao;
    private readonly NotificacaoService _toasts;

    /// <summary>
    /// An item with a null Id means all prestadores; its Id is passed unchanged as PrestadorId.
    /// </summary>
    [ObservableProperty]
    private PrestadorFiltroItem? _prestadorFiltro;

    /// <summary>
    /// The first item carries a null Valor, which sends no status restriction.
    /// </summary>
    [ObservableProperty]
    private StatusFiltroItem? _statusFiltro;

    /// <summary>
    /// If De or Ate is null when a load starts, both are reset to the default 30-day period.
    /// </summary>
    [ObservableProperty]
    private DateTime? _de;

    [ObservableProperty]
    private DateTime? _ate;

    [ObservableProperty]
    private NotaFiscalDto? _selecionada;

    [ObservableProperty]
    private string? _mensagem;

    // Cancelamento

    [ObservableProperty]
    private bool _painelCancelamentoVisivel;

    /// <summary>
    /// Reset to the first reason each time cancellation is started.
    /// </summary>
    [ObservableProperty]
    private MotivoCancelamentoOpcao? _motivoSelecionado;

    [ObservableProperty]
    private string _justificativa = string.Empty;

    /// <summary>
    /// Computed once in the constructor from the current user's role and not recomputed afterwards.
    /// </summary>
    [ObservableProperty]
    private bool _podeEmitir;

    public ObservableCollection<NotaFiscalDto> Notas { get; } = new();
    public PaginacaoViewModel Paginacao { get; } = new();
    public ObservableCollection<PrestadorFiltroItem> PrestadoresFiltro { get; } = new();
    /// <summary>
    /// The first entry is the null "all" option, followed by one entry per StatusNota value
    /// labelled with the enum name.
    /// </summary>
    public IReadOnlyList<StatusFiltroItem> StatusFiltros { get; }
    public IReadOnlyList<MotivoCancelamentoOpcao> MotivosCancelamento { get; }

    /// <summary>
    /// This has no backing field, so change notifications are raised by hand in IniciarCancelamento
    /// and OnSelecionadaChanged.
    /// </summary>
    public string TituloCancelamento => Selecionada is null
        ? "Cancelar nota"
        : $"Cancelar DPS {Selecionada.NumeroDps} — {Selecionada.ClienteNome}";

    public NotasViewModel(
        NotaFiscalAppService notas,
        PrestadorAppService prestadores,
        NavegacaoDesktop navegacao,
        NotificacaoService toasts,
        ICurrentUser currentUser)
    {
        _notas = notas;
        _prestadores = prestadores;
        _navegacao = navegacao;
        _toasts = toasts;

        var papel = currentUser.Papel;
        // Only Admin and Operador roles may issue; every other role gets false.
        PodeEmitir = papel is PapelUsuario.Admin or PapelUsuario.Operador;

        StatusFiltros =
        [
            new(null, "Todos os status"),
            .. Enum.GetValues<StatusNota>()
                .Select(s => new StatusFiltroItem(s, s.ToString())),
        ];

        MotivosCancelamento = new[]
        {
            new MotivoCancelamentoOpcao(MotivoCancelamentoNfse.ErroNaEmissao, "Erro na emissão"),
            new MotivoCancelamentoOpcao(MotivoCancelamentoNfse.ServicoNaoPrestado, "Serviço não prestado"),
            new MotivoCancelamentoOpcao(MotivoCancelamentoNfse.Outros, "Outros"),
        };
        MotivoSelecionado = MotivosCancelamento[0];

        // Set before the first load so it starts with no status restriction.
        StatusFiltro = StatusFiltros[0];
        AplicarPeriodoPadrao();
        // Each page change reloads the list with the current filters.
        Paginacao.PaginaAlterada += CarregarAsync;
        // Not awaited because a constructor cannot await. The first load runs only after the
        // prestador list has been fetched.
        _ = InicializarAsync();
    }

    private async Task InicializarAsync()
    {
        var listaPrestadores = await _prestadores.ListarAsync(apenasAtivos: false);
        PrestadoresFiltro.Clear();
        // The null-Id "all" entry comes first. If listing returns no Valor, it is the only option.
        PrestadoresFiltro.Add(new PrestadorFiltroItem(null, "Todos os prestadores"));
        if (listaPrestadores.Valor is not null)
        {
            foreach (var prestador in listaPrestadores.Valor)
            {
                PrestadoresFiltro.Add(new PrestadorFiltroItem(prestador.Id, prestador.Rotulo));
            }
        }

        PrestadorFiltro = PrestadoresFiltro[0];
        await CarregarAsync();
    }

    [RelayCommand]
    private async Task CarregarAsync()
    {
        // Covers a date cleared in the UI. Both ends are reset, not just the missing one.
        if (De is null || Ate is null)
        {
            AplicarPeriodoPadrao();
        }

        var filtro = new FiltroNotasRequest(
            ClienteId: null,
            Status: StatusFiltro?.Valor,
            De: DateOnly.FromDateTime(De!.Value),
            Ate: DateOnly.FromDateTime(Ate!.Value),
            PrestadorId: PrestadorFiltro?.Id);

        // Captured before Notas is cleared so the same note can be re-selected after the reload.
        // If it is not on the new page, Selecionada becomes null.
        var idSelecionado = Selecionada?.Id;
        var resultado = await _notas.ListarPaginadoAsync(filtro, Paginacao.Request);
        Notas.Clear();
        if (!resultado.Sucesso || resultado.Valor is null)
        {
            // On failure, pagination gets an empty page for the current request, so its counters
            // show no items.
            Paginacao.Aplicar(Veldatec.Nfse.Application.Common.PaginaResultado<NotaFiscalDto>.Vazia(Paginacao.Request));
            _toasts.Erro(resultado.Erro ?? "Falha ao listar notas.");
            // This can be null while the toast shows the fallback text.
            Mensagem = resultado.Erro;
            return;
        }

        var pagina = resultado.Valor;
        foreach (var nota in pagina.Itens)
        {
            Notas.Add(nota);
        }

        if (idSelecionado is { } id)
        {
            Selecionada = Notas.FirstOrDefault(n => n.Id == id);
        }

        Paginacao.Aplicar(pagina);
        Mensagem = pagina.Rotulo;
    }

    [RelayCommand]
    private Task FiltrarAsync()
    {
        // New filters start from the first page before the list is reloaded.
        Paginacao.IrParaPrimeira();
        return CarregarAsync();
    }

    [RelayCommand]
    private async Task BaixarPdfAsync()
    {
        if (Selecionada is null)
        {
            _toasts.Erro("Selecione uma nota.");
            Mensagem = "Selecione uma nota.";
            return;
        }

        // Valor is treated as a file path or URI to open.
        var resultado = await _notas.BaixarPdfAsync(Selecionada.Id);
        if (!resultado.Sucesso || string.IsNullOrWhiteSpace(resultado.Valor))
        {
            _toasts.Erro(resultado.Erro ?? "PDF indisponível.");
            Mensagem = resultado.Erro ?? "PDF indisponível.";
            return;
        }

        // UseShellExecute lets the operating system open the path with its default application.
        Process.Start(new ProcessStartInfo(resultado.Valor) { UseShellExecute = true });
        Mensagem = $"PDF aberto: {resultado.Valor}";
        _toasts.Sucesso("PDF aberto.");
        // Refreshes the list afterwards; the selection is kept by Id.
        await CarregarAsync();
    }

    [RelayCommand]
    private async Task CompartilharWhatsAppAsync()
    {
        // A local copy keeps the same note across the awaits below even if the selection changes.
        var nota = Selecionada;
        if (nota is null)
        {
            _toasts.Erro("Selecione uma nota.");
            Mensagem = "Selecione uma nota.";
            return;
        }

        // Sharing is refused without an access key, before any PDF download is attempted.
        if (string.IsNullOrWhiteSpace(nota.ChaveAcesso))
        {
            _toasts.Erro("Esta nota não possui chave de acesso para compartilhar.");
            Mensagem = "Nota sem chave de acesso.";
            return;
        }

        var pdf = await _notas.BaixarPdfAsync(nota.Id);
        if (!pdf.Sucesso || string.IsNullOrWhiteSpace(pdf.Valor))
        {
            _toasts.Erro(pdf.Erro ?? "PDF indisponível. Gere o DANFSe antes de compartilhar.");
            Mensagem = pdf.Erro ?? "PDF indisponível.";
            return;
        }

        // Exceptions from the helper and from the reload are both caught here and reported as a
        // share failure.
        try
        {
            var resultado = Helpers.WhatsAppNotaCompartilhador.Compartilhar(nota, pdf.Valor);
            // The label depends on which target the helper reports it used.
            var destino = resultado.UsouDesktop ? "WhatsApp Desktop" : "WhatsApp Web (navegador)";
            Mensagem = $"{destino} aberto. Selecione o contato e pressione Ctrl+V para anexar o PDF.";
            _toasts.Sucesso(Mensagem);
            await CarregarAsync();
        }
        catch (Exception ex)
        {
            _toasts.Erro($"Não foi possível compartilhar no WhatsApp: {ex.Message}");
            Mensagem = ex.Message;
        }
    }

    [RelayCommand]
    private void IniciarCancelamento()
    {
        if (Selecionada is null)
        {
            _toasts.Erro("Selecione uma nota autorizada.");
            Mensagem = "Selecione uma nota autorizada.";
            return;
        }

        // Cancellation and substitution both require a note in Autorizada status.
        if (Selecionada.Status != StatusNota.Autorizada)
        {
            _toasts.Erro("Só é possível cancelar nota autorizada.");
            Mensagem = "Só é possível cancelar nota autorizada.";
            return;
        }

        // The form is cleared each time the panel opens, so a previous reason or text does not
        // carry over.
        MotivoSelecionado = MotivosCancelamento[0];
        Justificativa = string.Empty;
        PainelCancelamentoVisivel = true;
        OnPropertyChanged(nameof(TituloCancelamento));
    }

    [RelayCommand]
    private void IniciarSubstituicao()
    {
        if (Selecionada is null)
        {
            _toasts.Erro("Selecione uma nota autorizada.");
            Mensagem = "Selecione uma nota autorizada.";
            return;
        }

        if (Selecionada.Status != StatusNota.Autorizada)
        {
            _toasts.Erro("Só é possível substituir nota autorizada.");
            Mensagem = "Só é possível substituir nota autorizada.";
            return;
        }

        // The cancellation panel is hidden before navigating, so it does not stay open on return.
        PainelCancelamentoVisivel = false;
        _navegacao.IrParaSubstituicao(Selecionada);
    }

    [RelayCommand]
    private void FecharCancelamento()
    {
        PainelCancelamentoVisivel = false;
        Justificativa = string.Empty;
    }

    [RelayCommand]
    private async Task ConfirmarCancelamentoAsync()
    {
        if (Selecionada is null)
        {
            _toasts.Erro("Selecione uma nota.");
            Mensagem = "Selecione uma nota.";
            return;
        }

        if (MotivoSelecionado is null)
        {
            _toasts.Erro("Selecione o motivo do cancelamento.");
            Mensagem = "Selecione o motivo do cancelamento.";
            return;
        }

        // The justification is sent as typed, with no length or emptiness check here; any
        // rejection comes back in the result.
        var resultado = await _notas.CancelarAsync(new CancelarNotaRequest(
            Selecionada.Id,
            MotivoSelecionado.Valor,
            Justificativa));
        // On failure the panel stays open so the user can correct the reason or text and retry.
        if (!resultado.Sucesso)
        {
            _toasts.Erro(resultado.Erro ?? "Cancelamento rejeitado.");
            Mensagem = resultado.Erro;
            return;
        }

        PainelCancelamentoVisivel = false;
        Justificativa = string.Empty;
        // The service's return message is preferred; the fixed text is used when the result has
        // none.
        Mensagem = resultado.Valor?.MensagemRetorno ?? "Nota cancelada.";
        _toasts.Sucesso(Mensagem);
        await CarregarAsync();
    }

    private void AplicarPeriodoPadrao()
    {
        // Today is midnight of the current date, so De is midnight 30 days earlier. Once converted
        // to DateOnly, the period covers 31 calendar days.
        var hoje = DateTime.Today;
        De = hoje.AddDays(-30);
        Ate = hoje;
    }

    /// <summary>
    /// Hook generated for the Selecionada property and run after each selection change.
    /// </summary>
    partial void OnSelecionadaChanged(NotaFiscalDto? value)
    {
        // An open cancellation panel closes when the selection is cleared or moves to a note that
        // is not Autorizada. An authorized selection keeps it open with a refreshed title.
        if (PainelCancelamentoVisivel && (value is null || value.Status != StatusNota.Autorizada))
        {
            PainelCancelamentoVisivel = false;
        }

        OnPropertyChanged(nameof(TituloCancelamento));
    }
}
