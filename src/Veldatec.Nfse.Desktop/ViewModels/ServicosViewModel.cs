using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Veldatec.Nfse.Application.Common;
using Veldatec.Nfse.Application.DTOs;
using Veldatec.Nfse.Application.Services;
using Veldatec.Nfse.Desktop.Notifications;

namespace Veldatec.Nfse.Desktop.ViewModels;

/// <summary>Catálogo de serviços: lista paginada, favoritos, edição, exclusão e lista nacional.</summary>
public partial class ServicosViewModel : ObservableObject
{
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    private readonly ServicoAppService _service;
    private readonly NotificacaoService _toasts;
    private IReadOnlyList<ServicoDto> _selecionados = [];

    [ObservableProperty] private ServicoDto? _selecionado;
    [ObservableProperty] private string _filtro = string.Empty;
    [ObservableProperty] private bool _apenasFavoritos;
    [ObservableProperty] private bool _editando;
    [ObservableProperty] private string? _mensagem;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Existente))] private Guid? _id;

    /// <summary>"Ativo" is shown only for an existing record: creating always makes an active one.</summary>
    public bool Existente => Id is not null;

    [ObservableProperty] private string _codigo = string.Empty;
    [ObservableProperty] private string _codigoNbs = string.Empty;
    [ObservableProperty] private string _descricao = string.Empty;
    [ObservableProperty] private string _discriminacaoPadrao = string.Empty;
    [ObservableProperty] private string _aliquotaIssPadrao = "0,00";
    [ObservableProperty] private bool _favorito;
    [ObservableProperty] private bool _ativo = true;
    [ObservableProperty] private int _ordem;

    public ObservableCollection<ServicoDto> Servicos { get; } = new();
    public ObservableCollection<NbsItemDto> NbsOpcoes { get; } = new();
    public PaginacaoViewModel Paginacao { get; } = new();

    public ServicosViewModel(ServicoAppService service, NotificacaoService toasts)
    {
        _service = service;
        _toasts = toasts;
        Paginacao.PaginaAlterada += CarregarAsync;
        _ = CarregarAsync();
    }

    /// <summary>Recebe a seleção da grade (SelectedItems não aceita binding).</summary>
    public void DefinirSelecionados(IEnumerable<ServicoDto> servicos) => _selecionados = servicos.ToList();

    [RelayCommand]
    private async Task CarregarAsync()
    {
        var resultado = await _service.ListarPaginadoAsync(
            Paginacao.Request,
            string.IsNullOrWhiteSpace(Filtro) ? null : Filtro,
            apenasAtivos: false,
            apenasFavoritos: ApenasFavoritos);
        Servicos.Clear();

        if (!resultado.Sucesso || resultado.Valor is null)
        {
            Paginacao.Aplicar(PaginaResultado<ServicoDto>.Vazia(Paginacao.Request));
            _toasts.Erro(resultado.Erro ?? "Falha ao listar serviços.");
            Mensagem = resultado.Erro;
            return;
        }

        foreach (var servico in resultado.Valor.Itens) Servicos.Add(servico);
        Paginacao.Aplicar(resultado.Valor);
        Mensagem = resultado.Valor.Rotulo;
    }

    [RelayCommand]
    private Task FiltrarAsync()
    {
        Paginacao.IrParaPrimeira();
        return CarregarAsync();
    }

    [RelayCommand]
    private void Novo()
    {
        Editando = true;
        Id = null;
        Codigo = string.Empty;
        CodigoNbs = string.Empty;
        Descricao = string.Empty;
        DiscriminacaoPadrao = string.Empty;
        AliquotaIssPadrao = "0,00";
        Favorito = false;
        Ativo = true;
        Ordem = 0;
        Mensagem = "Informe o código da lista nacional, a descrição e a alíquota padrão.";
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
        Editando = false;
        Mensagem = null;
    }

    [RelayCommand]
    private async Task SalvarAsync()
    {
        if (!decimal.TryParse(AliquotaIssPadrao, NumberStyles.Number, PtBr, out var aliquota) || aliquota < 0)
        {
            _toasts.Erro("Alíquota inválida.");
            Mensagem = "Alíquota inválida.";
            return;
        }

        var resultado = await _service.SalvarAsync(new SalvarServicoRequest(
            Id, Codigo, CodigoNbs, Descricao, DiscriminacaoPadrao, aliquota, Favorito, Ativo, Ordem));

        if (!resultado.Sucesso || resultado.Valor is null)
        {
            _toasts.Erro(resultado.Erro ?? "Não foi possível salvar o serviço.");
            Mensagem = resultado.Erro;
            return;
        }

        Mensagem = Id is null ? "Serviço cadastrado." : "Serviço atualizado.";
        _toasts.Sucesso(Mensagem);
        Aplicar(resultado.Valor);
        await CarregarAsync();
    }

    [RelayCommand]
    private async Task ExcluirSelecionadosAsync()
    {
        if (_selecionados.Count == 0)
        {
            _toasts.Erro("Selecione ao menos um serviço.");
            return;
        }

        var confirmado = System.Windows.MessageBox.Show(
            $"Excluir {_selecionados.Count} serviço(s) selecionado(s)?",
            "Serviços",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question);
        if (confirmado != System.Windows.MessageBoxResult.Yes) return;

        var resultado = await _service.ExcluirAsync(_selecionados.Select(s => s.Id).ToList());
        if (!resultado.Sucesso)
        {
            _toasts.Erro(resultado.Erro ?? "Não foi possível excluir os serviços.");
            Mensagem = resultado.Erro;
            return;
        }

        _toasts.Sucesso($"{resultado.Valor} serviço(s) excluído(s).");
        Editando = false;
        await CarregarAsync();
    }

    [RelayCommand]
    private async Task AlternarFavoritoAsync()
    {
        if (Selecionado is null) return;

        var resultado = await _service.AlternarFavoritoAsync(Selecionado.Id);
        if (!resultado.Sucesso)
        {
            _toasts.Erro(resultado.Erro ?? "Não foi possível alterar o favorito.");
            Mensagem = resultado.Erro;
            return;
        }

        await CarregarAsync();
    }

    [RelayCommand]
    private async Task ImportarListaNacionalAsync()
    {
        var resultado = await _service.ImportarListaNacionalAsync();
        if (!resultado.Sucesso || resultado.Valor is null)
        {
            _toasts.Erro(resultado.Erro ?? "Falha ao importar a lista nacional.");
            Mensagem = resultado.Erro;
            return;
        }

        var r = resultado.Valor;
        _toasts.Sucesso($"Lista nacional ({r.Fonte}): {r.Incluidos} incluído(s), {r.Atualizados} atualizado(s) de {r.TotalFonte}.");
        await CarregarAsync();
    }

    [RelayCommand]
    private async Task ConsultarAliquotaAsync()
    {
        // Only fills the form; the rate is stored when the service is saved.
        var resultado = await _service.ConsultarAliquotaAsync(
            Id, string.IsNullOrWhiteSpace(Codigo) ? null : Codigo);
        if (!resultado.Sucesso || resultado.Valor is null)
        {
            _toasts.Erro(resultado.Erro ?? "Falha na consulta de alíquota.");
            Mensagem = resultado.Erro;
            return;
        }

        if (resultado.Valor.Aliquota is { } aliquota)
            AliquotaIssPadrao = aliquota.ToString("N2", PtBr);

        Mensagem = resultado.Valor.Mensagem;
        if (!string.IsNullOrWhiteSpace(Mensagem)) _toasts.Sucesso(Mensagem);
    }

    private void Aplicar(ServicoDto dto)
    {
        Id = dto.Id;
        Codigo = dto.Codigo;
        CodigoNbs = dto.CodigoNbs;
        Descricao = dto.Descricao;
        DiscriminacaoPadrao = dto.DiscriminacaoPadrao;
        AliquotaIssPadrao = dto.AliquotaIssPadrao.ToString("N2", PtBr);
        Favorito = dto.Favorito;
        Ativo = dto.Ativo;
        Ordem = dto.Ordem;
    }

    /// <summary>As opções de NBS acompanham o código do serviço.</summary>
    partial void OnCodigoChanged(string value)
    {
        NbsOpcoes.Clear();
        foreach (var item in _service.ListarNbs(value)) NbsOpcoes.Add(item);
    }
}
