/*
 * Pairs a MotivoSubstituicaoNfse value with a text string, compared by record value equality.
 */
using Veldatec.Nfse.Domain.Enums;

namespace Veldatec.Nfse.Desktop.ViewModels;

public sealed record MotivoSubstituicaoOpcao(MotivoSubstituicaoNfse Valor, string Texto);
