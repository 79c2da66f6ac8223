/*
 * Shares an issued invoice over WhatsApp in a fixed order. It copies the PDF to a temp file named
 * by DPS number and puts that copy on the clipboard as a file. It then opens a WhatsApp chat
 * prefilled with a summary of the invoice. The user only has to paste to attach the PDF. Any
 * failing step throws and stops the steps after it.
 */
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using Veldatec.Nfse.Application.DTOs;

namespace Veldatec.Nfse.Desktop.Helpers;

/// <summary>
/// Monta o texto e copia o PDF quando o usuário compartilha pelo WhatsApp.
/// </summary>
internal static class WhatsAppNotaCompartilhador
{
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Builds the chat text in WhatsApp markup, where the asterisks render the first line in bold.
    /// </summary>
    public static string MontarMensagem(NotaFiscalDto nota)
    {
        ArgumentNullException.ThrowIfNull(nota);

        var sb = new StringBuilder();
        sb.AppendLine("*NFS-e emitida*");
        sb.AppendLine();
        // A missing client name or document shows a dash instead of an empty field.
        sb.AppendLine($"Tomador: {nota.ClienteNome ?? "—"}");
        sb.AppendLine($"Documento: {nota.ClienteDocumento ?? "—"}");
        // Uses Brazilian currency format, so 1500.5 is shown with the real sign, a dot for
        // thousands and a comma for cents, as in 1.500,50.
        sb.AppendLine($"Valor: {nota.ValorServico.ToString("C", PtBr)}");
        sb.AppendLine($"Competência: {nota.Competencia:MM/yyyy}");
        sb.AppendLine($"DPS: {nota.NumeroDps}");
        sb.AppendLine($"Status: {nota.Status}");

        if (!string.IsNullOrWhiteSpace(nota.PrestadorRazaoSocial))
            sb.AppendLine($"Prestador: {nota.PrestadorRazaoSocial}");

        // The access key and public lookup link are added only when a key exists.
        if (!string.IsNullOrWhiteSpace(nota.ChaveAcesso))
        {
            sb.AppendLine();
            sb.AppendLine($"Chave de acesso: {nota.ChaveAcesso}");
            sb.AppendLine($"Consulta pública: https://www.nfse.gov.br/ConsultaPublica/?tpc=1&chave={nota.ChaveAcesso}");
        }

        // TrimEnd removes the line break left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Cópia com nome oficial do DANFSE para facilitar o anexo no WhatsApp.
    /// </summary>
    public static string PrepararArquivoCompartilhamento(string caminhoPdf, NotaFiscalDto nota)
    {
        // The name depends only on the DPS number, so sharing the same note again overwrites the
        // earlier temp copy.
        var nomeCompartilhamento = $"NFSe-DPS-{nota.NumeroDps}.pdf";

        var tempDir = Path.Combine(Path.GetTempPath(), "Mk3Nfse", "whatsapp");
        Directory.CreateDirectory(tempDir);

        var caminhoTemp = Path.Combine(tempDir, nomeCompartilhamento);
        File.Copy(caminhoPdf, caminhoTemp, overwrite: true);
        return caminhoTemp;
    }

    public static void CopiarPdfParaAreaTransferencia(string caminhoPdf)
    {
        // Checks blank or missing paths up front, so a clear FileNotFoundException is thrown
        // instead of putting a bad entry on the clipboard.
        if (string.IsNullOrWhiteSpace(caminhoPdf) || !File.Exists(caminhoPdf))
            throw new FileNotFoundException("PDF da nota não encontrado.", caminhoPdf);

        var arquivos = new StringCollection { caminhoPdf };
        // Puts the file itself on the clipboard, not its text, so it pastes as an attachment.
        Clipboard.SetFileDropList(arquivos);
    }

    public static void AbrirConversa(string mensagem, bool usarDesktop)
    {
        // Escapes the whole message so line breaks, asterisks and the link survive inside the
        // query string.
        var texto = Uri.EscapeDataString(mensagem);
        var urls = new List<string>();

        if (usarDesktop)
            urls.Add($"whatsapp://send?text={texto}");

        // Navegador: com ou sem app instalado.
        urls.Add($"https://api.whatsapp.com/send?text={texto}");

        Exception? ultimaFalha = null;
        // Tries each URL in turn and stops at the first that the shell starts without throwing.
        // When every attempt fails, the last error is wrapped and thrown.
        foreach (var url in urls)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url)
                {
                    UseShellExecute = true
                });
                return;
            }
            catch (Exception ex)
            {
                ultimaFalha = ex;
            }
        }

        throw new InvalidOperationException("Não foi possível abrir o WhatsApp.", ultimaFalha);
    }

    /// <summary>
    /// Copia o PDF, monta texto e abre WhatsApp. Retorna se o app desktop era usado.
    /// </summary>
    public static WhatsAppCompartilhamentoResultado Compartilhar(NotaFiscalDto nota, string caminhoPdf)
    {
        ArgumentNullException.ThrowIfNull(nota);

        // The second result value is this detection result, not whether the app link actually
        // opened.
        var usarDesktop = WhatsAppAmbiente.DesktopInstalado();
        var arquivoTemp = PrepararArquivoCompartilhamento(caminhoPdf, nota);
        // The clipboard is filled before the chat opens, so the PDF is ready to paste when
        // WhatsApp appears.
        CopiarPdfParaAreaTransferencia(arquivoTemp);
        AbrirConversa(MontarMensagem(nota), usarDesktop);
        return new WhatsAppCompartilhamentoResultado(true, usarDesktop);
    }
}
