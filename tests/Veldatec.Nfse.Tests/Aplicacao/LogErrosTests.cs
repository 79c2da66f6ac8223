using Veldatec.Nfse.Application.Abstractions;
using Veldatec.Nfse.Tests.Apoio;

namespace Veldatec.Nfse.Tests.Aplicacao;

public class LogErrosTests
{
    [Fact]
    public async Task Falhas_vao_para_o_arquivo_do_dia_na_pasta_de_logs_e_mensagem_vazia_nao_grava()
    {
        using var app = await AppTeste.CriarAsync();
        var logger = app.Obter<IAppErrorLogger>();
        var arquivo = Path.Combine(app.Obter<IAppDataPaths>().PastaLogs, $"erro-{DateTime.Now:yyyy-MM-dd}.log");

        logger.Log("   ");
        Assert.False(File.Exists(arquivo));

        logger.Log("Rejeitada pela Sefin.", "NotaFiscal.Emitir DPS 1/7");
        logger.Log(new InvalidOperationException("Certificado ausente."), "Sefin.Emitir");

        var texto = File.ReadAllText(arquivo);
        Assert.Contains("[NotaFiscal.Emitir DPS 1/7] Rejeitada pela Sefin.", texto);
        Assert.Contains("[Sefin.Emitir] Certificado ausente.", texto);
        Assert.Contains("System.InvalidOperationException", texto);
    }
}
