using Microsoft.Extensions.DependencyInjection;
using Veldatec.Nfse.Application.Common;
using Veldatec.Nfse.Application.DTOs;
using Veldatec.Nfse.Application.Services;
using Veldatec.Nfse.Tests.Apoio;

namespace Veldatec.Nfse.Tests.Aplicacao;

public class ServicosTests
{
    private static SalvarServicoRequest Servico(string codigo, string descricao, bool favorito = false, bool ativo = true, Guid? id = null) =>
        new(id, codigo, null!, descricao, "", 2.5m, favorito, ativo);

    [Fact]
    public async Task Catalogo_cria_recusa_codigo_repetido_filtra_favoritos_e_exclui_selecionados()
    {
        using var app = await AppTeste.CriarAsync();
        await app.EntrarComoAdminAsync();
        var servicos = app.Obter<ServicoAppService>();
        var suporte = (await servicos.SalvarAsync(Servico("010701", "Suporte técnico"))).Valor!;
        var sites = (await servicos.SalvarAsync(Servico("010801", "Páginas eletrônicas", favorito: true))).Valor!;
        var antigo = (await servicos.SalvarAsync(Servico("010901", "Conteúdo antigo", favorito: true))).Valor!;
        Assert.False((await servicos.SalvarAsync(Servico("010901", "Conteúdo antigo", true, ativo: false, antigo.Id))).Valor!.Ativo);
        Assert.Equal("Suporte técnico", suporte.DiscriminacaoPadrao);
        Assert.NotEmpty(suporte.NbsOpcoes);

        Assert.Equal("Já existe serviço com este código.", (await servicos.SalvarAsync(Servico(" 010701 ", "Outro"))).Erro);
        Assert.Equal("Já existe outro serviço com este código.", (await servicos.SalvarAsync(Servico("010701", "Sites", id: sites.Id))).Erro);

        async Task<string[]> Codigos(string? filtro, bool ativos, bool favoritos) =>
            (await servicos.ListarPaginadoAsync(new PaginacaoRequest(), filtro, ativos, favoritos)).Valor!.Itens.Select(s => s.Codigo).ToArray();
        Assert.Equal(["010701"], await Codigos("SUPORTE", false, false));
        Assert.Equal(["010801"], await Codigos("0108", false, false));
        Assert.Equal(["010801", "010901"], await Codigos(null, false, true));
        Assert.Equal(["010801"], await Codigos(null, true, true));

        Assert.True((await servicos.AlternarFavoritoAsync(suporte.Id)).Sucesso);
        Assert.Equal(["010701", "010801"], await Codigos(null, true, true));

        Assert.Equal(2, (await servicos.ExcluirAsync([suporte.Id, antigo.Id, Guid.NewGuid()])).Valor);
        Assert.Equal(["010801"], await Codigos(null, false, false));
        Assert.Equal("Selecione ao menos um serviço.", (await servicos.ExcluirAsync([])).Erro);
    }

    [Fact]
    public async Task Importacao_da_lista_nacional_inclui_os_novos_e_completa_o_exemplo_uma_vez()
    {
        using var app = await AppTeste.CriarAsync();
        await app.EntrarComoAdminAsync();
        var servicos = app.Obter<ServicoAppService>();
        await servicos.SalvarAsync(Servico("010101", "Análise (exemplo)"));

        var primeira = (await servicos.ImportarListaNacionalAsync()).Valor!;
        Assert.Equal((10, 1, 11), (primeira.Incluidos, primeira.Atualizados, primeira.TotalFonte));
        var segunda = (await servicos.ImportarListaNacionalAsync()).Valor!;
        Assert.Equal((0, 0), (segunda.Incluidos, segunda.Atualizados));

        var analise = (await servicos.ListarAsync("010101")).Valor!.Single();
        Assert.Equal(("Análise e desenvolvimento de sistemas.", "115021000", 2.5m), (analise.Descricao, analise.CodigoNbs, analise.AliquotaIssPadrao));
        Assert.Equal(3, servicos.ListarNbs("01.04").Count);
    }

    [Fact]
    public async Task Aliquota_de_ISS_consultada_no_gateway_mock_e_gravada_no_catalogo_quando_pedido()
    {
        using var app = await AppTeste.CriarAsync();
        await app.EntrarComoAdminAsync();
        var servicos = app.Obter<ServicoAppService>();
        Assert.Equal("Prestador não configurado.", (await servicos.ConsultarAliquotaAsync(null, "010101")).Erro);
        var prestador = await Cadastros.CriarPrestadorAsync(app);
        var servico = (await servicos.SalvarAsync(Servico("071001", "Limpeza"))).Valor!;

        var consulta = (await servicos.ConsultarAliquotaAsync(servico.Id, null, prestadorId: prestador.Id)).Valor!;
        Assert.Equal(("3550308", 2.00m, "mock-parametros-municipais"), (consulta.CodigoMunicipioIbge, consulta.Aliquota, consulta.Fonte));
        Assert.Equal(2.5m, (await servicos.ListarAsync("071001")).Valor!.Single().AliquotaIssPadrao);

        await servicos.ConsultarAliquotaAsync(servico.Id, null, atualizarCatalogo: true, prestadorId: prestador.Id);
        using var escopo = app.NovoEscopo();
        Assert.Equal(2.00m, (await escopo.ServiceProvider.GetRequiredService<ServicoAppService>().ListarAsync("071001")).Valor!.Single().AliquotaIssPadrao);
    }
}
