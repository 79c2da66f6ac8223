using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Veldatec.Nfse.Application.Common;
using Veldatec.Nfse.Application.DTOs;
using Veldatec.Nfse.Application.Services;
using Veldatec.Nfse.Desktop.Notifications;

namespace Veldatec.Nfse.Desktop.ViewModels;

/// <summary>Cadastro de tomadores: busca paginada, edição, exclusão lógica e consulta de CNPJ.</summary>
public partial class ClientesViewModel : ObservableObject
{
    private readonly ClienteAppService _service;
    private readonly NotificacaoService _toasts;

    [ObservableProperty] private ClienteDto? _selecionado;
    [ObservableProperty] private string _filtro = string.Empty;
    [ObservableProperty] private bool _editando;
    [ObservableProperty] private string? _mensagem;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Existente))] private Guid? _id;

    /// <summary>"Ativo" is shown only for an existing record: creating always makes an active one.</summary>
    public bool Existente => Id is not null;

    [ObservableProperty] private string _documento = string.Empty;
    [ObservableProperty] private string _nome = string.Empty;
    [ObservableProperty] private string? _nomeFantasia;
    [ObservableProperty] private string? _inscricaoMunicipal;
    [ObservableProperty] private string? _email;
    [ObservableProperty] private string? _telefone;
    [ObservableProperty] private string? _logradouro;
    [ObservableProperty] private string? _numero;
    [ObservableProperty] private string? _complemento;
    [ObservableProperty] private string? _bairro;
    [ObservableProperty] private string? _municipio;
    [ObservableProperty] private string? _uf;
    [ObservableProperty] private string? _codigoMunicipioIbge;
    [ObservableProperty] private string? _cep;
    [ObservableProperty] private bool _ativo = true;

    public ObservableCollection<ClienteDto> Clientes { get; } = new();
    public PaginacaoViewModel Paginacao { get; } = new();

    public ClientesViewModel(ClienteAppService service, NotificacaoService toasts)
    {
        _service = service;
        _toasts = toasts;
        Paginacao.PaginaAlterada += CarregarAsync;
        // Fire-and-forget first load, as in the other list screens.
        _ = CarregarAsync();
    }

    [RelayCommand]
    private async Task CarregarAsync()
    {
        // Inactive takers are listed too, so they can be edited and reactivated.
        var resultado = await _service.ListarPaginadoAsync(
            Paginacao.Request,
            string.IsNullOrWhiteSpace(Filtro) ? null : Filtro,
            apenasAtivos: false);
        Clientes.Clear();

        if (!resultado.Sucesso || resultado.Valor is null)
        {
            Paginacao.Aplicar(PaginaResultado<ClienteDto>.Vazia(Paginacao.Request));
            _toasts.Erro(resultado.Erro ?? "Falha ao listar tomadores.");
            Mensagem = resultado.Erro;
            return;
        }

        foreach (var cliente in resultado.Valor.Itens) Clientes.Add(cliente);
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
        Documento = string.Empty;
        Nome = string.Empty;
        NomeFantasia = null;
        InscricaoMunicipal = null;
        Email = null;
        Telefone = null;
        Logradouro = string.Empty;
        Numero = string.Empty;
        Complemento = null;
        Bairro = string.Empty;
        Municipio = string.Empty;
        Uf = string.Empty;
        CodigoMunicipioIbge = string.Empty;
        Cep = string.Empty;
        Ativo = true;
        Mensagem = "Informe o CPF/CNPJ e os dados do tomador. Para CNPJ, use a consulta para preencher.";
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
    private async Task ConsultarDocumentoAsync()
    {
        var resultado = await _service.ConsultarDocumentoAsync(Documento);
        if (!resultado.Sucesso || resultado.Valor is null)
        {
            _toasts.Erro(resultado.Erro ?? "Não foi possível consultar o documento.");
            Mensagem = resultado.Erro;
            return;
        }

        var dados = resultado.Valor;
        Documento = dados.Documento;
        Nome = dados.Nome;
        NomeFantasia = dados.NomeFantasia;
        Email = dados.Email;
        Telefone = dados.Telefone;
        Logradouro = dados.Logradouro;
        Numero = dados.Numero;
        Complemento = dados.Complemento;
        Bairro = dados.Bairro;
        Municipio = dados.Municipio;
        Uf = dados.Uf;
        CodigoMunicipioIbge = dados.CodigoMunicipioIbge;
        Cep = dados.Cep;
        // The warning (e.g. a registration that is not active) does not block the lookup.
        Mensagem = dados.Aviso ?? "Dados preenchidos pela consulta do CNPJ.";
        if (dados.Aviso is null) _toasts.Sucesso(Mensagem);
        else _toasts.Erro(dados.Aviso);
    }

    [RelayCommand]
    private async Task SalvarAsync()
    {
        var resultado = await _service.SalvarAsync(new SalvarClienteRequest(
            Id, Documento, Nome, NomeFantasia, InscricaoMunicipal, Email, Telefone,
            Logradouro, Numero, Complemento, Bairro, Municipio, Uf, CodigoMunicipioIbge, Cep, Ativo));

        if (!resultado.Sucesso || resultado.Valor is null)
        {
            _toasts.Erro(resultado.Erro ?? "Não foi possível salvar o tomador.");
            Mensagem = resultado.Erro;
            return;
        }

        Mensagem = resultado.Valor.Reativado
            ? "Tomador reativado."
            : Id is null ? "Tomador cadastrado." : "Tomador atualizado.";
        _toasts.Sucesso(Mensagem);
        Aplicar(resultado.Valor.Cliente);
        await CarregarAsync();
    }

    [RelayCommand]
    private async Task ExcluirAsync()
    {
        if (Selecionado is null) return;

        var confirmado = System.Windows.MessageBox.Show(
            $"Excluir o tomador {Selecionado.Nome}?",
            "Tomadores",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question);
        if (confirmado != System.Windows.MessageBoxResult.Yes) return;

        var resultado = await _service.ExcluirAsync(Selecionado.Id);
        if (!resultado.Sucesso)
        {
            _toasts.Erro(resultado.Erro ?? "Não foi possível excluir o tomador.");
            Mensagem = resultado.Erro;
            return;
        }

        _toasts.Sucesso("Tomador excluído.");
        Editando = false;
        await CarregarAsync();
    }

    private void Aplicar(ClienteDto dto)
    {
        Id = dto.Id;
        Documento = dto.DocumentoFormatado;
        Nome = dto.Nome;
        NomeFantasia = dto.NomeFantasia;
        InscricaoMunicipal = dto.InscricaoMunicipal;
        Email = dto.Email;
        Telefone = dto.Telefone;
        Logradouro = dto.Logradouro;
        Numero = dto.Numero;
        Complemento = dto.Complemento;
        Bairro = dto.Bairro;
        Municipio = dto.Municipio;
        Uf = dto.Uf;
        CodigoMunicipioIbge = dto.CodigoMunicipioIbge;
        Cep = dto.Cep;
        Ativo = dto.Ativo;
    }
}
