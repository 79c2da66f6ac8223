/*
 * Drives an audit-event list screen: it builds a filter from the selected entity and a date range,
 * asks AuditoriaAppService for one page of events, and copies the result into Eventos and the
 * pager. The constructor sets a default 30-day window, hooks pager page changes to reload, and
 * starts an unawaited initialization that fills the entity options, selects the first one and does
 * the first load. Filter changes go through FiltrarAsync, which moves to the first page before
 * loading.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Veldatec.Nfse.Application.Common;
using Veldatec.Nfse.Application.DTOs;
using Veldatec.Nfse.Application.Services;
using Veldatec.Nfse.Desktop.Notifications;

namespace Veldatec.Nfse.Desktop.ViewModels;

public partial class AuditoriaViewModel : ObservableObject
{
    private readonly AuditoriaAppService _auditoria;
    private readonly NotificacaoService _toasts;

    public ObservableCollection<AuditoriaEventoDto> Eventos { get; } = new();
    public PaginacaoViewModel Paginacao { get; } = new();
    public ObservableCollection<EntidadeFiltroOpcao> Entidades { get; } = new();

    [ObservableProperty] private AuditoriaEventoDto? selecionado;
    [ObservableProperty] private EntidadeFiltroOpcao? entidadeFiltro;
    [ObservableProperty] private DateTime de;
    [ObservableProperty] private DateTime ate;
    [ObservableProperty] private string? mensagem;

    public AuditoriaViewModel(AuditoriaAppService auditoria, NotificacaoService toasts)
    {
        _auditoria = auditoria;
        _toasts = toasts;
        AplicarPeriodoPadrao();
        // Each page change by the pager reruns the query with whatever filter is currently
        // selected.
        Paginacao.PaginaAlterada += CarregarAsync;
        // The constructor returns before the entities and events have been loaded.
        _ = InicializarAsync();
    }

    [RelayCommand]
    private async Task CarregarAsync()
    {
        var filtro = new FiltroAuditoriaRequest(
            Entidade: string.IsNullOrWhiteSpace(EntidadeFiltro?.Valor) ? null : EntidadeFiltro!.Valor,
            EntidadeId: null,
            De: De,
            Ate: Ate,
            Limite: 300);

        var r = await _auditoria.ListarPaginadoAsync(filtro, Paginacao.Request);

        // The list is cleared before the result is checked, so a failed load leaves it empty and
        // the pager showing an empty page for the same request.
        Eventos.Clear();
        if (!r.Sucesso || r.Valor is null)
        {
            Paginacao.Aplicar(PaginaResultado<AuditoriaEventoDto>.Vazia(Paginacao.Request));
            _toasts.Erro(r.Erro ?? "Falha ao carregar auditoria.");
            Mensagem = r.Erro;
            return;
        }
        foreach (var d in r.Valor.Itens) Eventos.Add(d);
        Paginacao.Aplicar(r.Valor);
        Mensagem = r.Valor.Rotulo;
    }

    [RelayCommand]
    private Task FiltrarAsync()
    {
        // The new filter's results are shown from the first page.
        Paginacao.IrParaPrimeira();
        return CarregarAsync();
    }

    private async Task InicializarAsync()
    {
        Entidades.Clear();
        Entidades.Add(new EntidadeFiltroOpcao(string.Empty, "Todas as entidades"));
        var r = await _auditoria.ListarEntidadesAsync();
        if (r.Sucesso && r.Valor is not null)
        {
            foreach (var entidade in r.Valor)
            {
                // Known entity names get a display label, and any other name is shown unchanged.
                var rotulo = entidade switch
                {
                    "Usuario" => "Operador",
                    "Cliente" => "Tomador",
                    "PrestadorConfig" => "Prestador",
                    "ServicoCatalogo" => "Serviço",
                    "NotaFiscalServico" => "Nota fiscal",
                    "UsuarioPrestador" => "Vínculo operador/prestador",
                    _ => entidade
                };
                Entidades.Add(new EntidadeFiltroOpcao(entidade, rotulo));
            }
        }

        // This picks the "Todas as entidades" entry added first, even when listing the entities
        // fails.
        EntidadeFiltro = Entidades.FirstOrDefault();
        await CarregarAsync();
    }

    private void AplicarPeriodoPadrao()
    {
        var hoje = DateTime.Today;
        // Both dates are at midnight, so on the 31st of a 31-day month De is the 1st of that
        // month.
        De = hoje.AddDays(-30);
        Ate = hoje;
    }
}
