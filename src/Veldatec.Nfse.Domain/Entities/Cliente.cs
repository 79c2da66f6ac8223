/*
 * Holds a client with its federal document, name, address and optional contact fields. The
 * constructor and Atualizar normalise in the same way: the name is required and trimmed, the
 * address must be non-null, and each optional string is trimmed or set to null when blank.
 * Atualizar and Desativar stamp the update time through the base class.
 */
using Veldatec.Nfse.Domain.Common;
using Veldatec.Nfse.Domain.Enums;
using Veldatec.Nfse.Domain.ValueObjects;

namespace Veldatec.Nfse.Domain.Entities;

public class Cliente : Entity
{
    public TipoPessoa TipoPessoa { get; private set; }
    public string Documento { get; private set; } = string.Empty;
    public string Nome { get; private set; } = string.Empty;
    public string? NomeFantasia { get; private set; }
    public string? InscricaoMunicipal { get; private set; }
    public string? Email { get; private set; }
    public string? Telefone { get; private set; }
    public Endereco Endereco { get; private set; } = null!;
    public bool Ativo { get; private set; } = true;

    private Cliente() { }

    public Cliente(DocumentoFederal documento, string nome, Endereco endereco, string? nomeFantasia = null,
        string? inscricaoMunicipal = null, string? email = null, string? telefone = null)
    {
        // The person type and the number both come from the same DocumentoFederal value, so they
        // match. Atualizar never changes either of them.
        TipoPessoa = documento.Tipo;
        Documento = documento.Numero;
        Nome = Require(nome, nameof(nome));
        Endereco = endereco ?? throw new ArgumentNullException(nameof(endereco));
        NomeFantasia = NullIfEmpty(nomeFantasia);
        InscricaoMunicipal = NullIfEmpty(inscricaoMunicipal);
        Email = NullIfEmpty(email);
        Telefone = NullIfEmpty(telefone);
    }

    public void Atualizar(string nome, Endereco endereco, string? nomeFantasia, string? inscricaoMunicipal,
        string? email, string? telefone, bool ativo)
    {
        Nome = Require(nome, nameof(nome));
        Endereco = endereco ?? throw new ArgumentNullException(nameof(endereco));
        NomeFantasia = NullIfEmpty(nomeFantasia);
        InscricaoMunicipal = NullIfEmpty(inscricaoMunicipal);
        Email = NullIfEmpty(email);
        Telefone = NullIfEmpty(telefone);
        // Unlike Desativar, this can also reactivate the client, and it stamps AtualizadoEm on
        // every call.
        Ativo = ativo;
        MarcarAtualizado();
    }

    public void Desativar()
    {
        // If the client is already inactive, the method returns without stamping AtualizadoEm, so
        // repeated calls leave the timestamp unchanged.
        if (!Ativo) return;
        Ativo = false;
        MarcarAtualizado();
    }

    /// <summary>
    /// Throws when the value is null or whitespace. Otherwise it returns the trimmed value, so "
    /// Nome " is stored as "Nome".
    /// </summary>
    private static string Require(string? value, string name) =>
        string.IsNullOrWhiteSpace(value) ? throw new ArgumentException($"{name} é obrigatório.") : value.Trim();

    /// <summary>
    /// Example: null and "   " both become null, and " x " becomes "x". This keeps blank optional
    /// fields from being stored as empty strings.
    /// </summary>
    private static string? NullIfEmpty(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
