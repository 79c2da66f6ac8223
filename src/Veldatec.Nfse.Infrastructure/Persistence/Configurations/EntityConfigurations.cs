/*
 * Maps the domain entities to EF Core tables: table names, keys, column lengths, required columns,
 * decimal precision, indexes and foreign keys. Enums are stored as integers. The Endereco value
 * object is an owned type whose columns live in the owner's table, shared by prestador_config and
 * clientes through ConfigurarEndereco. Foreign keys from notas_fiscais use Restrict, and unique
 * indexes enforce one row per login, service code, customer document and user–provider pair.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Veldatec.Nfse.Domain.Entities;
using Veldatec.Nfse.Domain.ValueObjects;

namespace Veldatec.Nfse.Infrastructure.Persistence.Configurations;

public class PrestadorConfigConfiguration : IEntityTypeConfiguration<PrestadorConfig>
{
    public void Configure(EntityTypeBuilder<PrestadorConfig> builder)
    {
        builder.ToTable("prestador_config");
        builder.HasKey(x => x.Id);
        // Length 14 holds a CNPJ as bare digits, so it must be stored without punctuation.
        builder.Property(x => x.Cnpj).HasMaxLength(14).IsRequired();
        builder.Property(x => x.InscricaoMunicipal).HasMaxLength(30).IsRequired();
        builder.Property(x => x.RazaoSocial).HasMaxLength(200).IsRequired();
        builder.Property(x => x.Telefone).HasMaxLength(30);
        builder.Property(x => x.Email).HasMaxLength(160);
        builder.Property(x => x.RegimeApuracaoSn).HasMaxLength(200).IsRequired();
        builder.Property(x => x.SerieDps).HasMaxLength(5).IsRequired();
        // Stored as the enum's integer value, so existing AmbienteNfse members must keep their
        // numbers.
        builder.Property(x => x.Ambiente).HasConversion<int>();
        builder.Property(x => x.CaminhoCertificado).HasMaxLength(500);
        builder.Property(x => x.CertificadoNomeArquivo).HasMaxLength(260);
        builder.Property(x => x.SenhaCertificadoProtegida).HasMaxLength(1000);
        builder.Property(x => x.CertificadoSubject).HasMaxLength(500);
        // Endereco's columns are added to prestador_config itself, with the names set in
        // ConfigurarEndereco.
        builder.OwnsOne(x => x.Endereco, ConfigurarEndereco);
    }

    /// <summary>Columns of an owned Endereco, shared by prestador_config and clientes.</summary>
    internal static void ConfigurarEndereco<TDono>(OwnedNavigationBuilder<TDono, Endereco> e) where TDono : class
    {
        // Explicit column names give both owner tables the same snake_case names; without them EF
        // would prefix each column with the navigation name.
        e.Property(p => p.Logradouro).HasColumnName("logradouro").HasMaxLength(200).IsRequired();
        e.Property(p => p.Numero).HasColumnName("numero").HasMaxLength(20).IsRequired();
        e.Property(p => p.Complemento).HasColumnName("complemento").HasMaxLength(80);
        e.Property(p => p.Bairro).HasColumnName("bairro").HasMaxLength(120).IsRequired();
        e.Property(p => p.Municipio).HasColumnName("municipio").HasMaxLength(120).IsRequired();
        e.Property(p => p.Uf).HasColumnName("uf").HasMaxLength(2).IsRequired();
        // Lengths 7 and 8 fit the IBGE municipality code and the CEP as bare digits.
        e.Property(p => p.CodigoMunicipioIbge).HasColumnName("codigo_municipio_ibge").HasMaxLength(7).IsRequired();
        e.Property(p => p.Cep).HasColumnName("cep").HasMaxLength(8).IsRequired();
    }
}

public class ServicoCatalogoConfiguration : IEntityTypeConfiguration<ServicoCatalogo>
{
    public void Configure(EntityTypeBuilder<ServicoCatalogo> builder)
    {
        builder.ToTable("servicos_catalogo");
        builder.HasKey(x => x.Id);
        builder.Property(x => x.Codigo).HasMaxLength(20).IsRequired();
        builder.Property(x => x.CodigoNbs).HasMaxLength(20);
        builder.Property(x => x.Descricao).HasMaxLength(2000).IsRequired();
        builder.Property(x => x.DiscriminacaoPadrao).HasMaxLength(2000).IsRequired();
        // Precision 8 with scale 4 allows rates up to 9999.9999, e.g. 2.5 is stored as 2.5000.
        builder.Property(x => x.AliquotaIssPadrao).HasPrecision(8, 4);
        // Two services cannot share a Codigo; inserting a duplicate fails at the database.
        builder.HasIndex(x => x.Codigo).IsUnique();
        builder.HasIndex(x => x.Favorito);
    }
}

public class UsuarioConfiguration : IEntityTypeConfiguration<Usuario>
{
    public void Configure(EntityTypeBuilder<Usuario> builder)
    {
        builder.ToTable("usuarios");
        builder.HasKey(x => x.Id);
        builder.Property(x => x.Nome).HasMaxLength(120).IsRequired();
        builder.Property(x => x.Login).HasMaxLength(80).IsRequired();
        builder.Property(x => x.SenhaHash).HasMaxLength(200).IsRequired();
        // Papel is stored as an integer, so its enum members must keep their numbers.
        builder.Property(x => x.Papel).HasConversion<int>();
        builder.Property(x => x.DeveAlterarSenha).IsRequired();
        // Login is unique, so the database rejects a second user with the same login.
        builder.HasIndex(x => x.Login).IsUnique();
    }
}

public class UsuarioPrestadorConfiguration : IEntityTypeConfiguration<UsuarioPrestador>
{
    public void Configure(EntityTypeBuilder<UsuarioPrestador> builder)
    {
        builder.ToTable("usuario_prestadores");
        builder.HasKey(x => x.Id);
        // The unique pair stops the same user being linked twice to one provider. Because that
        // index leads with UsuarioId, PrestadorId gets its own index for lookups by provider
        // alone.
        builder.HasIndex(x => new { x.UsuarioId, x.PrestadorId }).IsUnique();
        builder.HasIndex(x => x.PrestadorId);
    }
}

public class ClienteConfiguration : IEntityTypeConfiguration<Cliente>
{
    public void Configure(EntityTypeBuilder<Cliente> builder)
    {
        builder.ToTable("clientes");
        builder.HasKey(x => x.Id);
        builder.Property(x => x.TipoPessoa).HasConversion<int>();
        // Length 14 fits a CNPJ, or an 11-digit CPF, as bare digits.
        builder.Property(x => x.Documento).HasMaxLength(14).IsRequired();
        builder.Property(x => x.Nome).HasMaxLength(200).IsRequired();
        builder.Property(x => x.NomeFantasia).HasMaxLength(200);
        builder.Property(x => x.InscricaoMunicipal).HasMaxLength(30);
        builder.Property(x => x.Email).HasMaxLength(160);
        builder.Property(x => x.Telefone).HasMaxLength(30);
        // One row per CPF/CNPJ: a deleted customer stays in the table, so saving the same
        // document again reactivates it instead of adding a second row.
        builder.HasIndex(x => x.Documento).IsUnique();
        // Reuses the same address mapping, so clientes gets the same address column names as
        // prestador_config.
        builder.OwnsOne(x => x.Endereco, PrestadorConfigConfiguration.ConfigurarEndereco);
    }
}

public class NotaFiscalServicoConfiguration : IEntityTypeConfiguration<NotaFiscalServico>
{
    public void Configure(EntityTypeBuilder<NotaFiscalServico> builder)
    {
        builder.ToTable("notas_fiscais");
        builder.HasKey(x => x.Id);
        // Notes keep their issuer, customer and issuing user, so none of these can be deleted
        // while a note points to them.
        builder.HasOne(x => x.Prestador).WithMany().HasForeignKey(x => x.PrestadorId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne(x => x.Cliente).WithMany().HasForeignKey(x => x.ClienteId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne(x => x.EmitidaPorUsuario).WithMany().HasForeignKey(x => x.EmitidaPorUsuarioId).OnDelete(DeleteBehavior.Restrict);
        // The series length matches prestador_config.SerieDps.
        builder.Property(x => x.SerieDps).HasMaxLength(5).IsRequired();
        builder.Property(x => x.ChaveAcesso).HasMaxLength(60);
        // The status is stored as its integer value, see StatusNota.
        builder.Property(x => x.Status).HasConversion<int>();
        builder.Property(x => x.Discriminacao).HasMaxLength(2000).IsRequired();
        builder.Property(x => x.CodigoServico).HasMaxLength(20).IsRequired();
        // Amounts keep two decimals and the ISS rate four, matching
        // servicos_catalogo.AliquotaIssPadrao.
        builder.Property(x => x.ValorServico).HasPrecision(18, 2);
        builder.Property(x => x.AliquotaIss).HasPrecision(8, 4);
        builder.Property(x => x.ValorIss).HasPrecision(18, 2);
        builder.Property(x => x.CaminhoPdf).HasMaxLength(500);
        builder.Property(x => x.MensagemRetorno).HasMaxLength(2000);
        // Both substitution links are plain key columns of length 60, with no foreign key to
        // another note configured.
        builder.Property(x => x.ChaveAcessoSubstituida).HasMaxLength(60);
        builder.Property(x => x.ChaveAcessoSubstituta).HasMaxLength(60);
        // This index is not unique, so the database does not stop two notes sharing an access key.
        builder.HasIndex(x => x.ChaveAcesso);
        builder.HasIndex(x => x.Status);
    }
}

public class AuditoriaEventoConfiguration : IEntityTypeConfiguration<AuditoriaEvento>
{
    public void Configure(EntityTypeBuilder<AuditoriaEvento> builder)
    {
        builder.ToTable("auditoria_eventos");
        builder.HasKey(x => x.Id);
        // Login and name are plain text columns, with no relationship to usuarios configured here.
        builder.Property(x => x.UsuarioLogin).HasMaxLength(80).IsRequired();
        builder.Property(x => x.UsuarioNome).HasMaxLength(120);
        builder.Property(x => x.Entidade).HasMaxLength(80).IsRequired();
        // The action is stored as an integer, so AuditoriaAcao values must stay fixed.
        builder.Property(x => x.Acao).HasConversion<int>();
        // No maximum length is set, so Resumo uses the provider's default unbounded string type.
        builder.Property(x => x.Resumo).IsRequired();
        // The indexes serve the period listing and the entity filters.
        builder.HasIndex(x => x.OcorridoEm);
        builder.HasIndex(x => new { x.Entidade, x.EntidadeId });
    }
}
