/*
 * Holds one catalogue entry with a code, description, default discriminação, optional NBS code,
 * default ISS rate and display settings (Ativo, Favorito, Ordem). The constructor and Atualizar
 * apply the same rules: the code and description are required and trimmed, a blank default
 * discriminação falls back to the description, and the rate must be non-negative and is rounded to
 * four places. DefinirFavorito and AtualizarAliquota each change a single field.
 */
using Veldatec.Nfse.Domain.Common;

namespace Veldatec.Nfse.Domain.Entities;

/// <summary>Serviço prestado pelo emissor (lista de códigos e alíquotas ISS).</summary>
public class ServicoCatalogo : Entity
{
    public string Codigo { get; private set; } = string.Empty;
    public string Descricao { get; private set; } = string.Empty;
    public string DiscriminacaoPadrao { get; private set; } = string.Empty;
    /// <summary>NBS — Nomenclatura Brasileira de Serviços, quando houver.</summary>
    public string? CodigoNbs { get; private set; }
    public decimal AliquotaIssPadrao { get; private set; }
    public bool Ativo { get; private set; } = true;
    public bool Favorito { get; private set; }
    public int Ordem { get; private set; }

    private ServicoCatalogo() { }

    public ServicoCatalogo(string codigo, string descricao, string discriminacaoPadrao, decimal aliquotaIssPadrao,
        string? codigoNbs = null, bool favorito = false, int ordem = 0)
    {
        Codigo = Require(codigo, nameof(codigo));
        Descricao = Require(descricao, nameof(descricao));
        // The fallback copies the already-trimmed Descricao, so Descricao has to be assigned
        // first. Example: a description of " Consultoria " with a blank discriminação stores
        // "Consultoria" in both fields.
        DiscriminacaoPadrao = string.IsNullOrWhiteSpace(discriminacaoPadrao)
            ? Descricao
            : discriminacaoPadrao.Trim();
        // A negative rate throws from inside the conditional. Otherwise the rate is rounded to
        // four places with half-to-even, so 2.12345 becomes 2.1234, and 5 is left unchanged.
        AliquotaIssPadrao = aliquotaIssPadrao < 0
            ? throw new ArgumentException("Alíquota inválida.")
            : decimal.Round(aliquotaIssPadrao, 4);
        CodigoNbs = NullIfEmpty(codigoNbs);
        Favorito = favorito;
        Ordem = ordem;
    }

    public void Atualizar(string codigo, string descricao, string discriminacaoPadrao, decimal aliquotaIssPadrao,
        string? codigoNbs, bool favorito, bool ativo, int ordem)
    {
        Codigo = Require(codigo, nameof(codigo));
        Descricao = Require(descricao, nameof(descricao));
        DiscriminacaoPadrao = string.IsNullOrWhiteSpace(discriminacaoPadrao)
            ? Descricao
            : discriminacaoPadrao.Trim();
        AliquotaIssPadrao = aliquotaIssPadrao < 0
            ? throw new ArgumentException("Alíquota inválida.")
            : decimal.Round(aliquotaIssPadrao, 4);
        CodigoNbs = NullIfEmpty(codigoNbs);
        Favorito = favorito;
        // Within this class, Atualizar is the only method that changes Ativo.
        Ativo = ativo;
        Ordem = ordem;
        MarcarAtualizado();
    }

    public void DefinirFavorito(bool favorito)
    {
        Favorito = favorito;
        MarcarAtualizado();
    }

    public void AtualizarAliquota(decimal aliquota)
    {
        // Applies the same non-negative check and four-place rounding as the constructor, so a
        // rate changed here follows the same rules.
        if (aliquota < 0) throw new ArgumentException("Alíquota inválida.");
        AliquotaIssPadrao = decimal.Round(aliquota, 4);
        MarcarAtualizado();
    }

    private static string Require(string? value, string name) =>
        string.IsNullOrWhiteSpace(value) ? throw new ArgumentException($"{name} é obrigatório.") : value.Trim();

    private static string? NullIfEmpty(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
