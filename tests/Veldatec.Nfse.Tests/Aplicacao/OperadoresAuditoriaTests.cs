using Microsoft.Extensions.DependencyInjection;
using Veldatec.Nfse.Application.Abstractions.Repositories;
using Veldatec.Nfse.Application.Common;
using Veldatec.Nfse.Application.DTOs;
using Veldatec.Nfse.Application.Security;
using Veldatec.Nfse.Application.Services;
using Veldatec.Nfse.Domain.Enums;
using Veldatec.Nfse.Tests.Apoio;

namespace Veldatec.Nfse.Tests.Aplicacao;

public class OperadoresAuditoriaTests
{
    [Fact]
    public async Task Operadores_listados_sem_o_suporte_e_criacao_barrada_pela_cota_da_avaliacao()
    {
        using var app = await AppTeste.CriarAsync();
        await app.EntrarComoAdminAsync();
        var auth = app.Obter<AuthAppService>();
        await Cadastros.GravarUsuarioAsync(app, SuperUsuario.Login, "Suporte@1", PapelUsuario.Admin);
        await Cadastros.GravarUsuarioAsync(app, "bia", "Senha@1");

        var pagina = (await auth.ListarUsuariosPaginadoAsync(new PaginacaoRequest())).Valor!;
        Assert.Equal(["admin", "bia"], pagina.Itens.Select(u => u.Login).Order());
        Assert.Equal(2, pagina.Total);
        Assert.Equal(2, (await auth.ListarUsuariosAsync()).Valor!.Count);

        Assert.Equal("Login já cadastrado.", (await auth.CriarUsuarioAsync(new("Bia", " BIA ", "Senha@1", PapelUsuario.Operador))).Erro);
        Assert.Equal("Login reservado.", (await auth.CriarUsuarioAsync(new("X", "Veldatec", "Senha@1", PapelUsuario.Operador))).Erro);
        Assert.StartsWith("O plano Starter permite 1 operador(es).", (await auth.CriarUsuarioAsync(new("Caio", "caio", "Senha@1", PapelUsuario.Operador))).Erro);
    }

    [Fact]
    public async Task Operador_editado_com_vinculos_trocados_senha_redefinida_e_regras_de_ativacao()
    {
        using var app = await AppTeste.CriarAsync();
        var admin = await app.EntrarComoAdminAsync();
        var auth = app.Obter<AuthAppService>();
        var alfa = await Cadastros.CriarPrestadorAsync(app);
        var gama = await Cadastros.CriarPrestadorAsync(app, Cadastros.CnpjPrestador2, "Gama Ltda");
        var bia = await Cadastros.GravarUsuarioAsync(app, "bia", "Senha@1", PapelUsuario.Operador, alfa.Id);

        Assert.Equal("Não é possível desativar o próprio usuário.",
            (await auth.AtualizarUsuarioAsync(new(admin.Id, "Administrador", "admin", PapelUsuario.Admin, false, null))).Erro);

        Assert.True((await auth.AtualizarUsuarioAsync(new(bia, "Beatriz", "bia", PapelUsuario.Operador, true, "Reset@1", [gama.Id]))).Sucesso);
        using (var escopo = app.NovoEscopo())
            Assert.Equal([gama.Id], await escopo.ServiceProvider.GetRequiredService<IUsuarioPrestadorRepository>().ListarPrestadorIdsAsync(bia));
        var login = await auth.LoginAsync(new LoginRequest("bia", "Reset@1"));
        Assert.Equal(("Beatriz", true), (login.Valor!.Nome, login.Valor.DeveAlterarSenha));

        await Cadastros.EntrarAsync(app, "admin", "Nova@Senha1");
        Assert.True((await auth.AtualizarUsuarioAsync(new(bia, "Beatriz", "bia", PapelUsuario.Operador, false, null))).Sucesso);
        Assert.StartsWith("O plano Starter permite 1 operador(es).",
            (await auth.AtualizarUsuarioAsync(new(bia, "Beatriz", "bia", PapelUsuario.Operador, true, null))).Erro);
    }

    [Fact]
    public async Task Auditoria_registra_campos_alterados_com_autor_e_so_o_admin_consulta()
    {
        using var app = await AppTeste.CriarAsync();
        await app.EntrarComoAdminAsync();
        var cliente = await Cadastros.CriarClienteAsync(app);
        await app.Obter<ClienteAppService>().SalvarAsync(Cadastros.Cliente(nome: "Beta Editada", id: cliente.Id, municipio: "Valinhos"));
        var auditoria = app.Obter<AuditoriaAppService>();
        var hoje = DateTime.Today;

        var eventos = (await auditoria.ListarPaginadoAsync(new FiltroAuditoriaRequest("Cliente", De: hoje, Ate: hoje), new PaginacaoRequest())).Valor!.Itens;
        Assert.Equal([AuditoriaAcao.Alterado, AuditoriaAcao.Criado], eventos.Select(e => e.Acao));
        var alterado = eventos[0];
        Assert.Equal((cliente.Id, "admin", "Administrador", "Tomador"), (alterado.EntidadeId, alterado.UsuarioLogin, alterado.UsuarioNome, alterado.EntidadeRotulo));
        Assert.Contains(new AuditoriaAlteracaoDto("Nome", "Beta Comércio", "Beta Editada"), alterado.Alteracoes);
        Assert.Contains(new AuditoriaAlteracaoDto("Endereco.Municipio", "Campinas", "Valinhos"), alterado.Alteracoes);
        Assert.DoesNotContain(alterado.Alteracoes, a => a.Campo == "Endereco.Logradouro");
        Assert.Empty((await auditoria.ListarAsync(new FiltroAuditoriaRequest("Cliente", De: hoje.AddDays(-9), Ate: hoje.AddDays(-1)))).Valor!);
        Assert.Equal(["Cliente", "Usuario"], (await auditoria.ListarEntidadesAsync()).Valor!);

        await Cadastros.GravarUsuarioAsync(app, "bia", "Senha@1");
        await Cadastros.EntrarAsync(app, "bia", "Senha@1");
        Assert.Equal("Somente o administrador pode consultar a auditoria.", (await auditoria.ListarPaginadoAsync(new(), new PaginacaoRequest())).Erro);
        Assert.Equal("Sem permissão.", (await auditoria.ListarEntidadesAsync()).Erro);
    }
}
