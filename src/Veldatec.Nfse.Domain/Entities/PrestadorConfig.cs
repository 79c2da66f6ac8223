/*
 * Holds a provider's registration data, Simples Nacional settings, environment, certificate
 * metadata and DPS numbering counter. Cnpj is stored as the Numero that DocumentoFederal.Criar
 * produces, both in the constructor and in Atualizar. The counter is read and advanced by
 * ReservarProximoNumeroDps and reset by DefinirProximoNumeroDps. The certificate fields are set
 * and cleared together.
 */
using Veldatec.Nfse.Domain.Common;
using Veldatec.Nfse.Domain.Enums;
using Veldatec.Nfse.Domain.ValueObjects;

namespace Veldatec.Nfse.Domain.Entities;

public class PrestadorConfig : Entity
{
    public string Cnpj { get; private set; } = string.Empty;
    public string InscricaoMunicipal { get; private set; } = string.Empty;
    public string RazaoSocial { get; private set; } = string.Empty;
    public string? Telefone { get; private set; }
    public string? Email { get; private set; }
    public Endereco Endereco { get; private set; } = null!;
    public bool OptanteSimplesNacional { get; private set; } = true;
    public string RegimeApuracaoSn { get; private set; } = string.Empty;
    public string SerieDps { get; private set; } = "1";
    public long ProximoNumeroDps { get; private set; } = 1;
    public AmbienteNfse Ambiente { get; private set; } = AmbienteNfse.Homologacao;
    public bool UsarGatewayMock { get; private set; } = true;
    public bool Ativo { get; private set; } = true;

    // Certificado digital
    public string? CaminhoCertificado { get; private set; }
    public string? CertificadoNomeArquivo { get; private set; }
    public string? SenhaCertificadoProtegida { get; private set; }
    public DateTime? CertificadoValidoAte { get; private set; }
    public string? CertificadoSubject { get; private set; }

    private PrestadorConfig() { }

    public PrestadorConfig(string cnpj, string inscricaoMunicipal, string razaoSocial, Endereco endereco,
        string? telefone, string? email, bool optanteSimplesNacional, string regimeApuracaoSn)
    {
        // Passing the raw CNPJ through DocumentoFederal.Criar means any input that factory rejects
        // aborts the construction.
        Cnpj = DocumentoFederal.Criar(cnpj).Numero;
        InscricaoMunicipal = inscricaoMunicipal.Trim();
        RazaoSocial = razaoSocial.Trim();
        Endereco = endereco;
        Telefone = telefone;
        Email = email;
        OptanteSimplesNacional = optanteSimplesNacional;
        RegimeApuracaoSn = regimeApuracaoSn.Trim();
    }

    public void Atualizar(string cnpj, string inscricaoMunicipal, string razaoSocial, Endereco endereco,
        string? telefone, string? email, bool optanteSimplesNacional, string regimeApuracaoSn,
        string serieDps, AmbienteNfse ambiente, bool usarGatewayMock)
    {
        Cnpj = DocumentoFederal.Criar(cnpj).Numero;
        InscricaoMunicipal = inscricaoMunicipal.Trim();
        RazaoSocial = razaoSocial.Trim();
        Endereco = endereco;
        Telefone = telefone;
        Email = email;
        OptanteSimplesNacional = optanteSimplesNacional;
        RegimeApuracaoSn = regimeApuracaoSn.Trim();
        // A blank series falls back to "1", the same as the property default. The constructor
        // never assigns SerieDps, Ambiente or UsarGatewayMock, so a new config starts with series
        // "1", Homologacao and the mock gateway enabled.
        SerieDps = string.IsNullOrWhiteSpace(serieDps) ? "1" : serieDps.Trim();
        Ambiente = ambiente;
        UsarGatewayMock = usarGatewayMock;
        MarcarAtualizado();
    }

    public void DefinirAtivo(bool ativo)
    {
        Ativo = ativo;
        MarcarAtualizado();
    }

    public void DefinirCertificado(string caminhoArquivo, string? nomeArquivo, string? senhaProtegida,
        DateTime? validoAte, string? subject)
    {
        // All five certificate fields are replaced in one call. The password value is stored
        // exactly as the caller passes it, with no processing in this class.
        CaminhoCertificado = caminhoArquivo;
        CertificadoNomeArquivo = nomeArquivo;
        SenhaCertificadoProtegida = senhaProtegida;
        CertificadoValidoAte = validoAte;
        CertificadoSubject = subject;
        MarcarAtualizado();
    }

    public void RemoverCertificado()
    {
        CaminhoCertificado = null;
        CertificadoNomeArquivo = null;
        SenhaCertificadoProtegida = null;
        CertificadoValidoAte = null;
        CertificadoSubject = null;
        MarcarAtualizado();
    }

    /// <summary>
    /// Presence is judged by the path alone. After RemoverCertificado clears the path, this returns
    /// false.
    /// </summary>
    public bool PossuiCertificado => !string.IsNullOrWhiteSpace(CaminhoCertificado);

    public void DefinirProximoNumeroDps(long numero)
    {
        // Values below 1 are rejected. Example: after DefinirProximoNumeroDps(50), the next
        // reservation returns 50.
        if (numero < 1) throw new ArgumentException("Próximo nº DPS deve ser maior ou igual a 1.");
        ProximoNumeroDps = numero;
        MarcarAtualizado();
    }

    public long ReservarProximoNumeroDps()
    {
        // Reserves with a post-increment. With ProximoNumeroDps = 7, this call returns 7 and
        // leaves 8, so successive calls on the same instance return 7, 8, 9 and so on.
        var atual = ProximoNumeroDps;
        ProximoNumeroDps++;
        MarcarAtualizado();
        return atual;
    }
}
