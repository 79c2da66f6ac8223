/*
 * Address value used by Cliente and PrestadorConfig. Its setters are private, so it cannot be
 * changed from outside. The constructor trims the required text fields (throwing on null),
 * uppercases the UF, strips non-digits from the IBGE code and the CEP, and then validates their
 * lengths. Atualizar returns a new instance rather than changing this one.
 */
using System.Linq;
namespace Veldatec.Nfse.Domain.ValueObjects;
/// <summary>Endereço para DPS (tomador e prestador).</summary>
public sealed class Endereco
{
    public string Logradouro { get; private set; } = string.Empty;
    public string Numero { get; private set; } = string.Empty;
    public string? Complemento { get; private set; }
    public string Bairro { get; private set; } = string.Empty;
    public string Municipio { get; private set; } = string.Empty;
    public string Uf { get; private set; } = string.Empty;

    /// <summary>Código IBGE do município (7 dígitos) — obrigatório na DPS.</summary>
    public string CodigoMunicipioIbge { get; private set; } = string.Empty;

    /// <summary>CEP só dígitos (8).</summary>
    public string Cep { get; private set; } = string.Empty;

    private Endereco() { }

    public Endereco(
        string logradouro, string numero, string? complemento, string bairro,
        string municipio, string uf, string codigoMunicipioIbge, string cep)
    {
        Logradouro = (logradouro ?? throw new ArgumentNullException(nameof(logradouro))).Trim();
        Numero = (numero ?? throw new ArgumentNullException(nameof(numero))).Trim();
        Complemento = string.IsNullOrWhiteSpace(complemento) ? null : complemento.Trim();
        Bairro = (bairro ?? throw new ArgumentNullException(nameof(bairro))).Trim();
        Municipio = (municipio ?? throw new ArgumentNullException(nameof(municipio))).Trim();
        // The UF is trimmed before it is uppercased, so " sp " becomes "SP" and passes the
        // two-letter check.
        Uf = (uf ?? throw new ArgumentNullException(nameof(uf))).Trim().ToUpperInvariant();
        // Digits are extracted before the length checks, so formatted input is accepted:
        // "12345-678" becomes "12345678", which has 8 digits. Null becomes an empty string and
        // then fails the length check.
        CodigoMunicipioIbge = OnlyDigits(codigoMunicipioIbge);
        Cep = OnlyDigits(cep);

        // The length checks run after every field is assigned. Because a failure throws, a
        // constructor call never returns an invalid address.
        if (Uf.Length != 2) throw new ArgumentException("UF inválida.");
        if (CodigoMunicipioIbge.Length != 7)
            throw new ArgumentException("Código IBGE deve ter 7 dígitos.");
        if (Cep.Length != 8) throw new ArgumentException("CEP deve ter 8 dígitos.");
    }

    public Endereco Atualizar(
        string logradouro, string numero, string? complemento, string bairro,
        string municipio, string uf, string codigoMunicipioIbge, string cep)
        => new(logradouro, numero, complemento, bairro, municipio, uf, codigoMunicipioIbge, cep);

    private static string OnlyDigits(string? value) =>
        new((value ?? string.Empty).Where(char.IsDigit).ToArray());
}
