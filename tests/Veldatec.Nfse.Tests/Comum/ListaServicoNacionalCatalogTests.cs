using Veldatec.Nfse.Application.Catalogos;

namespace Veldatec.Nfse.Tests.Comum;

public class ListaServicoNacionalCatalogTests
{
    private readonly ListaServicoNacionalCatalog _catalogo = new();

    [Fact]
    public void Arquivo_embutido_carrega_servicos_com_codigos_de_seis_digitos()
    {
        Assert.NotEmpty(_catalogo.Servicos);
        Assert.False(string.IsNullOrWhiteSpace(_catalogo.Fonte));
        Assert.All(_catalogo.Servicos, s => Assert.Matches("^[0-9]{6}$", s.Codigo));
        Assert.Contains(_catalogo.Servicos, s => s.Codigo == "010401" && s.Nbs.Count > 0);
    }

    [Fact]
    public void ListarNbs_aceita_subitem_e_codigo_completo()
    {
        var completo = _catalogo.ListarNbs("010701");

        Assert.Contains(completo, n => n.Codigo == "115013000");
        Assert.Equal(completo, _catalogo.ListarNbs("01.07"));
        Assert.Empty(_catalogo.ListarNbs("99.99"));
        Assert.Empty(_catalogo.ListarNbs(null));
    }

    [Theory]
    [InlineData("1.1502.10.00", "115021000")]
    [InlineData("  ", null)]
    [InlineData(null, null)]
    public void NormalizarNbs_guarda_so_digitos(string? entrada, string? esperado)
        => Assert.Equal(esperado, ListaServicoNacionalCatalog.NormalizarNbs(entrada));
}
