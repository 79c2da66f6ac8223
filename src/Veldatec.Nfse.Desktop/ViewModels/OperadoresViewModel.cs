using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Veldatec.Nfse.Application.Common;
using Veldatec.Nfse.Application.DTOs;
using Veldatec.Nfse.Application.Services;
using Veldatec.Nfse.Desktop.Notifications;
using Veldatec.Nfse.Domain.Enums;

namespace Veldatec.Nfse.Desktop.ViewModels;

/// <summary>Operadores: lista paginada, cadastro (sujeito à cota da licença), senha e vínculos com prestadores.</summary>
public partial class OperadoresViewModel : ObservableObject
{
    private readonly AuthAppService _auth;
    private readonly PrestadorAppService _prestadores;
    private readonly NotificacaoService _toasts;

    [ObservableProperty] private UsuarioDto? _selecionado;
    [ObservableProperty] private bool _editando;
    [ObservableProperty] private string? _mensagem;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Existente))] private Guid? _id;

    /// <summary>"Ativo" is shown only for an existing record: creating always makes an active one.</summary>
    public bool Existente => Id is not null;

    [ObservableProperty] private string _nome = string.Empty;
    [ObservableProperty] private string _login = string.Empty;
    [ObservableProperty] private PapelUsuario _papel = PapelUsuario.Operador;
    [ObservableProperty] private bool _ativo = true;
    /// <summary>Obrigatória no cadastro; na edição, em branco mantém a senha atual.</summary>
    [ObservableProperty] private string _senha = string.Empty;

    public ObservableCollection<UsuarioDto> Usuarios { get; } = new();
    public ObservableCollection<PrestadorSelecaoItem> Prestadores { get; } = new();
    public PaginacaoViewModel Paginacao { get; } = new();
    public Array Papeis { get; } = Enum.GetValues(typeof(PapelUsuario));

    public OperadoresViewModel(AuthAppService auth, PrestadorAppService prestadores, NotificacaoService toasts)
    {
        _auth = auth;
        _prestadores = prestadores;
        _toasts = toasts;
        Paginacao.PaginaAlterada += CarregarAsync;
        _ = CarregarAsync();
    }

    [RelayCommand]
    private async Task CarregarAsync()
    {
        var resultado = await _auth.ListarUsuariosPaginadoAsync(Paginacao.Request);
        Usuarios.Clear();

        if (!resultado.Sucesso || resultado.Valor is null)
        {
            Paginacao.Aplicar(PaginaResultado<UsuarioDto>.Vazia(Paginacao.Request));
            _toasts.Erro(resultado.Erro ?? "Falha ao listar operadores.");
            Mensagem = resultado.Erro;
            return;
        }

        foreach (var usuario in resultado.Valor.Itens) Usuarios.Add(usuario);
        Paginacao.Aplicar(resultado.Valor);
        Mensagem = resultado.Valor.Rotulo;
    }

    [RelayCommand]
    private async Task NovoAsync()
    {
        Id = null;
        Nome = string.Empty;
        Login = string.Empty;
        Papel = PapelUsuario.Operador;
        Ativo = true;
        Senha = string.Empty;
        await CarregarPrestadoresAsync([]);
        Editando = true;
        Mensagem = "Informe nome, login, papel, senha inicial e os prestadores do operador.";
    }

    [RelayCommand]
    private async Task EditarAsync()
    {
        if (Selecionado is null) return;
        var usuario = Selecionado;
        Id = usuario.Id;
        Nome = usuario.Nome;
        Login = usuario.Login;
        Papel = usuario.Papel;
        Ativo = usuario.Ativo;
        Senha = string.Empty;
        await CarregarPrestadoresAsync(usuario.PrestadorIds);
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
        var prestadorIds = Prestadores.Where(p => p.Selecionado).Select(p => p.Id).ToList();
        var resultado = Id is null
            ? await _auth.CriarUsuarioAsync(new CriarUsuarioRequest(Nome, Login, Senha, Papel, prestadorIds))
            : await _auth.AtualizarUsuarioAsync(new AtualizarUsuarioRequest(
                Id.Value, Nome, Login, Papel, Ativo, string.IsNullOrWhiteSpace(Senha) ? null : Senha, prestadorIds));

        // A refused quota comes back here as the service's message.
        if (!resultado.Sucesso)
        {
            _toasts.Erro(resultado.Erro ?? "Não foi possível salvar o operador.");
            Mensagem = resultado.Erro;
            return;
        }

        Mensagem = Id is null ? "Operador cadastrado." : "Operador atualizado.";
        _toasts.Sucesso(Mensagem);
        Senha = string.Empty;
        Editando = false;
        await CarregarAsync();
    }

    private async Task CarregarPrestadoresAsync(IReadOnlyList<Guid> marcados)
    {
        Prestadores.Clear();
        var resultado = await _prestadores.ListarAsync();
        if (resultado.Valor is null) return;
        foreach (var prestador in resultado.Valor)
            Prestadores.Add(new PrestadorSelecaoItem(prestador.Id, prestador.Rotulo, marcados.Contains(prestador.Id)));
    }
}
