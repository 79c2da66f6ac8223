using System.Text;
using System.Text.RegularExpressions;
using Veldatec.Nfse.Application.Common;
using Veldatec.Nfse.Application.DTOs;
using Veldatec.Nfse.Application.Services;
using Veldatec.Nfse.Domain.Enums;
using Veldatec.Nfse.Tests.Apoio;

namespace Veldatec.Nfse.Tests.Aplicacao;

public class NotasTests
{
    private sealed record Cenario(AppTeste App, NotaFiscalAppService Notas, PrestadorConfigDto Prestador, ClienteDto Cliente);

    private static async Task<Cenario> PrepararAsync()
    {
        var app = await AppTeste.CriarAsync();
        await app.EntrarComoAdminAsync();
        return new(app, app.Obter<NotaFiscalAppService>(), await Cadastros.CriarPrestadorAsync(app), await Cadastros.CriarClienteAsync(app));
    }

    [Fact]
    public async Task Emissao_pelo_gateway_mock_autoriza_avanca_o_DPS_salva_o_PDF_e_lembra_a_aliquota()
    {
        var (app, notas, prestador, cliente) = await PrepararAsync();
        using var _ = app;
        await app.Obter<ServicoAppService>().SalvarAsync(new SalvarServicoRequest(null, "010101", "1.1502.10.00", "Análise", "", 2m, false));

        var nota = (await notas.EmitirAsync(Cadastros.Nota(cliente.Id, prestador.Id) with { AliquotaIss = 3.5m })).Valor!;

        Assert.Equal((StatusNota.Autorizada, 1L, 35.00m, "Autorizada (gateway mock)."), (nota.Status, nota.NumeroDps, nota.ValorIss, nota.MensagemRetorno));
        Assert.Equal(50, nota.ChaveAcesso!.Length);
        Assert.Equal(2L, (await app.Obter<PrestadorAppService>().ObterPorIdAsync(prestador.Id)).Valor!.ProximoNumeroDps);
        Assert.Equal(3.5m, (await app.Obter<ServicoAppService>().ListarAsync("010101")).Valor!.Single().AliquotaIssPadrao);

        // Every text line of the mock DANFSe lands on the A4 page, one below the other.
        var pdf = Encoding.ASCII.GetString(await File.ReadAllBytesAsync(nota.CaminhoPdf!));
        Assert.StartsWith("%PDF", pdf);
        var (x, y, linhas) = (0.0, 0.0, new List<(double X, double Y)>());
        foreach (Match m in Regex.Matches(pdf, @"(-?\d+) (-?\d+) Td|\((?:[^()\\]|\\.)*\) Tj"))
        {
            if (m.Groups[1].Success) (x, y) = (x + double.Parse(m.Groups[1].Value), y + double.Parse(m.Groups[2].Value));
            else linhas.Add((x, y));
        }
        Assert.Equal(8, linhas.Count);
        Assert.All(linhas, l => Assert.True(l.X is > 0 and < 595 && l.Y is > 0 and < 842, $"linha fora da página em {l}"));
        Assert.Equal(8, linhas.Select(l => l.Y).Distinct().Count());
    }

    [Fact]
    public async Task Lista_de_notas_filtra_por_status_prestador_e_periodo_e_pagina()
    {
        var (app, notas, prestador, cliente) = await PrepararAsync();
        using var _ = app;
        for (var i = 1; i <= 3; i++)
            await notas.EmitirAsync(Cadastros.Nota(cliente.Id, prestador.Id, 100m * i));
        var hoje = DateOnly.FromDateTime(DateTime.Today);

        async Task<PaginaResultado<NotaFiscalDto>> Listar(StatusNota? status, DateOnly? de, DateOnly? ate, int tamanho = 12) =>
            (await notas.ListarPaginadoAsync(new FiltroNotasRequest(null, status, de, ate, prestador.Id), new PaginacaoRequest(1, tamanho))).Valor!;

        var pagina = await Listar(null, null, null, tamanho: 2);
        Assert.Equal((3, 2, 2), (pagina.Total, pagina.Itens.Count, pagina.TotalPaginas));
        Assert.Equal(3, (await Listar(StatusNota.Autorizada, hoje, hoje)).Total);
        Assert.Equal(0, (await Listar(StatusNota.Cancelada, null, null)).Total);
        Assert.Equal(0, (await Listar(null, new DateOnly(2020, 1, 1), new DateOnly(2020, 1, 31))).Total);
        Assert.Equal(3, (await notas.ListarAsync(new FiltroNotasRequest(null, null, hoje, null))).Valor!.Count);
    }

    [Fact]
    public async Task PDF_da_nota_volta_do_arquivo_salvo_ou_de_novo_do_gateway()
    {
        var (app, notas, prestador, cliente) = await PrepararAsync();
        using var _ = app;
        var nota = (await notas.EmitirAsync(Cadastros.Nota(cliente.Id, prestador.Id))).Valor!;

        Assert.Equal(nota.CaminhoPdf, (await notas.BaixarPdfAsync(nota.Id)).Valor);
        File.Delete(nota.CaminhoPdf!);
        var denovo = (await notas.BaixarPdfAsync(nota.Id)).Valor!;
        Assert.True(File.Exists(denovo));
        Assert.Equal("Nota não encontrada.", (await notas.BaixarPdfAsync(Guid.NewGuid())).Erro);
    }

    [Fact]
    public async Task Cancelamento_exige_justificativa_de_15_a_255_caracteres_e_so_uma_vez()
    {
        var (app, notas, prestador, cliente) = await PrepararAsync();
        using var _ = app;
        var nota = (await notas.EmitirAsync(Cadastros.Nota(cliente.Id, prestador.Id))).Valor!;

        Assert.Equal("Informe a justificativa com pelo menos 15 caracteres.",
            (await notas.CancelarAsync(new CancelarNotaRequest(nota.Id, MotivoCancelamentoNfse.ErroNaEmissao, "  curta  "))).Erro);
        Assert.Equal("Justificativa deve ter no máximo 255 caracteres.",
            (await notas.CancelarAsync(new CancelarNotaRequest(nota.Id, MotivoCancelamentoNfse.Outros, new string('x', 256)))).Erro);

        var cancelada = (await notas.CancelarAsync(new CancelarNotaRequest(nota.Id, MotivoCancelamentoNfse.ErroNaEmissao, "Valor digitado errado"))).Valor!;
        Assert.Equal((StatusNota.Cancelada, "Cancelada (gateway mock)."), (cancelada.Status, cancelada.MensagemRetorno));
        Assert.Equal("Esta nota já está cancelada.",
            (await notas.CancelarAsync(new CancelarNotaRequest(nota.Id, MotivoCancelamentoNfse.ErroNaEmissao, "Valor digitado errado"))).Erro);
    }

    [Fact]
    public async Task Substituicao_marca_a_original_guarda_o_vinculo_e_nao_substitui_duas_vezes()
    {
        var (app, notas, prestador, cliente) = await PrepararAsync();
        using var _ = app;
        var original = (await notas.EmitirAsync(Cadastros.Nota(cliente.Id, prestador.Id))).Valor!;
        var pedido = Cadastros.Nota(cliente.Id, prestador.Id, 900m) with { NotaOriginalId = original.Id, MotivoSubstituicao = MotivoSubstituicaoNfse.Outros };

        Assert.StartsWith("Para o motivo Outros", (await notas.EmitirAsync(pedido with { JustificativaSubstituicao = "curta" })).Erro);
        var substituta = (await notas.EmitirAsync(pedido with { JustificativaSubstituicao = "Valor do serviço corrigido" })).Valor!;

        Assert.Equal(("Autorizada em substituição (gateway mock).", original.ChaveAcesso), (substituta.MensagemRetorno, substituta.ChaveAcessoSubstituida));
        var lista = (await notas.ListarAsync(new FiltroNotasRequest(null, StatusNota.Substituida, null, null))).Valor!;
        Assert.Equal((original.Id, substituta.ChaveAcesso), (lista.Single().Id, lista.Single().ChaveAcessoSubstituta));
        Assert.Equal("Esta nota já foi substituída.", (await notas.EmitirAsync(pedido with { JustificativaSubstituicao = "Valor do serviço corrigido" })).Erro);
    }

    [Fact]
    public async Task Operador_sem_vinculo_com_o_prestador_nao_emite_nem_lista_suas_notas()
    {
        var (app, notas, alfa, cliente) = await PrepararAsync();
        using var _ = app;
        var gama = await Cadastros.CriarPrestadorAsync(app, Cadastros.CnpjPrestador2, "Gama Ltda");
        await notas.EmitirAsync(Cadastros.Nota(cliente.Id, alfa.Id));
        var notaGama = (await notas.EmitirAsync(Cadastros.Nota(cliente.Id, gama.Id))).Valor!;
        await Cadastros.GravarUsuarioAsync(app, "ana", "Senha@1", PapelUsuario.Operador, alfa.Id);
        await Cadastros.EntrarAsync(app, "ana", "Senha@1");

        Assert.Equal("Sem permissão para este prestador.", (await notas.EmitirAsync(Cadastros.Nota(cliente.Id, gama.Id))).Erro);
        Assert.Equal("Sem permissão para este prestador.",
            (await notas.ListarPaginadoAsync(new FiltroNotasRequest(null, null, null, null, gama.Id), new PaginacaoRequest())).Erro);
        Assert.Equal("Sem permissão para este prestador.", (await notas.BaixarPdfAsync(notaGama.Id)).Erro);
        Assert.Equal(alfa.Id, (await notas.ListarAsync(new FiltroNotasRequest(null, null, null, null))).Valor!.Single().PrestadorId);
        Assert.True((await notas.EmitirAsync(Cadastros.Nota(cliente.Id, Guid.Empty))).Sucesso);
    }
}
