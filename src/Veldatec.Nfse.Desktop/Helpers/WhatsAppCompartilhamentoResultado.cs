namespace Veldatec.Nfse.Desktop.Helpers;

/// <summary>Resultado do compartilhamento; UsouDesktop diz se o app desktop foi aberto.</summary>
internal sealed record WhatsAppCompartilhamentoResultado(bool Compartilhado, bool UsouDesktop);
