using Veldatec.Nfse.Domain.Enums;

namespace Veldatec.Nfse.Domain.ValueObjects;

/// <summary>
/// CPF ou CNPJ validado (dígitos verificadores), guardado só com dígitos.
/// </summary>
public sealed record DocumentoFederal
{
    public TipoPessoa Tipo { get; }
    public string Numero { get; }

    private DocumentoFederal(TipoPessoa tipo, string numero)
    {
        Tipo = tipo;
        Numero = numero;
    }

    /// <summary>
    /// Aceita o número com ou sem pontuação; lança ArgumentException quando não é um CPF ou CNPJ
    /// válido.
    /// </summary>
    public static DocumentoFederal Criar(string documento)
    {
        var digitos = new string((documento ?? string.Empty).Where(char.IsDigit).ToArray());
        var tipo = digitos.Length switch
        {
            11 => TipoPessoa.Fisica,
            14 => TipoPessoa.Juridica,
            _ => throw new ArgumentException("CPF/CNPJ deve ter 11 ou 14 dígitos."),
        };

        if (digitos.Distinct().Count() == 1 || !DigitosConferem(digitos))
            throw new ArgumentException(tipo == TipoPessoa.Fisica ? "CPF inválido." : "CNPJ inválido.");

        return new DocumentoFederal(tipo, digitos);
    }

    public string Formatado() => Tipo == TipoPessoa.Fisica
        ? $"{Numero[..3]}.{Numero[3..6]}.{Numero[6..9]}-{Numero[9..]}"
        : $"{Numero[..2]}.{Numero[2..5]}.{Numero[5..8]}/{Numero[8..12]}-{Numero[12..]}";

    public override string ToString() => Numero;

    /// <summary>
    /// Both check digits use modulus 11: CPF weights count down from 10 and 11, CNPJ weights cycle
    /// 2..9 from the right.
    /// </summary>
    private static bool DigitosConferem(string digitos)
    {
        var corpo = digitos.Length - 2;
        for (var posicao = corpo; posicao < digitos.Length; posicao++)
        {
            var soma = 0;
            for (var i = 0; i < posicao; i++)
            {
                var peso = digitos.Length == 11 ? posicao + 1 - i : 2 + (posicao - 1 - i) % 8;
                soma += (digitos[i] - '0') * peso;
            }

            var resto = soma % 11;
            var esperado = resto < 2 ? 0 : 11 - resto;
            if (digitos[posicao] - '0' != esperado)
                return false;
        }

        return true;
    }
}
