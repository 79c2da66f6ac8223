using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Veldatec.Nfse.Application.Common;

namespace Veldatec.Nfse.Desktop.ViewModels;

/// <summary>
/// Estado e navegação da paginação de uma coleção paginada no servidor. Mudança de página iniciada
/// pelo usuário dispara <see cref="PaginaAlterada"/>. As propriedades são compostas em XAML:
/// <c>Rotulo</c>, os <c>Command</c> e <c>Visivel</c>.
/// </summary>
public partial class PaginacaoViewModel : ObservableObject
{
    /// <summary>
    /// Disparado depois que a página muda, em navegação <b>iniciada pelo usuário</b> — setando
    /// <see cref="Pagina"/> direto a propriedade só notifica. Quem o consome recarrega a coleção
    /// e aplica o resultado com <see cref="Aplicar{T}"/>.
    /// </summary>
    public event System.Func<Task>? PaginaAlterada;

    /// <summary>O pedido da página corrente.</summary>
    public PaginacaoRequest Request => new(Pagina, Tamanho);

    /// <summary>Copia os metadados de uma página recém-carregada para a interface.</summary>
    public void Aplicar<T>(PaginaResultado<T> pagina)
    {
        Pagina = pagina.Pagina;
        Tamanho = pagina.Tamanho;
        Total = pagina.Total;
        TotalPaginas = pagina.TotalPaginas;
        Rotulo = pagina.Rotulo;
        TemAnterior = pagina.TemAnterior;
        TemProxima = pagina.TemProxima;
        // The bar shows only when the results exceed one page. Total 12 with Tamanho 12 hides it;
        // Total 13 shows it.
        Visivel = pagina.Total > pagina.Tamanho;
    }

    /// <summary>Volta à primeira página sem disparar o recarregamento — usado quando o filtro muda.</summary>
    public void IrParaPrimeira() => Pagina = 1;

    /// <summary>
    /// First shares its guard with Previous, so both are enabled only when a previous page exists.
    /// </summary>
    [RelayCommand(CanExecute = nameof(PodeAnterior))]
    private Task PrimeiraAsync() => IrParaAsync(1);

    [RelayCommand(CanExecute = nameof(PodeAnterior))]
    private Task AnteriorAsync() => IrParaAsync(Pagina - 1);

    [RelayCommand(CanExecute = nameof(PodeProxima))]
    private Task ProximaAsync() => IrParaAsync(Pagina + 1);

    [RelayCommand(CanExecute = nameof(PodeProxima))]
    private Task UltimaAsync() => IrParaAsync(TotalPaginas);

    private bool PodeAnterior() => TemAnterior;

    private bool PodeProxima() => TemProxima;

    private async Task IrParaAsync(int pagina)
    {
        // Max keeps the upper bound at least 1, because Math.Clamp throws when max is below min.
        // With TotalPaginas 0 the target becomes 1. With TotalPaginas 5, a request for 7 becomes
        // 5.
        int destino = System.Math.Clamp(pagina, 1, System.Math.Max(1, TotalPaginas));
        // This returns early only when the page is unchanged and nobody listens. With a
        // subscriber, the same page is still reloaded.
        if (destino == Pagina && PaginaAlterada is null)
        {
            return;
        }

        // Pagina is set before the event so that handlers reading Request see the destination
        // page.
        Pagina = destino;
        if (PaginaAlterada is not null)
        {
            await PaginaAlterada();
        }
    }

    /// <summary>
    /// The defaults start at page 1 of 1 until the first Aplicar.
    /// </summary>
    [ObservableProperty] private int _pagina = 1;
    [ObservableProperty] private int _tamanho = Paginacao.TamanhoPadrao;
    [ObservableProperty] private int _total;
    [ObservableProperty] private int _totalPaginas = 1;
    [ObservableProperty] private string _rotulo = string.Empty;
    [ObservableProperty] private bool _temAnterior;
    [ObservableProperty] private bool _temProxima;
    [ObservableProperty] private bool _visivel;

    /// <summary>
    /// The generated commands re-query CanExecute only when notified, so the buttons follow
    /// TemAnterior and TemProxima through these hooks.
    /// </summary>
    partial void OnTemAnteriorChanged(bool value)
    {
        PrimeiraCommand.NotifyCanExecuteChanged();
        AnteriorCommand.NotifyCanExecuteChanged();
    }

    partial void OnTemProximaChanged(bool value)
    {
        ProximaCommand.NotifyCanExecuteChanged();
        UltimaCommand.NotifyCanExecuteChanged();
    }
}
