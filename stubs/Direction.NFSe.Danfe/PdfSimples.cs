// Part of the stand-in for the Direction.NFSe.Danfe library (not served by any registry here): a
// minimal one-page PDF 1.4 (A4) with the standard Helvetica fonts, so no font files are needed.
using System.Text;

namespace Direction.NFSe.Danfe;

internal static class PdfSimples
{
    public static byte[] Gerar(IEnumerable<(string Texto, int Tamanho, bool Negrito)> linhas)
    {
        var conteudo = new StringBuilder();
        var y = 800;
        foreach (var (texto, tamanho, negrito) in linhas)
        {
            // Lines past the bottom margin are left out: the document has a single page.
            if (y < 40) break;
            var seguro = texto.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
            conteudo.Append($"BT /{(negrito ? "F2" : "F1")} {tamanho} Tf 1 0 0 1 40 {y} Tm ({seguro}) Tj ET\n");
            y -= tamanho + 5;
        }
        // WinAnsiEncoding matches Latin-1 for the accented letters of Portuguese.
        var stream = Encoding.Latin1.GetBytes(conteudo.ToString());

        var objetos = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R /F2 6 0 R >> >> >>",
            $"<< /Length {stream.Length} >>\nstream\n{Encoding.Latin1.GetString(stream)}\nendstream",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>",
        };

        using var pdf = new MemoryStream();
        void Escrever(string s) { var b = Encoding.Latin1.GetBytes(s); pdf.Write(b, 0, b.Length); }
        Escrever("%PDF-1.4\n%\u00e2\u00e3\u00cf\u00d3\n");
        var posicoes = new List<long>();
        for (var i = 0; i < objetos.Length; i++)
        {
            posicoes.Add(pdf.Position);
            Escrever($"{i + 1} 0 obj\n{objetos[i]}\nendobj\n");
        }
        // Each xref entry is exactly 20 bytes: 10-digit offset, generation, flag, space and newline.
        var xref = pdf.Position;
        Escrever($"xref\n0 {objetos.Length + 1}\n0000000000 65535 f \n");
        foreach (var p in posicoes) Escrever($"{p:D10} 00000 n \n");
        Escrever($"trailer\n<< /Size {objetos.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return pdf.ToArray();
    }
}
