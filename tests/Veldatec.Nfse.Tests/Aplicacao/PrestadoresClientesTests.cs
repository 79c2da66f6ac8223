using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Veldatec.Nfse.Application.Common;
using Veldatec.Nfse.Application.DTOs;
using Veldatec.Nfse.Application.Services;
using Veldatec.Nfse.Infrastructure.Cadastro;
using Veldatec.Nfse.Tests.Apoio;

namespace Veldatec.Nfse.Tests.Aplicacao;

public class PrestadoresClientesTests
{
    [Fact]
    public async Task Prestador_criado_editado_desativado_e_reativado_e_numero_DPS_travado_apos_notas()
    {
        using var app = await AppTeste.CriarAsync();
        await app.EntrarComoAdminAsync();
        var prestadores = app.Obter<PrestadorAppService>();
        var criado = await Cadastros.CriarPrestadorAsync(app);

        var editado = await prestadores.AtualizarAsync(Cadastros.Prestador(razao: "Alfa Editada") with { Id = criado.Id, ProximoNumeroDps = 7 });
        Assert.Equal(("Alfa Editada", 7L), (editado.Valor!.RazaoSocial, editado.Valor.ProximoNumeroDps));
        Assert.False((await prestadores.AtualizarAsync(Cadastros.Prestador() with { Id = criado.Id, Ativo = false, ProximoNumeroDps = 7 })).Valor!.Ativo);
        Assert.Empty((await prestadores.ListarPaginadoAsync(new PaginacaoRequest(), apenasAtivos: true)).Valor!.Itens);
        Assert.True((await prestadores.AtualizarAsync(Cadastros.Prestador() with { Id = criado.Id, ProximoNumeroDps = 7 })).Valor!.Ativo);

        var cliente = await Cadastros.CriarClienteAsync(app);
        Assert.True((await app.Obter<NotaFiscalAppService>().EmitirAsync(Cadastros.Nota(cliente.Id, criado.Id))).Sucesso);
        var travado = await prestadores.AtualizarAsync(Cadastros.Prestador() with { Id = criado.Id, ProximoNumeroDps = 1 });
        Assert.StartsWith("Não é possível alterar o próximo nº DPS", travado.Erro);

        var pagina = (await prestadores.ListarPaginadoAsync(new PaginacaoRequest())).Valor!;
        Assert.Equal((1, 8L, true), (pagina.Total, pagina.Itens[0].ProximoNumeroDps, pagina.Itens[0].PossuiNotasEmitidas));
    }

    [Fact]
    public async Task Certificado_A1_importado_recusado_com_senha_errada_e_removido()
    {
        using var app = await AppTeste.CriarAsync();
        await app.EntrarComoAdminAsync();
        var prestadores = app.Obter<PrestadorAppService>();
        var prestador = await Cadastros.CriarPrestadorAsync(app);
        var pfx = GerarPfx("segredo");

        var errada = await prestadores.UploadCertificadoAsync(new UploadCertificadoRequest(new MemoryStream(pfx), "alfa.pfx", "outra", prestador.Id));
        Assert.StartsWith("Falha ao importar certificado:", errada.Erro);

        var importado = (await prestadores.UploadCertificadoAsync(new UploadCertificadoRequest(new MemoryStream(pfx), "alfa.pfx", "segredo", prestador.Id))).Valor!;
        Assert.True(importado.PossuiCertificado);
        Assert.Equal(("alfa.pfx", "CN=ALFA SISTEMAS:11222333000181"), (importado.CertificadoNomeArquivo, importado.CertificadoSubject));

        Assert.True((await prestadores.RemoverCertificadoAsync(prestador.Id)).Sucesso);
        Assert.False(File.Exists(importado.CaminhoCertificado));
        var removido = (await prestadores.ObterPorIdAsync(prestador.Id)).Valor!;
        Assert.False(removido.PossuiCertificado);
        Assert.Null(removido.CertificadoSubject);
    }

    [Fact]
    public async Task Tomador_criado_editado_buscado_excluido_e_reativado_pelo_mesmo_documento()
    {
        using var app = await AppTeste.CriarAsync();
        await app.EntrarComoAdminAsync();
        var clientes = app.Obter<ClienteAppService>();
        var beta = await Cadastros.CriarClienteAsync(app);
        await Cadastros.CriarClienteAsync(app, Cadastros.CpfTomador, "Carla Souza");

        Assert.Equal("Já existe tomador com este CPF/CNPJ.", (await clientes.SalvarAsync(Cadastros.Cliente())).Erro);
        var editado = await clientes.SalvarAsync(Cadastros.Cliente(nome: "Beta Editada", id: beta.Id));
        Assert.Equal("Beta Editada", editado.Valor!.Cliente.Nome);
        Assert.Equal("CPF/CNPJ não pode ser alterado.", (await clientes.SalvarAsync(Cadastros.Cliente(Cadastros.CpfTomador, id: beta.Id))).Erro);

        Assert.Equal("Carla Souza", (await clientes.ListarPaginadoAsync(new PaginacaoRequest(), "carla")).Valor!.Itens.Single().Nome);
        Assert.Equal(beta.Id, (await clientes.ListarPaginadoAsync(new PaginacaoRequest(), "98.765")).Valor!.Itens.Single().Id);

        Assert.True((await clientes.ExcluirAsync(beta.Id)).Sucesso);
        Assert.Equal("Tomador já está excluído.", (await clientes.ExcluirAsync(beta.Id)).Erro);
        Assert.Equal(1, (await clientes.ListarPaginadoAsync(new PaginacaoRequest())).Valor!.Total);

        var reativado = (await clientes.SalvarAsync(Cadastros.Cliente("98.765.432/0001-98", "Beta Nova"))).Valor!;
        Assert.Equal((true, beta.Id, "Beta Nova", true), (reativado.Reativado, reativado.Cliente.Id, reativado.Cliente.Nome, reativado.Cliente.Ativo));
    }

    [Fact]
    public async Task Consulta_de_CNPJ_mapeia_o_cadastro_trata_404_e_recusa_CPF_sem_chamar()
    {
        var handler = new RespostaFixa(HttpStatusCode.OK, """
            {"razao_social":" BETA COMERCIO LTDA ","descricao_tipo_de_logradouro":"RUA","logradouro":"DAS FLORES","numero":"",
             "bairro":"CENTRO","municipio":"CAMPINAS","uf":"SP","cep":"13010-000","codigo_municipio_ibge":3509502,
             "ddd_telefone_1":"1933334444","descricao_situacao_cadastral":"BAIXADA"}
            """);
        var consulta = new BrasilApiCadastroConsulta(new HttpClient(handler) { BaseAddress = new Uri("https://brasilapi.com.br/") });

        var dto = (await consulta.ConsultarAsync(Cadastros.CnpjTomador)).Valor!;
        Assert.Equal("/api/cnpj/v1/98765432000198", handler.Ultima!.AbsolutePath);
        Assert.Equal(("BETA COMERCIO LTDA", "RUA DAS FLORES", "S/N", "CAMPINAS", "3509502", "13010000", "1933334444"),
            (dto.Nome, dto.Logradouro, dto.Numero, dto.Municipio, dto.CodigoMunicipioIbge, dto.Cep, dto.Telefone));
        Assert.Equal("Situação cadastral: BAIXADA.", dto.Aviso);

        handler.Status = HttpStatusCode.NotFound;
        Assert.Equal("CNPJ não encontrado na base da Receita.", (await consulta.ConsultarAsync(Cadastros.CnpjTomador)).Erro);

        // An answer slower than the client's timeout is a failed lookup, not an exception.
        handler.Atraso = TimeSpan.FromSeconds(10);
        var lenta = new BrasilApiCadastroConsulta(new HttpClient(handler) { BaseAddress = new Uri("https://brasilapi.com.br/"), Timeout = TimeSpan.FromMilliseconds(50) });
        Assert.Equal("Falha de rede ao consultar o CNPJ.", (await lenta.ConsultarAsync(Cadastros.CnpjTomador)).Erro);

        var chamadas = handler.Chamadas;
        Assert.StartsWith("A consulta automática vale só para CNPJ.", (await consulta.ConsultarAsync(Cadastros.CpfTomador)).Erro);
        Assert.Equal(chamadas, handler.Chamadas);
    }

    private static byte[] GerarPfx(string senha)
    {
        using var rsa = RSA.Create(2048);
        var pedido = new CertificateRequest("CN=ALFA SISTEMAS:11222333000181", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var cert = pedido.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return cert.Export(X509ContentType.Pfx, senha);
    }

    private sealed class RespostaFixa(HttpStatusCode status, string json) : HttpMessageHandler
    {
        public HttpStatusCode Status { get; set; } = status;
        public int Chamadas { get; private set; }
        public Uri? Ultima { get; private set; }
        public TimeSpan Atraso { get; set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Chamadas++;
            Ultima = request.RequestUri;
            await Task.Delay(Atraso, cancellationToken);
            return new HttpResponseMessage(Status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        }
    }
}
