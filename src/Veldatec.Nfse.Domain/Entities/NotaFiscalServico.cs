/*
 * Models one service invoice across its lifecycle. It is created as Rascunho with rounded values
 * and a computed ISS. MarcarEnviada, Autorizar and Rejeitar then set the status and the returned
 * data. Cancelar and MarcarComoSubstituida additionally require an Autorizada status and a
 * non-blank access key before moving to Cancelada or Substituida. VincularNotaSubstituida records
 * the key this note replaces, and MarcarComoSubstituida records the key of the note that replaced
 * it. Every method that changes state stamps AtualizadoEm.
 */
using Veldatec.Nfse.Domain.Common;
using Veldatec.Nfse.Domain.Enums;

namespace Veldatec.Nfse.Domain.Entities;

public class NotaFiscalServico : Entity
{
    public Guid PrestadorId { get; private set; }
    public PrestadorConfig? Prestador { get; private set; }
    public Guid ClienteId { get; private set; }
    public Cliente? Cliente { get; private set; }
    public Guid EmitidaPorUsuarioId { get; private set; }
    public Usuario? EmitidaPorUsuario { get; private set; }

    public string SerieDps { get; private set; } = "1";
    public long NumeroDps { get; private set; }
    public string? ChaveAcesso { get; private set; }
    public StatusNota Status { get; private set; } = StatusNota.Rascunho;

    public DateOnly Competencia { get; private set; }
    public DateTime? EmitidaEm { get; private set; }

    public string Discriminacao { get; private set; } = string.Empty;
    public string CodigoServico { get; private set; } = string.Empty;
    public decimal ValorServico { get; private set; }
    public decimal AliquotaIss { get; private set; }
    public decimal ValorIss { get; private set; }

    public string? XmlDps { get; private set; }
    public string? XmlNfse { get; private set; }
    public string? CaminhoPdf { get; private set; }
    public string? MensagemRetorno { get; private set; }

    /// <summary>Chave da NFS-e que esta nota substitui.</summary>
    public string? ChaveAcessoSubstituida { get; private set; }

    /// <summary>Chave da nota que substituiu esta.</summary>
    public string? ChaveAcessoSubstituta { get; private set; }

    private NotaFiscalServico() { }

    public NotaFiscalServico(Guid prestadorId, Guid clienteId, Guid emitidaPorUsuarioId, string serieDps,
        long numeroDps, DateOnly competencia, string discriminacao, string codigoServico,
        decimal valorServico, decimal aliquotaIss)
    {
        // The guards run before any assignment, so a rejected argument never yields an object. The
        // value must be strictly positive, while a rate of exactly 0 is accepted.
        if (valorServico <= 0) throw new ArgumentException("Valor do serviço deve ser maior que zero.");
        if (aliquotaIss < 0) throw new ArgumentException("Alíquota inválida.");
        if (prestadorId == Guid.Empty) throw new ArgumentException("Prestador inválido.");

        PrestadorId = prestadorId;
        ClienteId = clienteId;
        EmitidaPorUsuarioId = emitidaPorUsuarioId;
        SerieDps = serieDps;
        NumeroDps = numeroDps;
        Competencia = competencia;
        Discriminacao = discriminacao.Trim();
        CodigoServico = codigoServico.Trim();
        // Rounding uses decimal.Round with half-to-even, so 0.125 becomes 0.12 and 1234.567
        // becomes 1234.57. The rate is kept to four places.
        ValorServico = decimal.Round(valorServico, 2);
        AliquotaIss = decimal.Round(aliquotaIss, 4);
        // ISS is computed from the already-rounded value and rate. Example: 1234.57 × 2.5 / 100 =
        // 30.86425, which rounds to 30.86.
        ValorIss = decimal.Round(ValorServico * AliquotaIss / 100m, 2);
        Status = StatusNota.Rascunho;
    }

    public void MarcarEnviada(string xmlDps)
    {
        XmlDps = xmlDps;
        Status = StatusNota.Enviada;
        MarcarAtualizado();
    }

    public void Autorizar(string chaveAcesso, string xmlNfse, string? caminhoPdf, string? mensagem = null)
    {
        ChaveAcesso = chaveAcesso;
        XmlNfse = xmlNfse;
        // A blank PDF path is stored as null. EmitidaEm is set at the moment of authorisation, not
        // when the note is created.
        CaminhoPdf = string.IsNullOrWhiteSpace(caminhoPdf) ? null : caminhoPdf;
        MensagemRetorno = mensagem;
        Status = StatusNota.Autorizada;
        EmitidaEm = DateTime.UtcNow;
        MarcarAtualizado();
    }

    public void Rejeitar(string mensagem)
    {
        MensagemRetorno = mensagem;
        Status = StatusNota.Rejeitada;
        MarcarAtualizado();
    }

    public void AtualizarCaminhoPdf(string? caminhoPdf)
    {
        CaminhoPdf = caminhoPdf;
        MarcarAtualizado();
    }

    public void AtualizarXmlNfse(string? xmlNfse)
    {
        XmlNfse = xmlNfse;
        MarcarAtualizado();
    }

    public void Cancelar(string mensagem)
    {
        // Cancelling requires an authorised note that has an access key. On success, the given
        // message replaces any earlier return message.
        if (Status != StatusNota.Autorizada)
            throw new InvalidOperationException("Só é possível cancelar nota autorizada.");
        if (string.IsNullOrWhiteSpace(ChaveAcesso))
            throw new InvalidOperationException("Nota sem chave de acesso.");
        Status = StatusNota.Cancelada;
        MensagemRetorno = mensagem;
        MarcarAtualizado();
    }

    public void VincularNotaSubstituida(string? chaveAcessoSubstituida)
    {
        // Blank input clears the link, so the same method sets or removes the replaced key. A
        // non-blank key is trimmed.
        ChaveAcessoSubstituida = string.IsNullOrWhiteSpace(chaveAcessoSubstituida)
            ? null
            : chaveAcessoSubstituida.Trim();
        MarcarAtualizado();
    }

    public void MarcarComoSubstituida(string chaveAcessoSubstituta, string mensagem)
    {
        if (Status != StatusNota.Autorizada)
            throw new InvalidOperationException("Só é possível substituir nota autorizada.");
        if (string.IsNullOrWhiteSpace(ChaveAcesso))
            throw new InvalidOperationException("Nota sem chave de acesso.");

        // Once the status is Substituida, the Autorizada check fails, so neither Cancelar nor this
        // method can run again on this note.
        Status = StatusNota.Substituida;
        ChaveAcessoSubstituta = chaveAcessoSubstituta.Trim();
        MensagemRetorno = mensagem;
        MarcarAtualizado();
    }
}
