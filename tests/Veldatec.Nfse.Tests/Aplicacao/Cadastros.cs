using Microsoft.Extensions.DependencyInjection;
using Veldatec.Nfse.Application.Abstractions;
using Veldatec.Nfse.Application.Abstractions.Repositories;
using Veldatec.Nfse.Application.DTOs;
using Veldatec.Nfse.Application.Services;
using Veldatec.Nfse.Domain.Entities;
using Veldatec.Nfse.Domain.Enums;
using Veldatec.Nfse.Tests.Apoio;

namespace Veldatec.Nfse.Tests.Aplicacao;

/// <summary>Requests and records the application tests share.</summary>
internal static class Cadastros
{
    public const string CnpjPrestador = "11222333000181";
    public const string CnpjPrestador2 = "12345678000195";
    public const string CnpjTomador = "98765432000198";
    public const string CpfTomador = "12345678909";

    public static AtualizarPrestadorRequest Prestador(string cnpj = CnpjPrestador, string razao = "Alfa Sistemas Ltda") => new(
        cnpj, "12345", razao, "11999990000", "contato@alfa.example", "Rua A", "10", null, "Centro",
        "São Paulo", "SP", "3550308", "01001000", true, "Simples Nacional", "1", AmbienteNfse.Homologacao, UsarGatewayMock: true);

    public static SalvarClienteRequest Cliente(string documento = CnpjTomador, string nome = "Beta Comércio", Guid? id = null, string municipio = "Campinas") => new(
        id, documento, nome, null, null, "financeiro@beta.example", null, "Av. B", "200", null, "Bairro B",
        municipio, "SP", "3509502", "13010000");

    public static async Task<PrestadorConfigDto> CriarPrestadorAsync(AppTeste app, string cnpj = CnpjPrestador, string razao = "Alfa Sistemas Ltda")
    {
        var r = await app.Obter<PrestadorAppService>().CriarAsync(Prestador(cnpj, razao));
        Assert.True(r.Sucesso, r.Erro);
        return r.Valor!;
    }

    public static async Task<ClienteDto> CriarClienteAsync(AppTeste app, string documento = CnpjTomador, string nome = "Beta Comércio")
    {
        var r = await app.Obter<ClienteAppService>().SalvarAsync(Cliente(documento, nome));
        Assert.True(r.Sucesso, r.Erro);
        return r.Valor!.Cliente;
    }

    public static EmitirNotaRequest Nota(Guid clienteId, Guid prestadorId, decimal valor = 1000m) => new(
        clienteId, DateOnly.FromDateTime(DateTime.Today), "Desenvolvimento de sistema sob encomenda", "010101", valor, 2m,
        PrestadorId: prestadorId);

    /// <summary>
    /// Adds a user straight to the database, as one created while a licence allowed it; the Starter
    /// trial itself allows no operator besides the administrator.
    /// </summary>
    public static async Task<Guid> GravarUsuarioAsync(AppTeste app, string login, string senha,
        PapelUsuario papel = PapelUsuario.Operador, params Guid[] prestadorIds)
    {
        using var escopo = app.NovoEscopo();
        var sp = escopo.ServiceProvider;
        var usuario = new Usuario(login, login, sp.GetRequiredService<IPasswordHasher>().Hash(senha), papel, deveAlterarSenha: false);
        await sp.GetRequiredService<IUsuarioRepository>().AdicionarAsync(usuario);
        await sp.GetRequiredService<IUsuarioPrestadorRepository>().SubstituirAsync(usuario.Id, prestadorIds);
        await sp.GetRequiredService<IUnitOfWork>().SaveChangesAsync();
        return usuario.Id;
    }

    public static async Task EntrarAsync(AppTeste app, string login, string senha)
    {
        var r = await app.Obter<AuthAppService>().LoginAsync(new LoginRequest(login, senha));
        Assert.True(r.Sucesso, r.Erro);
    }
}
