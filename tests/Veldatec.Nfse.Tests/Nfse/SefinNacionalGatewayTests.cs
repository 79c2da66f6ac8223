using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Veldatec.Nfse.Application.Abstractions.Nfse;
using Veldatec.Nfse.Application.DTOs;
using Veldatec.Nfse.Application.Services;
using Veldatec.Nfse.Domain.Enums;
using Veldatec.Nfse.Infrastructure.Nfse;
using Veldatec.Nfse.Tests.Aplicacao;
using Veldatec.Nfse.Tests.Apoio;

namespace Veldatec.Nfse.Tests.Nfse;

/// <summary>
/// The Sefin Nacional gateway against the in-process stand-in of the service, whose store outlives
/// the test run: each issuer starts at a random DPS number so reruns never repeat a key.
/// </summary>
public class SefinNacionalGatewayTests
{
    [Fact]
    public async Task Emite_pela_Sefin_Nacional_com_DANFSe_local_gerado_do_XML()
    {
        var (app, _, nota) = await EmitirPelaSefinAsync();
        using var _app = app;

        Assert.Equal((StatusNota.Autorizada, 50, "Autorizada pela Sefin Nacional."), (nota.Status, nota.ChaveAcesso!.Length, nota.MensagemRetorno));
        var pdf = Encoding.Latin1.GetString(await File.ReadAllBytesAsync(nota.CaminhoPdf!));
        Assert.StartsWith("%PDF", pdf);
        Assert.Contains($"Chave de acesso: {nota.ChaveAcesso}", pdf);
        Assert.Contains("Município: São Paulo/SP", pdf);
        Assert.Contains("SEM VALOR FISCAL", pdf);
    }

    [Fact]
    public async Task Consulta_XML_pela_chave_cancela_uma_vez_e_recusa_DPS_incompleta()
    {
        var (app, prestador, nota) = await EmitirPelaSefinAsync();
        using var _app = app;
        var sefin = app.Obter<SefinNacionalNfseGateway>();

        var xml = await sefin.ConsultarXmlNfseAsync(nota.ChaveAcesso!, prestadorId: prestador.Id);
        Assert.Contains($"Id=\"NFS{nota.ChaveAcesso}\"", xml.Xml);
        Assert.Contains("<Signature", xml.Xml);
        Assert.StartsWith("E404:", (await sefin.ConsultarXmlNfseAsync(new string('1', 50), prestadorId: prestador.Id)).Erro);
        var aliquota = await sefin.ConsultarAliquotaAsync("3550308", "01.01", nota.Competencia, prestadorId: prestador.Id);
        Assert.Equal((false, "sefin-parametros"), (aliquota.Sucesso, aliquota.Fonte));
        Assert.Contains("serviço 010101 ", aliquota.Mensagem);

        var pedido = new NfseCancelamentoRequest(nota.ChaveAcesso!, prestador.Cnpj, MotivoCancelamentoNfse.ServicoNaoPrestado,
            "Serviço não foi prestado", AmbienteNfse.Homologacao, false, prestador.Id);
        Assert.Equal("CNPJ/CPF do prestador inválido para o evento de cancelamento.", (await sefin.CancelarAsync(pedido with { AutorDocumento = "" })).MensagemErro);
        var cancelada = await sefin.CancelarAsync(pedido);
        Assert.True(cancelada.Sucesso, cancelada.MensagemErro);
        Assert.Contains(nota.ChaveAcesso!, cancelada.IdentificadorEvento);
        Assert.Matches("^E020: NFS-e \\d{50} já cancelada", (await sefin.CancelarAsync(pedido)).MensagemErro);

        // No municipality and a blank description: the service answers with one message per field.
        var incompleta = await sefin.EmitirAsync(new NfseEmissaoRequest("1", Random.Shared.NextInt64(1, 999_999_999), nota.Competencia,
            DateTimeOffset.Now, AmbienteNfse.Homologacao, false, prestador.Cnpj, null, prestador.RazaoSocial, null, null, false, null,
            null, null, null, null, null, Cadastros.CnpjTomador, "Beta", null, null, null, null, null, null, null, null,
            "010101", null, " ", 100m, 2m, 2m, PrestadorId: prestador.Id));
        Assert.False(incompleta.Sucesso);
        Assert.Equal("E005: Município emissor (cLocEmi) ausente ou inválido. | E008: Descrição do serviço (xDescServ) não informada.", incompleta.MensagemErro);
        Assert.Contains("<Signature", incompleta.XmlDpsEnviado);
    }

    /// <summary>
    /// Admin signs in, creates an issuer on the real gateway, imports a self-signed A1 (saved as a
    /// PFX in the test folder), creates a customer and issues one note.
    /// </summary>
    private static async Task<(AppTeste App, PrestadorConfigDto Prestador, NotaFiscalDto Nota)> EmitirPelaSefinAsync()
    {
        var app = await AppTeste.CriarAsync();
        await app.EntrarComoAdminAsync();
        var prestadores = app.Obter<PrestadorAppService>();
        var prestador = (await prestadores.CriarAsync(Cadastros.Prestador() with
        {
            UsarGatewayMock = false,
            ProximoNumeroDps = Random.Shared.NextInt64(1, 1_000_000_000_000)
        })).Valor!;

        var pfx = Path.Combine(app.Pasta, "a1-teste.pfx");
        using (var rsa = RSA.Create(2048))
        using (var cert = new CertificateRequest($"CN=ALFA SISTEMAS:{prestador.Cnpj}", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                   .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1)))
            await File.WriteAllBytesAsync(pfx, cert.Export(X509ContentType.Pfx, "senha-a1"));
        await using (var arquivo = File.OpenRead(pfx))
        {
            var importado = await prestadores.UploadCertificadoAsync(new UploadCertificadoRequest(arquivo, "a1-teste.pfx", "senha-a1", prestador.Id));
            Assert.True(importado.Sucesso, importado.Erro);
        }

        var cliente = await Cadastros.CriarClienteAsync(app);
        var nota = await app.Obter<NotaFiscalAppService>().EmitirAsync(Cadastros.Nota(cliente.Id, prestador.Id));
        Assert.True(nota.Sucesso, nota.Erro);
        return (app, prestador, nota.Valor!);
    }
}
