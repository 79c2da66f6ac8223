using Veldatec.Nfse.Domain.Enums;

namespace Veldatec.Nfse.Desktop.ViewModels;

/// <summary>Par exibicao/valor para cancelamento de NFS-e.</summary>
public sealed record MotivoCancelamentoOpcao(MotivoCancelamentoNfse Valor, string Texto);
