using System.IO.Compression;
using System.Text;
using Veldatec.Nfse.Application.Abstractions.Nfse;
using Veldatec.Nfse.Domain.Enums;
using Veldatec.Nfse.Tests.Apoio;

namespace Veldatec.Nfse.Tests.Nfse;

public class DanfseTests
{
    /// <summary>A note as the mock gateway stores it.</summary>
    private const string XmlMock = """
        <?xml version="1.0" encoding="UTF-8"?>
        <NFSe versao="1.00" ambiente="mock">
          <infNFSe Id="NFS42024041122233300018125050000000070A1B2C3D400000000">
            <chaveAcesso>42024041122233300018125050000000070A1B2C3D400000000</chaveAcesso>
            <nDPS>7</nDPS><serieDPS>1</serieDPS><dCompet>2025-05-01</dCompet>
            <prest><CNPJ>11222333000181</CNPJ></prest>
            <toma><doc>98765432000198</doc><xNome>Beta Comércio</xNome></toma>
            <serv><xDescServ>Desenvolvimento de sistema</xDescServ><vServ>1000,00</vServ><vISS>20,00</vISS></serv>
          </infNFSe>
        </NFSe>
        """;

    [Fact]
    public async Task Gera_PDF_do_XML_guardado_mesmo_comprimido_e_marca_cancelada()
    {
        using var app = await AppTeste.CriarAsync();
        var danfse = app.Obter<IDanfseGenerator>();

        var pdf = Encoding.Latin1.GetString(danfse.Gerar(XmlMock, AmbienteNfse.Producao, cancelada: true).PdfBytes!);
        Assert.StartsWith("%PDF", pdf);
        Assert.Contains("NFS-e CANCELADA", pdf);
        Assert.Contains("CNPJ/CPF: 98.765.432/0001-98", pdf);
        Assert.Contains("Valor do serviço: R$ 1.000,00", pdf);
        Assert.DoesNotContain("SEM VALOR FISCAL", pdf);

        // Stored XML may also come as gzip + Base64, as the Sefin returns it.
        using var gz = new MemoryStream();
        using (var z = new GZipStream(gz, CompressionMode.Compress)) z.Write(Encoding.UTF8.GetBytes(XmlMock));
        Assert.True(danfse.Gerar(Convert.ToBase64String(gz.ToArray()), AmbienteNfse.Homologacao).Sucesso);
    }

    [Theory]
    [InlineData("  ", "XML da NFSe não informado.")]
    [InlineData("<DPS/>", "Gerador local retornou PDF vazio. O XML não é uma NFS-e (raiz <DPS>).")]
    [InlineData("<NFSe>", "Falha ao gerar DANFSe localmente: ")]
    public async Task Recusa_XML_vazio_que_nao_e_NFSe_ou_malformado(string xml, string erro)
    {
        using var app = await AppTeste.CriarAsync();
        var r = app.Obter<IDanfseGenerator>().Gerar(xml, AmbienteNfse.Producao);
        Assert.False(r.Sucesso);
        Assert.StartsWith(erro, r.Erro);
    }
}
