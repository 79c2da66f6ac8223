using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Veldatec.Nfse.Application.Common;
using Veldatec.Nfse.Application.DTOs;
using Veldatec.Nfse.Application.Services;
using Veldatec.Nfse.Domain.Enums;
using Veldatec.Nfse.Infrastructure.Persistence;
using Veldatec.Nfse.Tests.Apoio;

namespace Veldatec.Nfse.Tests.Aplicacao;

/// <summary>Skipped, with its reason, when no PostgreSQL connection string is given.</summary>
public sealed class PostgresFactAttribute : FactAttribute
{
    public const string Variavel = "VELDATEC_TESTES_POSTGRES";

    public PostgresFactAttribute()
    {
        if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(Variavel)))
            Skip = $"Defina {Variavel} com a connection string de um PostgreSQL para rodar este teste.";
    }
}

public class PostgresTests
{
    [PostgresFact]
    public async Task No_PostgreSQL_a_nota_e_emitida_e_listada_pelo_periodo()
    {
        // A database of its own per run, created by the database start and dropped at the end.
        var conexao = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable(PostgresFactAttribute.Variavel))
        {
            Database = $"veldatec_testes_{Guid.NewGuid():N}",
        };
        using var app = await AppTeste.CriarAsync(new Dictionary<string, string?>
        {
            ["Database:Provider"] = "PostgreSQL",
            ["ConnectionStrings:Default"] = conexao.ConnectionString,
        });
        try
        {
            await app.EntrarComoAdminAsync();
            var prestador = await Cadastros.CriarPrestadorAsync(app);
            var cliente = await Cadastros.CriarClienteAsync(app);
            var notas = app.Obter<NotaFiscalAppService>();
            var nota = (await notas.EmitirAsync(Cadastros.Nota(cliente.Id, prestador.Id))).Valor!;
            var hoje = DateOnly.FromDateTime(DateTime.Today);

            var pagina = (await notas.ListarPaginadoAsync(new FiltroNotasRequest(null, StatusNota.Autorizada, hoje, hoje), new PaginacaoRequest())).Valor!;
            Assert.Equal(nota.Id, pagina.Itens.Single().Id);
            Assert.Empty((await notas.ListarAsync(new FiltroNotasRequest(null, null, new DateOnly(2020, 1, 1), new DateOnly(2020, 1, 31)))).Valor!);
            var auditoria = await app.Obter<AuditoriaAppService>().ListarAsync(new FiltroAuditoriaRequest("NotaFiscalServico", De: DateTime.Today, Ate: DateTime.Today));
            Assert.Equal(nota.Id, auditoria.Valor!.Single().EntidadeId);
        }
        finally
        {
            using var escopo = app.NovoEscopo();
            await escopo.ServiceProvider.GetRequiredService<AppDbContext>().Database.EnsureDeletedAsync();
        }
    }
}
