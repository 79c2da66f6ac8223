using System.Security.Cryptography;
using System.Text.Json;
using Veldatec.Nfse.Application.Abstractions;
using Veldatec.Nfse.Application.DTOs;
using Veldatec.Nfse.Application.Security;
using Veldatec.Nfse.Application.Services;
using Veldatec.Nfse.Domain.Enums;
using Veldatec.Nfse.Tests.Apoio;

namespace Veldatec.Nfse.Tests.Aplicacao;

public class AuthLicencaTests
{
    [Fact]
    public async Task Admin_inicial_entra_com_a_senha_inicial_deve_troca_la_e_a_avaliacao_comeca()
    {
        using var app = await AppTeste.CriarAsync();
        var auth = app.Obter<AuthAppService>();

        Assert.Equal("Login ou senha inválidos.", (await auth.LoginAsync(new LoginRequest("admin", "errada"))).Erro);
        Assert.Null(app.Trial.PrimeiroLogin);

        // The lookup trims and lower-cases, as logins are stored.
        var login = await auth.LoginAsync(new LoginRequest(" ADMIN ", SenhaInicial.Valor));
        Assert.True(login.Sucesso, login.Erro);
        Assert.Equal(("Administrador", PapelUsuario.Admin, true), (login.Valor!.Nome, login.Valor.Papel, login.Valor.DeveAlterarSenha));
        Assert.NotNull(app.Trial.PrimeiroLogin);
        var status = app.Obter<LicenseAppService>().ObterStatus();
        Assert.Equal((LicenseSituacao.Trial, 15, true), (status.Situacao, status.DiasRestantes, status.PodeAtivar));

        auth.Logout();
        Assert.False(app.Obter<ICurrentUser>().EstaAutenticado);
    }

    [Fact]
    public async Task Troca_da_senha_inicial_recusa_curta_sem_confirmacao_a_inicial_e_a_atual()
    {
        using var app = await AppTeste.CriarAsync();
        var auth = app.Obter<AuthAppService>();
        Assert.Equal("Não autenticado.", (await auth.AlterarSenhaInicialAsync(new("Outra@1", "Outra@1"))).Erro);
        await Cadastros.EntrarAsync(app, "admin", SenhaInicial.Valor);

        Assert.Equal("A nova senha deve ter ao menos 6 caracteres.", (await auth.AlterarSenhaInicialAsync(new("abc", "abc"))).Erro);
        Assert.Equal("A confirmação não confere.", (await auth.AlterarSenhaInicialAsync(new("Outra@1", "Outra@2"))).Erro);
        Assert.Equal("Não use a senha inicial. Escolha outra.", (await auth.AlterarSenhaInicialAsync(new(SenhaInicial.Valor, SenhaInicial.Valor))).Erro);
        Assert.True((await auth.AlterarSenhaInicialAsync(new("Outra@1", "Outra@1"))).Sucesso);
        Assert.Equal("A nova senha deve ser diferente da atual.", (await auth.AlterarSenhaInicialAsync(new("Outra@1", "Outra@1"))).Erro);

        auth.Logout();
        Assert.False((await auth.LoginAsync(new LoginRequest("admin", SenhaInicial.Valor))).Sucesso);
        var novo = await auth.LoginAsync(new LoginRequest("admin", "Outra@1"));
        Assert.False(novo.Valor!.DeveAlterarSenha);
    }

    [Theory]
    [InlineData(null, LicenseSituacao.Trial, null)]
    [InlineData(-1.0, LicenseSituacao.Trial, 15)]
    [InlineData(-15 * 24.0, LicenseSituacao.TrialExpirado, 0)]
    [InlineData(2.0, LicenseSituacao.TrialExpirado, 0)]
    public async Task Situacao_da_avaliacao_pelo_primeiro_login(double? horas, LicenseSituacao esperada, int? dias)
    {
        using var app = await AppTeste.CriarAsync();
        app.Trial.PrimeiroLogin = horas is null ? null : DateTimeOffset.UtcNow.AddHours(horas.Value);
        var licenca = app.Obter<LicenseAppService>();

        var status = licenca.ObterStatus();

        Assert.Equal((esperada, dias), (status.Situacao, status.DiasRestantes));
        Assert.Equal(status.EstaValida, licenca.GarantirCotaPrestadores(1).Sucesso);
        if (horas > 0)
            Assert.Contains("relógio", status.Mensagem);
    }

    [Fact]
    public async Task Cotas_do_Starter_em_avaliacao_recusam_segundo_operador_e_terceiro_prestador()
    {
        using var app = await AppTeste.CriarAsync();
        await app.EntrarComoAdminAsync();

        var operador = await app.Obter<AuthAppService>().CriarUsuarioAsync(new CriarUsuarioRequest("Ana", "ana", "Senha@1", PapelUsuario.Operador));
        Assert.StartsWith("O plano Starter permite 1 operador(es).", operador.Erro);

        await Cadastros.CriarPrestadorAsync(app);
        await Cadastros.CriarPrestadorAsync(app, Cadastros.CnpjPrestador2, "Gama Ltda");
        var terceiro = await app.Obter<PrestadorAppService>().CriarAsync(Cadastros.Prestador("45678901000175", "Delta Ltda"));
        Assert.StartsWith("O plano Starter permite 2 prestador(es).", terceiro.Erro);
    }

    [Fact]
    public async Task Chave_gravada_invalida_ou_assinada_por_outra_chave_nao_vale_e_bloqueia_cadastros()
    {
        using var app = await AppTeste.CriarAsync();
        await app.EntrarComoAdminAsync();
        var licenca = app.Obter<LicenseAppService>();

        app.Licenca.Chave = "isto-nao-e-uma-chave";
        var ilegivel = licenca.ObterStatus();
        Assert.Equal((LicenseSituacao.Invalida, "Chave de licença em formato inválido."), (ilegivel.Situacao, ilegivel.Mensagem));
        Assert.Equal("É necessária uma licença válida para cadastrar prestadores.", licenca.GarantirCotaPrestadores(1).Erro);

        app.Licenca.Chave = ChaveDeOutroEmissor();
        var outroEmissor = licenca.ObterStatus();
        Assert.Equal((LicenseSituacao.Invalida, "Assinatura da chave de licença inválida."), (outroEmissor.Situacao, outroEmissor.Mensagem));
        Assert.False((await app.Obter<PrestadorAppService>().CriarAsync(Cadastros.Prestador())).Sucesso);
    }

    [Fact]
    public async Task Ativacao_recusa_quem_nao_e_admin_e_chave_ruim_sem_gravar_nada()
    {
        using var app = await AppTeste.CriarAsync();
        await app.EntrarComoAdminAsync();
        var licenca = app.Obter<LicenseAppService>();

        Assert.Equal("Informe a chave de licença.", licenca.Ativar(new AtivarLicenseRequest("  ")).Erro);
        Assert.Equal("Assinatura da chave de licença inválida.", licenca.Ativar(new AtivarLicenseRequest(ChaveDeOutroEmissor())).Erro);
        Assert.Null(app.Licenca.Chave);

        await Cadastros.GravarUsuarioAsync(app, "ana", "Senha@1");
        await Cadastros.EntrarAsync(app, "ana", "Senha@1");
        Assert.False(licenca.ObterStatus().PodeAtivar);
        Assert.Equal("Somente o administrador pode ativar a licença.", licenca.Ativar(new AtivarLicenseRequest(ChaveDeOutroEmissor())).Erro);
    }

    /// <summary>A well-formed Business key whose signature part is random bytes of a 2048-bit signature's length.</summary>
    private static string ChaveDeOutroEmissor()
    {
        var hoje = DateOnly.FromDateTime(DateTime.Today);
        var payload = new LicensePayload(1, "Cliente", Cadastros.CnpjTomador, hoje, hoje.AddYears(1), "x1", LicensePlano.Business, 5, 0);
        var dados = JsonSerializer.SerializeToUtf8Bytes(payload);
        return $"{Base64Url(dados)}.{Base64Url(RandomNumberGenerator.GetBytes(256))}";
    }

    private static string Base64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
