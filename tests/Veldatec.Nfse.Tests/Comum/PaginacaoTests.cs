using Veldatec.Nfse.Application.Common;

namespace Veldatec.Nfse.Tests.Comum;

public class PaginacaoTests
{
    [Fact]
    public void Pagina_do_meio_calcula_total_de_paginas_rotulo_e_navegacao()
    {
        var pagina = new PaginaResultado<int>(Enumerable.Range(13, 12).ToList(), 30, 2, 12);

        Assert.Equal(3, pagina.TotalPaginas);
        Assert.True(pagina.TemAnterior);
        Assert.True(pagina.TemProxima);
        Assert.Equal("13–24 de 30", pagina.Rotulo);
        Assert.Equal("26", pagina.Map(i => (i * 2).ToString()).Itens[0]);
    }

    [Fact]
    public void Primeira_e_ultima_pagina_e_lista_vazia()
    {
        var ultima = new PaginaResultado<int>([25, 26, 27, 28, 29, 30], 30, 3, 12);
        Assert.False(ultima.TemProxima);
        Assert.Equal("25–30 de 30", ultima.Rotulo);

        var vazia = PaginaResultado<int>.Vazia(new PaginacaoRequest());
        Assert.Equal(1, vazia.TotalPaginas);
        Assert.False(vazia.TemAnterior);
        Assert.False(vazia.TemProxima);
    }

    [Theory]
    [InlineData(0, 0, 1, Paginacao.TamanhoMinimo)]
    [InlineData(-3, 1000, 1, Paginacao.TamanhoMaximo)]
    [InlineData(4, 20, 4, 20)]
    public void Pedido_mantem_pagina_e_tamanho_nos_limites(int pagina, int tamanho, int paginaEsperada, int tamanhoEsperado)
    {
        var pedido = new PaginacaoRequest(pagina, tamanho);

        Assert.Equal(paginaEsperada, pedido.Pagina);
        Assert.Equal(tamanhoEsperado, pedido.Tamanho);
        Assert.Equal(Paginacao.TamanhoPadrao, new PaginacaoRequest(2).Tamanho);
    }
}
